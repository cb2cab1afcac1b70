/*
 * Sends scan-to-pay, order-query, refund and refund-query requests to a payment gateway and maps
 * each reply to 1 (success), 0 (pending, query later) or -1 (failure). Pay_Detail and
 * Return_Detail first load the INI settings through CheckUserSetting, read a code from a dialog,
 * build a body dictionary and store the new order number on the PayParameter for the matching
 * search method to reuse. Every request goes through SendHttpRequest, which wraps the body in a
 * header, signs it with the merchant SM2 private key, encrypts it under a fresh SM4 key sent
 * SM2-encrypted, and decrypts the reply. Pay_Search and Return_Search do not call
 * CheckUserSetting, so they use whatever settings an earlier Pay_Detail or Return_Detail call
 * loaded into this instance's fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Utilities.Encoders;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 广发微信支付宝（2段式）扫码支付
    /// </summary>
    public class Km_UnionPaygf1 : Km_UnionPayClass
    {
        #region 常量
        //广发h5-主域名
        private string url_main = "https://open.cgbchina.com.cn/gateway/API-1.0";//设置 gf1_url
        /// <summary>
        /// Sent only in the micropay body, not in refunds or queries.
        /// </summary>
        private const string sub_channel = "quanerel";
        /// <summary>
        /// Sent as productCode in the header. Each request URL repeats the same path segment as a
        /// literal, so changing this constant alone leaves the URLs unchanged.
        /// </summary>
        private const string productCode = "e_PayTicket";
        /// <summary>
        /// Hex-encoded DER gateway SM2 public key, parsed in SM2Encrypt. The INI key gf1_pub_key
        /// replaces it when present.
        /// </summary>
        private string pub_key = "3059301306072a8648ce3d020106082a811ccf5501822d03420004b137a3b989baddeb39c5ea8db90a58c61a6b1932ad5a45b789ac2fc2cfa45c391fb2f577a46f52751d9e43f7a1c90f4914cb183fe0a8e2fe46e93014550dc41e";//设置 gf1_pub_key
        #endregion

        /// <summary>
        /// The same path is read here and passed to the settings dialog, so both work on one file.
        /// </summary>
        private string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        /// <summary>
        /// These fields stay empty until CheckUserSetting fills them from the UNIONPAY section.
        /// </summary>
        private string mch_id = "";//商户号
        private string sm2_pub = "";//应用SM2公钥
        private string sm2_pri = "";//应用SM2私钥
        private string locate = "";//经纬度
        private string deviceno = "";//终端号
        private string instId = "";//网关商户号
        private string appId = "";//应用编号

        //银行编号
        public static string UnionType = "GF1:广发银行收单接口5*" + "Km_UnionPaygf1";

        public Km_UnionPaygf1()
        {
            // str_name, str_ini and str_Desc are parallel arrays. CheckUserSetting reads them by
            // index (0 appId, 1 instId, 2 mchid, 3 SM2 public key, 4 SM2 private key, 5 location,
            // 6 terminal), so reordering one array means reordering all three and those reads.
            str_name = new string[] { "应用编号", "网关商户号", "商户号", "商户SM2公钥", "商户SM2私钥", "经纬度", "终端号" };
            str_ini = new string[] { "gf1_appId", "gf1_instId", "gf1_mchid", "gf1_sm2pub", "gf1_sm2pri", "gf1_locate", "gf1_deviceno" };
            str_Desc = new string[] {
                "请输入支付方提供的应用编号(appId)",
                "请输入支付方提供的网关商户号(instId)",
                "请输入支付方提供的商户号(mchid)",
                "请输入商户SM2公钥（商户自行生成，并将公钥配置在广发金融开放平台）",
                "请输入商户SM2私钥（商户自行生成）",
                "请填写6位地区代码+经纬度信息（经度与纬度之间用英文逗号，分隔）如深圳为：440300114.06455,22.54846",
                "请使用本机MAC地址作为终端号，并将此终端号交给支付方绑定"
            };

            funType = "5";
        }

        /// <summary>
        /// Returns true only when all seven required settings are non-empty. Otherwise it opens the
        /// settings dialog and returns false even if the user completes it, so the caller must be
        /// run again.
        /// </summary>
        private bool CheckUserSetting()
        {
            //先读参数
            Vallanor.Common.Km_IniFile ffile = new Vallanor.Common.Km_IniFile(IniFileStr);
            instId = ffile.ReadString("UNIONPAY", str_ini[1], "");
            mch_id = ffile.ReadString("UNIONPAY", str_ini[2], "");
            sm2_pub = ffile.ReadString("UNIONPAY", str_ini[3], "");
            sm2_pri = ffile.ReadString("UNIONPAY", str_ini[4], "");
            locate = ffile.ReadString("UNIONPAY", str_ini[5], "");
            deviceno = ffile.ReadString("UNIONPAY", str_ini[6], "");
            appId = ffile.ReadString("UNIONPAY", str_ini[0], "");
            // The current field value is the default, so the built-in URL and public key are kept
            // when these optional keys are absent.
            url_main = ffile.ReadString("UNIONPAY", "gf1_url", url_main);
            pub_key = ffile.ReadString("UNIONPAY", "gf1_pub_key", pub_key);
            //判断是否存在
            if (string.IsNullOrEmpty(instId) || string.IsNullOrEmpty(mch_id) || string.IsNullOrEmpty(sm2_pub) || string.IsNullOrEmpty(sm2_pri) || string.IsNullOrEmpty(locate) || string.IsNullOrEmpty(deviceno) || string.IsNullOrEmpty(appId))
            {
                // The dialog gets the same names, keys and descriptions, so it edits exactly the
                // entries read above.
                Km_UnionPayMsgInfo fInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                fInfo.ShowDialog();
                return false;
            }

            return true;
        }

        #region 支付宝微信刷卡支付
        /// <summary>
        /// Returns 1 when paid, 0 when the result is unknown and Pay_Search should be polled, and
        /// -1 on cancel or failure, with the reason in UnionPayParm.msg.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                //取消操作
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            Km_UnionPaywayInfo fInfo = new Km_UnionPaywayInfo("N");
            fInfo.ShowDialog();
            string ReturnStr = fInfo.Returns.Trim();
            // An empty or whitespace-only entry counts as a cancel and sends nothing.
            if (ReturnStr == "")
            {
                //取消操作
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }

            // This number becomes out_trade_no and is saved in payparm.OrderNo, which Pay_Search
            // later queries by.
            string rnd = NewPayOrderNo(0);
            UnionPayParm.PayMemo = GetPayWay(ReturnStr);
            //构建请求报文
            Dictionary<string, string> dicRequestBody = new Dictionary<string, string>();
            dicRequestBody.Add("service", "unified.trade.micropay");
            dicRequestBody.Add("mch_id", mch_id);
            dicRequestBody.Add("sub_channel", sub_channel);
            dicRequestBody.Add("out_trade_no", rnd);
            dicRequestBody.Add("body", "单号:" + rnd);
            // Amount in cents, rounded to the nearest integer: a SaleMoney of 12.34 sends "1234".
            dicRequestBody.Add("total_fee", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString());
            dicRequestBody.Add("mch_create_ip", Client_ip);//客户端ip
            dicRequestBody.Add("device_info", deviceno);
            dicRequestBody.Add("auth_code", ReturnStr);//付款二维码
            // 终端类型以下选填(可选字段，两个字段需要一起传送，如果选择了枚举值PC09，则此设备类型为C端机具，否则为B端机具，对应通道的费率有差异，会影响记账结果，请谨慎设置cgb_term_type)
            dicRequestBody.Add("term_type", "PC");
            dicRequestBody.Add("launch_model", "02");
            dicRequestBody.Add("cgb_term_type", "09");
            dicRequestBody.Add("produce_type", "09");//机具类型
            // Padded with spaces to at least 30 characters. Longer values are sent as they are.
            dicRequestBody.Add("device_location", locate.PadRight(30, ' '));//地址经纬度

            // Set before sending, so the order number is recorded even when the request times out
            // and the caller goes on to query.
            payparm.OrderNo = rnd;
            payparm.PayType = NumPayType.Pay;

            // Path layout is url_main/appId/e_PayTicket/<tradeCode>/1.0.0, and the same tradeCode
            // goes into the header.
            string url = url_main + "/" + appId + "/e_PayTicket" + "/micropay/1.0.0";
            string result;
            if (SendHttpRequest(url, "micropay", dicRequestBody, out result))
            {
                // The decrypted reply has Header and Body parts. Body is parsed again from its
                // string form to reach the trade fields.
                JObject rs = JsonConvert.DeserializeObject<JObject>(result);
                rs = JsonConvert.DeserializeObject<JObject>(rs["Body"].ToString());
                //Trade Status
                if (rs["need_query"]?.ToString() == "Y")//查询
                    return 0;
                else if (rs["result_code"].ToString() == "0" && rs["pay_result"].ToString() == "0")
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = rs["transaction_id"].ToString();
                    Km_Log.WriteLog("Pay_Detail 交易成功！");
                    return 1;
                }
                else
                {
                    // A missing errorMsg yields null, and the message becomes just "交易失败".
                    UnionPayParm.msg = "交易失败" + rs["errorMsg"]?.ToString();
                    Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                // Only a timeout is reported as pending. Other transport errors, and a reply with
                // no encryptKey header (where result holds the raw reply), fail the payment.
                if (result == "请求超时")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + result;
                    return -1;
                }
            }
        }

        /// <summary>
        /// 交易查询功能
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            //构建请求报文
            Dictionary<string, string> dicRequestBody = new Dictionary<string, string>();
            // Uses the out_trade_no that Pay_Detail stored in payparm.OrderNo.
            dicRequestBody.Add("service", "unified.trade.query");
            dicRequestBody.Add("mch_id", mch_id);
            dicRequestBody.Add("out_trade_no", payparm.OrderNo);//商户订单号

            string url = url_main + "/" + appId + "/e_PayTicket" + "/queryOrder/1.0.0";
            string result;
            if (SendHttpRequest(url, "queryOrder", dicRequestBody, out result))
            {
                JObject rs = JsonConvert.DeserializeObject<JObject>(result);
                rs = JsonConvert.DeserializeObject<JObject>(rs["Body"].ToString());
                //Trade Status
                if (rs["result_code"].ToString() == "0")
                {
                    // SUCCESS maps to 1 and USERPAYING to 0. Any other trade_state, such as a
                    // closed or failed order, maps to -1.
                    if (rs["trade_state"].ToString() == "SUCCESS")
                    {
                        UnionPayParm.msg = "交易成功";
                        UnionPayParm.CardNo = rs["transaction_id"].ToString();
                        Km_Log.WriteLog("Pay_Search 交易成功！");
                        return 1;
                    }
                    else if (rs["trade_state"].ToString() == "USERPAYING")
                        return 0;
                    else
                    {
                        UnionPayParm.msg = "交易失败" + rs["trade_state"]?.ToString();
                        Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "交易失败" + rs["errorMsg"]?.ToString();
                    Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                // Any transport failure counts as pending here, unlike in Pay_Detail, so polling
                // goes on.
                return 0;
            }
        }
        #endregion


        #region 退款

        /// <summary>
        /// 微信支付宝退货
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                //取消操作
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            // The value read here is sent as transaction_id, so it identifies the original
            // payment, not a customer payment code.
            Km_UnionPaywayInfo fInfo = new Km_UnionPaywayInfo("N");
            fInfo.ShowDialog();
            string ReturnStr = fInfo.Returns.Trim();
            if (ReturnStr == "")
            {
                //取消操作
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            // A fresh refund number goes into out_refund_no and payparm.OrderNo, replacing any
            // number held there.
            string rnd = NewPayOrderNo(0);
            //构建请求报文
            Dictionary<string, string> dicRequestBody = new Dictionary<string, string>();
            dicRequestBody.Add("service", "unified.trade.refund");
            dicRequestBody.Add("mch_id", mch_id);
            dicRequestBody.Add("out_refund_no", rnd);
            dicRequestBody.Add("transaction_id", ReturnStr);
            // total_fee and refund_fee are the same SaleMoney amount in cents, so this always asks
            // for a full refund of that amount.
            dicRequestBody.Add("total_fee", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString());
            dicRequestBody.Add("refund_fee", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString());
            dicRequestBody.Add("device_location", locate.PadRight(30, ' '));//地址经纬度
            dicRequestBody.Add("op_user_id", mch_id);


            payparm.OrderNo = rnd;
            payparm.PayType = NumPayType.Return;

            string url = url_main + "/" + appId + "/e_PayTicket/" + "refund/1.0.0";
            string result;
            if (SendHttpRequest(url, "refund", dicRequestBody, out result))
            {
                JObject rs = JsonConvert.DeserializeObject<JObject>(result);
                rs = JsonConvert.DeserializeObject<JObject>(rs["Body"].ToString());
                //退货成功
                if (rs["result_code"].ToString() == "0")
                {
                    UnionPayParm.msg = "退款成功";
                    // On success CardNo holds the refund number, not a gateway transaction id as
                    // in the payment path.
                    UnionPayParm.CardNo = rs["out_refund_no"].ToString();
                    Km_Log.WriteLog("Return_Detail 退款成功！");
                    return 1;
                }
                //银行处理中需要查询
                else if (rs["result_code"].ToString() == "2")
                {
                    payparm.ext1 = rs["out_trade_no"].ToString();//记录交易请求时的OrderNo
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败" + rs["errorMsg"]?.ToString();
                    Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                // Any transport failure, a timeout included, fails the refund; unlike Pay_Detail,
                // there is no pending result here.
                UnionPayParm.msg = "退款请求异常:" + result;
                return -1;
            }
        }

        /// <summary>
        /// 查询退款结果
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            //构建请求报文
            Dictionary<string, string> dicRequestBody = new Dictionary<string, string>();
            dicRequestBody.Add("service", "unified.trade.refundquery");
            dicRequestBody.Add("mch_id", mch_id);
            // ext1 and OrderNo must both come from a Return_Detail call that returned 0.
            dicRequestBody.Add("out_trade_no", payparm.ext1);
            dicRequestBody.Add("out_refund_no", payparm.OrderNo);

            string url = url_main + "/" + appId + "/e_PayTicket" + "/refundQuery/1.0.0";
            string result;
            if (SendHttpRequest(url, "refundQuery", dicRequestBody, out result))
            {
                JObject rs = JsonConvert.DeserializeObject<JObject>(result);
                rs = JsonConvert.DeserializeObject<JObject>(rs["Body"].ToString());
                //Trade Status
                if (rs["result_code"].ToString() == "0")
                {
                    // Only the first entry of lists is examined. The reply is expected to hold at
                    // least one refund record.
                    if (rs["lists"][0]["refund_status"].ToString() == "SUCCESS")
                    {
                        UnionPayParm.msg = "退款成功";
                        UnionPayParm.CardNo = rs["lists"][0]["out_refund_no"].ToString();
                        Km_Log.WriteLog("Return_Search 退款成功！");
                        return 1;
                    }
                    else if (rs["lists"][0]["refund_status"].ToString() == "PROCESSING")
                        return 0;
                    else
                    {
                        // The failure message appends trade_state, and if that field is absent the
                        // text is just "退款失败".
                        UnionPayParm.msg = "退款失败" + rs["trade_state"]?.ToString();
                        Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "退款失败" + rs["errorMsg"]?.ToString();
                    Km_Log.WriteLog("Return_Search 交易失败！" + UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                // As in Pay_Search, a transport failure is treated as still processing.
                return 0;
            }
        }
        #endregion

        /// <summary>
        /// 发送网络请求
        /// </summary>
        private bool SendHttpRequest(string url, string tradeCode, Dictionary<string, string> dic_data, out string result)
        {
            //将交易报文包装成符合规范的json格式 JSON结构应当包含：服务头+data区域
            Dictionary<string, object> DicTotal = new Dictionary<string, object>();
            // Header fields sit beside the Body dictionary, and the whole object is serialized
            // once and used for both signing and encryption.
            Dictionary<string, object> dic_service_head = new Dictionary<string, object>();
            dic_service_head.Add("version", "1.0.0");
            dic_service_head.Add("instId", instId);
            dic_service_head.Add("appId", appId);
            dic_service_head.Add("productCode", productCode);
            dic_service_head.Add("tradeCode", tradeCode);
            // Local time as 14 digits, e.g. 20:05:09 on the 3rd of a month gives ...0320 0509 run
            // together as yyyyMMddHHmmss.
            dic_service_head.Add("requestTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
            // senderSN is a separate number from the order number in the body. Each request draws
            // a new one.
            dic_service_head.Add("senderSN", NewPayOrderNo(0));

            DicTotal.Add("Header", dic_service_head);
            DicTotal.Add("Body", dic_data);

            // The signature is computed over these exact plaintext UTF-8 bytes, and the same bytes
            // are then SM4-encrypted, so the two must not be built from different serializations.
            string jsonData = Json.ToJson(DicTotal);

            //获得待签名字符串
            byte[] dataBytes = Encoding.UTF8.GetBytes(jsonData);

            //签名
            string sign = CreateSign(dataBytes);
            //2、-----------------加解密报文 开始------------------------
            //生成SM4密钥
            string sm4_key = GetSM4KeyStr();

            //用sm2公钥加密sm4密钥
            string encryptkey = SM2Encrypt(sm4_key);

            //用sm4密钥加密报文
            string encryptStr = SM4Encrypt(dataBytes, sm4_key);
            //certId
            string certId = "YOUR_CERT_ID";//开发提供的SN
            try
            {
                Km_Log.WriteLog("请求地址" + url + " 明文内容：" + Json.ToJson(DicTotal));
                Km_Log.WriteLog("密文内容：" + Json.ToJson(DicTotal));

                // This sets TLS 1.2 for the whole process, not just this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;

                //创建新WebReq
                HttpWebRequest NewWebReq = (HttpWebRequest)WebRequest.Create(url);
                // 10 seconds. A timeout raises a WebException whose Timeout status becomes the
                // "请求超时" result.
                NewWebReq.Timeout = 10000;

                //配置web请求
                NewWebReq.ContentType = "application/json;charset=UTF-8";
                NewWebReq.Accept = "application/json";
                NewWebReq.Method = "POST";
                NewWebReq.KeepAlive = false;
                // The gateway gets the signature, the algorithm names and the SM2-encrypted SM4
                // key as headers. The body carries only ciphertext.
                NewWebReq.Headers.Add("certId", certId);
                NewWebReq.Headers.Add("signature", sign);
                NewWebReq.Headers.Add("signType", "SM2");
                NewWebReq.Headers.Add("encryptType", "SM4");
                NewWebReq.Headers.Add("encryptKey", encryptkey);
                Km_Log.WriteLog("请求Header: certId=" + certId + ";signature=" + sign + ";signType=SM2;encryptType=SM4;encryptKey=" + encryptkey);
                NewWebReq.Headers.Add("appId", appId);

                Stream RequestStream = NewWebReq.GetRequestStream();

                // The body is the Base64 text of the SM4 ciphertext, sent as UTF-8.
                byte[] d_paybody = Encoding.UTF8.GetBytes(encryptStr);
                RequestStream.Write(d_paybody, 0, d_paybody.Length);
                RequestStream.Close();

                //发送并接收响应
                WebResponse WebResp = NewWebReq.GetResponse();
                StreamReader RespStream = new StreamReader(WebResp.GetResponseStream(), Encoding.UTF8);
                result = RespStream.ReadToEnd();
                Km_Log.WriteLog("返回数据：" + result.ToString());

                //解密返回数据
                string encryptKey = WebResp.Headers["encryptKey"];
                WebResp.Close();
                if (encryptKey == null)
                {
                    return false;
                }
                // The reply's SM4 key is recovered with the merchant SM2 private key, then used as
                // both key and IV, the same way SM4Encrypt uses the request key.
                byte[] hexbin_sm4_key = SM2Helper_Ext2.Decrypt(Hex.Decode(sm2_pri), Convert.FromBase64String(encryptKey));
                byte[] de_body = SM4Helper_Ext1.DecryptCBC(Convert.FromBase64String(result), hexbin_sm4_key, hexbin_sm4_key);
                result = Encoding.UTF8.GetString(de_body);
                Km_Log.WriteLog("返回数据：" + result.ToString());

                return true;
            }
            catch (WebException e)
            {
                Km_Log.WriteLog("请求发生异常:" + e.Message);
                // Only WebException is caught. Decryption, Base64 or JSON errors from a reply
                // propagate to the caller.
                result = e.Message;
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    result = "请求超时";
                }
                return false;
            }
        }

        //SM2加密
        private string SM2Encrypt(string sm4_key)
        {
            // The hex SM4 key is turned back into its 16 raw bytes before encryption, so the
            // gateway receives key bytes, not hex text.
            byte[] msg = Hex.Decode(sm4_key);
            byte[] encryptedResult = SM2Helper_Ext2.Encrypt(SM2Helper_Ext2.GetPublicKeyFormDER(Hex.Decode(pub_key)), msg);//加密
            return Base64.ToBase64String(encryptedResult);//返回Base64编码后字符串
        }

        //SM2解密
        private string SM2Decrypt(string sm4_key)
        {
            // Returns the decrypted bytes as Base64 rather than hex, unlike the hex key string
            // that GetSM4KeyStr produces.
            byte[] decryptedData = SM2Helper_Ext2.Decrypt(Hex.Decode(sm2_pri), Convert.FromBase64String(sm4_key));
            return Base64.ToBase64String(decryptedData);//返回Base64编码后字符串
        }

        //SM4加密
        private string SM4Encrypt(byte[] dataBytes, string sm4_key)
        {
            // The one hex key is decoded twice and passed as both the CBC key and the IV.
            byte[] encryptStr = SM4Helper_Ext1.EncryptCBC(dataBytes, Hex.Decode(sm4_key), Hex.Decode(sm4_key)); //送报文密文
            string encryptBase64Data = Convert.ToBase64String(encryptStr);
            return encryptBase64Data;
        }

        //生成签名
        private string CreateSign(byte[] dataBytes)
        {
            // Signs the raw request bytes with the hex-decoded merchant SM2 private key. The
            // result is Base64 for the signature header.
            byte[] signResult = SM2Helper_Ext2.Sign(Hex.Decode(sm2_pri), dataBytes);
            return Base64.ToBase64String(signResult);
        }

        //生成SM4密钥
        private string GetSM4KeyStr()
        {
            //SM4密钥目前长度为128位，密钥格式是hex格式的字节流，先得到byte[]结果，再获取sm4_key的hex格式的字符串
            byte[] sm4_key = SM4Helper_Ext1.GenerateKey(128);
            // 128 bits is 16 bytes, so the string is 32 uppercase hex characters. SM2Encrypt and
            // SM4Encrypt both decode this form.
            string sm4_key_str = Hex.ToHexString(sm4_key, 0, sm4_key.Length).ToUpper();
            return sm4_key_str;
        }


    }
}
