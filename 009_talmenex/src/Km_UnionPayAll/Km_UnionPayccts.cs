/*
 * Runs scanned-code sales, refunds and their status queries against a bank gateway over HTTP, with
 * settings and session keys kept in kmjxc.ini under the UNIONPAY section. Each transaction method
 * reads the settings, opens a dialog when required ones are empty, and calls Sigin_In, which
 * contacts the server only until a sign-in has succeeded on the current date, storing the server's
 * SM2 public key and a locally generated SM2 key pair. Requests are JSON dictionaries signed by
 * CreateSM2Sign, sealed by encryptECBWithHMAC and posted as hex through DoPost; replies without a
 * '{' are opened by decryptECBWithHMAC before parsing. The three sm2_* fields are the state these
 * steps share, so signing, sealing and opening depend on what Sigin_In last loaded or generated.
 * Return values follow one scheme: 1 success, -1 failure, 0 not final; the query methods return 2
 * when the reply can't be read, and a transaction that throws hands its result to
 * CheckOrderOverTime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Vallanor.Common;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using io.soft.algorithm.api;
using talmenex.Helper;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Implements the Km_UnionPayClass hooks Pay_Detail, Pay_Search, Return_Detail and
    /// Return_Search for this channel; one instance holds the INI reader and the SM2 key strings,
    /// so all calls on an instance share the keys from its latest Sigin_In.
    /// </summary>
    public class Km_UnionPayccts : Km_UnionPayClass
    {
        /// <summary>
        /// Kmjxc.ini配置文件  **不能修改**
        /// </summary>
        public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";   
        //引入字符读取类
        Km_IniFile Ini = new Km_IniFile(Application.StartupPath + "\\kmjxc.ini");
        public static string UnionType="CCTS:河北农信村村通收单5*Km_UnionPayccts";

        /// <summary>
        /// TPDU
        /// </summary>
        private string TPDU = "6000000014";
        /// <summary>
        /// HEAD
        /// </summary>
        private string HEAD = "603100310006";
        /// <summary>
        /// Hex SM2 private key used by CreateSM2Sign to sign and by decryptECBWithHMAC to unwrap
        /// reply keys; it pairs with sm2_pubkey, which encryptECBWithHMAC appends to every sealed
        /// request. All three key fields are reloaded from the INI at the start of each Sigin_In.
        /// </summary>
        private string sm2_prikey = "";
        /**
         *随机生成的SM2公钥(SM2加密用)
         */
        private string sm2_pubkey = "";
        /**
         *农信返回的SM2公钥(SM2加密用)
         */
        private string sm2_cctpubkey = "";

        

        public Km_UnionPayccts()
        {
            // str_name, str_ini and str_Desc are parallel arrays handed to the settings dialog:
            // entry i of each labels, keys and describes the same INI value, so all three must
            // keep one order and length.
            str_name = new string[] { "请求地址", "商户号", "终端设备号", "终端硬件序列号", "客户端IP" };
            // Only these five keys are offered in the dialog; location and app_version are read in
            // Pay_Detail with built-in defaults and are not edited there.
            str_ini = new string[] { "url", "mchnt_cd", "device_info", "terminalSn", "device_ip"};

            //在此处 赋值
            //funType = "2"->请设置   大卡通词语
            //funType = "3"->无   则表示适配完成 可以自由使用该金行通道了  用于 卡类型（收单）
            //funType = "4"->扫码（收单） 
            //funType = "5"->扫码（收单）二维码退款
            funType = "5";

            str_Desc = new string[] { "请填写银行方的域名地址,如：http://10.48.9.102:8865", "请填写银行方提供的商户号,如:941130659998956", "请填写银行方提供的终端设备号,如:25800042", "请填写银行方提供的终端硬件序列号,如:25800042", "请填写当前电脑设备ip(无外网要填)" };
            AcceptFlag = true;

        }
        
        //消费（扫码）
        public override int Pay_Detail(PayParameter payparm)
        {
            // Runs one scanned-code sale: settings check, sign-in, code capture, a signed and
            // sealed trCode 01 request, then classification of the reply. Returns 1 on SUCCESS, -1
            // on failure or cancel, 0 when a non-SUCCESS reply contains a "status" key so the
            // order needs a later query, and CheckOrderOverTime's result when the exchange throws.
            string AuthorNo = "";
            string EFTSelNo = "";

            #region 初始化参数 判断是否加载配置文件
            //获取配置信息
            string url = Ini.ReadString("UNIONPAY", "url", "");
            //01---商户号
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            //02---设备(终端)号
            string terminalSn = Ini.ReadString("UNIONPAY", "terminalSn", "");
            //03---商户订单号 长度不超过64 字符
            string out_trade_no = NewPayOrderNo(0);
            //04---地理位置
            string location = Ini.ReadString("UNIONPAY", "location", "+37.12/-121.213");
            //05---客户端IP
            string device_ip = Ini.ReadString("UNIONPAY", "device_ip", "127.0.0.1");
            //06---序列号  20位
            string serial_num = Ini.ReadString("UNIONPAY", "device_info", "11001101");
            //07---当前应用程序版本号
            string app_version = Ini.ReadString("UNIONPAY", "app_version", "1.0.0");
            //09---流水号  6位
            string dev_trade_no = RandomStr(6);
            // dev_trade_no is six characters: the last two of the device serial plus four random
            // ones, e.g. serial "11001101" gives "01" followed by four random characters; a serial
            // of two characters or fewer keeps the six random characters set above.
            if (serial_num.Length > 2)
            {
                dev_trade_no = serial_num.Substring(serial_num.Length - 2, 2) + RandomStr(4);
            }

            //如果有配置信息缺失  弹框查看
            if (url == "" || mchnt_cd == "" || serial_num == "" || terminalSn == "")
            {
                //自己定义调取的方式 来查看 请求地址 和 商户号 和 终端设备
                Km_UnionPayMsgInfo n = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                n.ShowDialog();
                // A non-empty ReTurn ends the sale with that text as the message; an empty one
                // lets the method continue with the values re-read below.
                if (n.ReTurn != "")
                {
                    UnionPayParm.msg = n.ReTurn;
                    return -1;
                }
                // Re-reads the settings because the dialog was given the INI path and key list, so
                // values it saved take effect in this same call.
                url = Ini.ReadString("UNIONPAY", "url", "");
                mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
                terminalSn = Ini.ReadString("UNIONPAY", "terminalSn", "");
                device_ip = Ini.ReadString("UNIONPAY", "device_ip", "127.0.0.1");
                serial_num = Ini.ReadString("UNIONPAY", "device_info", "11001101");
            }
            #endregion

            //签到 获取16进制的acquirerId
            //银联二维码签到 

            if (Sigin_In(payparm) != 1)
            {
                // Without a successful sign-in the SM2 fields may be empty or stale, so the sale
                // stops; Sigin_In has already set UnionPayParm.msg on each of its failure paths.
                return -1;
            }

            #region 银联扫码获取   动态口令
            // The capture dialog is opened in mode "W" here and "W1" in Return_Detail; an empty
            // Returns is treated as a cancel.
            Km_UnionPaywayInfo s = new Km_UnionPaywayInfo("W");
            s.ShowDialog();
            AuthorNo = s.Returns;// 动态码
            if (AuthorNo == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }
            // PayMemo decides below whether the secretText HMAC is computed; only the exact label
            // tested there triggers it.
            UnionPayParm.PayMemo = GetPayWay(AuthorNo);
            #endregion

            #region
            // Every transaction and query goes to this one endpoint and the trCode field in the
            // body selects the operation; trimming a trailing '/' avoids a double slash when the
            // setting ends with one.
            url = url.TrimEnd(new char[] { '/' }) + "/mispos/key/itp";
            Km_Log.WriteLog("消费 地址 ==> " + url);
            #endregion

            string encrypt_rand_num;
            // encrypt_rand_num is the last six characters of the scanned code, e.g.
            // "6212345678901234" gives "901234"; shorter codes are used whole. It is sent in
            // terminal_info and also feeds the secretText HMAC.
            encrypt_rand_num=AuthorNo.Length>=6?AuthorNo.Substring(AuthorNo.Length-6, 6):AuthorNo;
            #region 获取SecretTect 字段重要 银联测评使用  (液晶屏品牌(经销商的品牌，*只是食例*)8位品牌代码（不足的用*补全）) 扫码数据是密码随机因子的hmac
                string secretText = "";
                if (UnionPayParm.PayMemo == "银联二维码")
                {
                    // secretText is HMAC-SM3 over terminalSn followed by encrypt_rand_num, keyed
                    // with the UTF-8 bytes of the server key's hex text rather than its binary
                    // form, then cut to the first 8 hex characters, i.e. the first 4 bytes of the
                    // 32-byte MAC. It relies on sm2_cctpubkey having been loaded by Sigin_In just
                    // above; for other code types it stays empty.
                    string macstr = terminalSn + encrypt_rand_num;
                    byte[] macKey = Encoding.UTF8.GetBytes(sm2_cctpubkey);
                    byte[] macData = Encoding.UTF8.GetBytes(macstr);

                    HMac mac = new HMac(new talmenex.Helper.SM2Helper.SM3Digest());
                    mac.Init(new KeyParameter(macKey));

                    mac.BlockUpdate(macData, 0, macData.Length);
                    byte[] result = new byte[mac.GetMacSize()];
                    mac.DoFinal(result, 0);
                    secretText = UtilHelper.ByteToHexStr(result).Substring(0, 8);
                }

            #endregion

            #region 拼接json请求消费
            // Dictionary.Add throws on a repeated key, so each field can be added only once, and
            // since this building happens outside the try block such an error reaches the caller.
            // The amount below is formatted with two decimals and no group separators, e.g. 12.5
            // becomes "12.50" and 0.5 becomes "0.50".
            Dictionary<string, object> terminal_info = new Dictionary<string, object>();
            //上送地理位置
            terminal_info.Add("location", location);
            //网络方式
            terminal_info.Add("network_license", "P3100");
            //序列号
            terminal_info.Add("serial_num", serial_num);
            //终端设备id
            terminal_info.Add("device_id", serial_num);
            //密码随机因子
            terminal_info.Add("encrypt_rand_num", encrypt_rand_num);
            //密文
            terminal_info.Add("secret_text", "12345678");
            //当前应用程序版本号
            terminal_info.Add("app_version", app_version);
            //客户端 ip
            terminal_info.Add("device_ip", device_ip);


            //读取配置字符 写入JSON报文
            Dictionary<string, object> dic = new Dictionary<string, object>();
            //签单
            dic.Add("trCode", "01");
            //商户编号
            dic.Add("mchnt_cd", mchnt_cd);
            //设备号
            dic.Add("device_info", serial_num);
            //商户订单号  长度不超过64 字符
            dic.Add("dev_trade_no", dev_trade_no);
            //订单金额  小数点后两位 无符号
            dic.Add("total_amount", UnionPayParm.SaleMoney.ToString("########0.00"));
            //授权码或动态口令
            dic.Add("auth_code", AuthorNo);
            //商品描述
            dic.Add("subject", "Pay");
            //终端ip
            dic.Add("spbill_create_ip", device_ip);
            //终端序列号
            dic.Add("terminalSn", terminalSn);
            //基站信息
            dic.Add("cell_pos", "null|null|45338|34804917");
            //终端信息
            dic.Add("terminal_info", terminal_info);


            // The length check leaves secretText out of the body whenever the HMAC was skipped and
            // the value is empty.
            if (secretText.Length >= 8)
                dic.Add("secretText", secretText.Substring(0, 8));

            
            //签名
            string Sign = "";
            //获得签名
            Sign = CreateSM2Sign(Json.ToJson(dic));
            // The signature is made with sm2_prikey over the JSON of every field added so far;
            // CreateSM2Sign returns an empty string on error, and the request then goes out with
            // an empty sign.
            Km_Log.WriteLog("消费 签名数据：" + Sign);

            // sign is added after signing, so it is not part of the signed text; any new field
            // must be added before the CreateSM2Sign call to be covered by the signature.
            dic.Add("sign", Sign);

            Km_Log.WriteLog("消费 原始报文：" + Json.ToJson(dic));

            #region 打请求包 加明文报文头

            byte[] paramData = Encoding.UTF8.GetBytes(Json.ToJson(dic));

            string mpackage = TPDU + HEAD + UtilHelper.ByteToHexStr(paramData);
            int lenthg = UtilHelper.StrToHexByte(mpackage).Length;
            string sendstr = UtilHelper.ByteToHexStr(new byte[] { (byte)(lenthg >> 8), (byte)lenthg }) + mpackage;
            Km_Log.WriteLog("消费 未加密数据：" + sendstr);
            #endregion

            #region 加密 请求json
            // param is hex text holding the SM4 data, the SM2-wrapped key, the HMAC and the local
            // public key in that order; DoPost turns it back into raw bytes before posting.
            string param = encryptECBWithHMAC(Json.ToJson(dic));
            Km_Log.WriteLog("消费 传入参数：" + param);
            #endregion
            #endregion
            // The HTTP call, decryption and parsing all sit inside this try, so a network error, a
            // short or malformed reply, or a missing "code", "msg" or "out_trade_no" key all end
            // in the catch.
            try
            {
                //向银联服发起交易请求
                byte[] respData = DoPost(url, param, "text/html;charset=UTF-8", "text/html;charset=UTF-8");

                string res = Encoding.UTF8.GetString(respData);

                Km_Log.WriteLog("消费 银行返回：" + res);

                #region  解密 响应json
                // A reply containing '{' is treated as plain JSON; anything else is taken as a
                // hex-encoded sealed reply and opened with the local SM2 private key.
                if (res.IndexOf("{") < 0)
                {
                    res = decryptECBWithHMAC(res);
                    Km_Log.WriteLog("消费 解密结果：" + res);
                }
                #endregion

                // Keeps the text from the first '{' through the last '}', e.g.
                // "xx{"code":"SUCCESS"}yy" becomes "{"code":"SUCCESS"}"; if no '{' is present,
                // Substring throws and the catch path runs.
                string js = res.Substring(res.IndexOf("{"), res.LastIndexOf("}") - res.IndexOf("{") + 1);
                Km_Log.WriteLog("消费 读取结果：" + js);
                JObject result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(js);
                string returnCode = result["code"].ToString();//返回编码  SUCCESS 处理成功
                string returnMsg = result["msg"].ToString();//返回码描述
                Km_Log.WriteLog("消费 返回码:" + returnCode + " 结果描述：" + returnMsg + ";");
                if (returnCode == "SUCCESS")
                {
                    UnionPayParm.msg = "消费成功";
                    // On SUCCESS the gateway's out_trade_no is stored in CardNo as the transaction
                    // reference.
                    UnionPayParm.CardNo = result["out_trade_no"].ToString();
                    Km_Log.WriteLog(" 消费成功！");
                    return 1;
                }
                else if (returnCode != "SUCCESS" && !res.Contains("\"status\""))
                {
                    // A non-SUCCESS code is final only when the reply lacks a "status" key; when
                    // that key is present the order is left open in the branch below.
                    UnionPayParm.msg = "消费失败：" + returnCode + ";错误描述：" + returnMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    // Pending path: Pay_Search sends payparm.OrderNo as out_trade_no, so the order
                    // number from this reply is the one a later query looks up; the method then
                    // falls through to return 0.
                    payparm.PayType = NumPayType.Pay;
                    payparm.OrderNo = result["out_trade_no"].ToString();
                    payparm.ext1 = EFTSelNo;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                //返回数据异常走人工确认
                string errMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + out_trade_no;
                payparm.PayType = NumPayType.Pay;
                // The locally generated out_trade_no, not a gateway value, goes to
                // CheckOrderOverTime and into the message shown for manual confirmation.
                return CheckOrderOverTime(out_trade_no, payparm, errMsg);
            }

            return 0;
        }
        //查询（扫码）
        public override int Pay_Search(PayParameter payparm)
        {
            #region 初始化参数 判断是否加载配置文件
            //获取配置信息
            string url = Ini.ReadString("UNIONPAY", "url", "");
            //01---商户号
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            //02---设备(终端)号
            string terminalSn = Ini.ReadString("UNIONPAY", "terminalSn", "");
            //06---序列号  20位
            string serial_num = Ini.ReadString("UNIONPAY", "device_info", "11001101");
            #endregion
            #region
            // Queries one sale by payparm.OrderNo with trCode 02. Unlike the transaction methods
            // it neither checks for missing settings nor calls Sigin_In, so it signs and seals
            // with whatever SM2 keys the fields hold from the last sign-in on this instance.
            url = url.TrimEnd(new char[] { '/' }) + "/mispos/key/itp";
            #endregion

            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 地址 ==> " + url);

            #region 拼接json请求查询交易
            //读取配置字符 写入JSON报文
            Dictionary<string, object> dic = new Dictionary<string, object>();
            //签单
            dic.Add("trCode", "02");
            //商户编号
            dic.Add("mchnt_cd", mchnt_cd);
            //设备号
            dic.Add("device_info", serial_num);
            //商户订单号  长度不超过64 字符
            dic.Add("out_trade_no", payparm.OrderNo);
            //终端序列号
            dic.Add("terminalSn", terminalSn);
            //基站信息
            dic.Add("cell_pos", "null|null|45338|34804917");
            //签名
            string Sign = "";
            //获得签名
            Sign = CreateSM2Sign(Json.ToJson(dic));
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 签名数据：" + Sign);

            // As in Pay_Detail, sign is added after signing and is not covered by the signature.
            dic.Add("sign", Sign);
            #region 打请求包 加明文报文头

            byte[] paramData = Encoding.UTF8.GetBytes(Json.ToJson(dic));
            string mpackage = TPDU + HEAD + UtilHelper.ByteToHexStr(paramData);
            int lenthg = UtilHelper.StrToHexByte(mpackage).Length;
            string sendstr = UtilHelper.ByteToHexStr(new byte[] { (byte)(lenthg >> 8), (byte)lenthg }) + mpackage;
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 未加密数据：" + sendstr);
            #endregion

            #region 加密 请求json
            // The query body is sealed the same way as a sale, with a fresh SM4 key and the
            // current server public key.
            string param = encryptECBWithHMAC(Json.ToJson(dic));
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 传入参数：" + param);
            #endregion

            #endregion
            try
            {

                //向银联服发起交易请求
                byte[] respData = DoPost(url, param, "text/html;charset=UTF-8", "text/html;charset=UTF-8");

                string res = Encoding.UTF8.GetString(respData);

                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回：" + res);

                #region  解密 响应json
                // Plain and sealed replies are told apart by the presence of '{', as in
                // Pay_Detail.
                if (res.IndexOf("{") < 0)
                {
                    res = decryptECBWithHMAC(res);
                    Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 解密结果：" + res);
                }
                #endregion

                // A reply without a '{' after opening makes Substring throw and leads to the
                // return value 2.
                string js = res.Substring(res.IndexOf("{"), res.LastIndexOf("}") - res.IndexOf("{") + 1);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 读取结果：" + js);
                JObject result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(js);
                string returnCode = result["code"].ToString();//返回编码  SUCCESS 处理成功
                string returnMsg = result["msg"].ToString();//返回码描述
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回码:" + returnCode + " 结果描述：" + returnMsg + ";");
                // Returns 1 only when both code and trade_status are SUCCESS; a SUCCESS code with
                // any other trade_status returns 0 so the caller can query again, and a missing
                // trade_status throws and yields 2.
                if (returnCode == "SUCCESS")
                {
                    if (result["trade_status"].ToString() == "SUCCESS")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = result["out_trade_no"].ToString();
                        Km_Log.WriteLog(" 消费成功！");
                        return 1;
                    }
                    else
                    {
                        return 0;
                    }


                }
                else
                {
                    // A non-SUCCESS code is treated as final failure here, with no "status" check
                    // as in the transaction methods.
                    UnionPayParm.msg = "消费失败：" + returnCode + ";错误描述：" + returnMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                //返回数据异常走人工确认
                payparm.PayType = NumPayType.Pay;
                // 2 signals that the reply could not be obtained or read, as distinct from 0 (read
                // but not final); PayType is set to Pay for the manual-confirmation path.
                return 2;
            }



        }

        //退款
        public override int Return_Detail(PayParameter payparm)
        {
            // Runs a refund with the same settings check and sign-in as Pay_Detail; the capture
            // dialog in mode "W1" supplies the original order's out_trade_no, sent with the refund
            // amount as trCode 06. Returns 1 on SUCCESS, -1 on failure or cancel, 0 when a
            // non-SUCCESS reply carries "status", and CheckOrderOverTime's result when the
            // exchange throws.
            string AuthorNo = "";
            string EFTSelNo = "";

            #region 初始化参数 判断是否加载配置文件
            //获取配置信息
            string url = Ini.ReadString("UNIONPAY", "url", "");
            //01---商户号
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            //02---设备(终端)号
            string terminalSn = Ini.ReadString("UNIONPAY", "terminalSn", "");
            //03---商户订单号 长度不超过64 字符
            string out_refund_no = NewPayOrderNo(0);
            //06---序列号  20位
            string serial_num = Ini.ReadString("UNIONPAY", "device_info", "11001101");
            //09---流水号  6位
            string dev_trade_no = RandomStr(6);
            // Same six-character rule as in Pay_Detail: the last two serial characters plus four
            // random ones.
            if (serial_num.Length > 2)
            {
                dev_trade_no = serial_num.Substring(serial_num.Length - 2, 2) + RandomStr(4);
            }


            //如果有配置信息缺失  弹框查看
            if (url == "" || mchnt_cd == "" || serial_num == "" || terminalSn == "")
            {
                //自己定义调取的方式 来查看 请求地址 和 商户号 和 终端设备
                Km_UnionPayMsgInfo n = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                n.ShowDialog();
                if (n.ReTurn != "")
                {
                    UnionPayParm.msg = n.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
                terminalSn = Ini.ReadString("UNIONPAY", "terminalSn", "");
                serial_num = Ini.ReadString("UNIONPAY", "device_info", "11001101");
            }
            #endregion
            //签退签到  如果签到了 签退在前面判断 然后签到
            if (Sigin_In(payparm) != 1)
            {
                return -1;
            }

            #region 银联退款获取
            Km_UnionPaywayInfo s = new Km_UnionPaywayInfo("W1");
            s.ShowDialog();
            // Here Returns is the gateway order number of the sale being refunded, not a payment
            // code, and it is sent as out_trade_no.
            AuthorNo = s.Returns;// 动态码
            if (AuthorNo == "")
            {
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            #endregion
            #region
            // Refunds use the same endpoint as sales and queries; trCode 06 selects the refund.
            url = url.TrimEnd(new char[] { '/' }) + "/mispos/key/itp";
            #endregion
            Km_Log.WriteLog("退款 地址 ==> " + url);

            #region 拼接json请求退款交易
            //读取配置字符 写入JSON报文
            Dictionary<string, object> dic = new Dictionary<string, object>();
            //退款
            dic.Add("trCode", "06");
            //商户编号
            dic.Add("mchnt_cd", mchnt_cd);
            //设备号
            dic.Add("device_info", serial_num);
            //商户订单号  长度不超过64 字符
            dic.Add("dev_trade_no", dev_trade_no);
            //银联订单号 原扫码返回的out_trade_no
            dic.Add("out_trade_no", AuthorNo);
            //订单金额  小数点后两位 无符号
            dic.Add("refund_amount", UnionPayParm.SaleMoney.ToString("########0.00"));
            //终端序列号
            dic.Add("terminalSn", terminalSn);
            //基站信息
            dic.Add("cell_pos", "null|null|45338|34804917");
            //签名
            string Sign = "";
            //获得签名
            Sign = CreateSM2Sign(Json.ToJson(dic));
            Km_Log.WriteLog("退款 签名数据：" + Sign);

            // sign is added only after the signature over the other fields has been computed.
            dic.Add("sign", Sign);
            #region 打请求包 加明文报文头

            byte[] paramData = Encoding.UTF8.GetBytes(Json.ToJson(dic));
            string mpackage = TPDU + HEAD + UtilHelper.ByteToHexStr(paramData);
            int lenthg = UtilHelper.StrToHexByte(mpackage).Length;
            string sendstr = UtilHelper.ByteToHexStr(new byte[] { (byte)(lenthg >> 8), (byte)lenthg }) + mpackage;
            Km_Log.WriteLog("退款 未加密数据：" + sendstr);
            #endregion

            #region 加密 请求json
            string param = encryptECBWithHMAC(Json.ToJson(dic));
            Km_Log.WriteLog("退款 传入参数：" + param);
            #endregion

            #endregion
            try
            {
                //向银联服发起交易请求
                byte[] respData = DoPost(url, param, "text/html;charset=UTF-8", "text/html;charset=UTF-8");

                string res = Encoding.UTF8.GetString(respData);

                Km_Log.WriteLog("退款 银行返回：" + res);

                #region  解密 响应json
                if (res.IndexOf("{") < 0)
                {
                    res = decryptECBWithHMAC(res);
                    Km_Log.WriteLog("退款 解密结果：" + res);
                }
                #endregion

                string js = res.Substring(res.IndexOf("{"), res.LastIndexOf("}") - res.IndexOf("{") + 1);
                Km_Log.WriteLog("退款 读取结果：" + js);
                JObject result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(js);
                string returnCode = result["code"].ToString();//返回编码  SUCCESS 处理成功
                string returnMsg = result["msg"].ToString();//返回码描述
                Km_Log.WriteLog("退款 返回码:" + returnCode + " 结果描述：" + returnMsg + ";");
                if (returnCode == "SUCCESS")
                {
                    UnionPayParm.msg = "退款成功";
                    //这里的本地凭证号 调取的是预备好的订单号 
                    UnionPayParm.CardNo = out_refund_no;
                    Km_Log.WriteLog(" 退款成功！");
                    return 1;

                }
                else if (returnCode != "SUCCESS" && !res.Contains("\"status\""))
                {
                    UnionPayParm.msg = "退款失败：" + returnCode + ";错误描述：" + returnMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    // Pending path: PayType Return and the reply's out_trade_no prepare payparm
                    // for a later Return_Search; the method then falls through to return 0.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = result["out_trade_no"].ToString();
                    payparm.ext1 = EFTSelNo;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                //返回数据异常走人工确认
                string errMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + dev_trade_no;
                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime(dev_trade_no, payparm, errMsg);
            }

            return 0;
        }
        //退款查询
        public override int Return_Search(PayParameter payparm)
        {
            #region 初始化参数 判断是否加载配置文件
            //获取配置信息
            string url = Ini.ReadString("UNIONPAY", "url", "");
            //01---商户号
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            //02---设备(终端)号
            string terminalSn = Ini.ReadString("UNIONPAY", "terminalSn", "");
            //06---序列号  20位
            string serial_num = Ini.ReadString("UNIONPAY", "device_info", "11001101");
            #endregion
            #region
            // Sends the same trCode 02 query as Pay_Search; the differences are the log text and
            // PayType Return on the exception path. It does not call Sigin_In, so it uses the SM2
            // keys currently in the fields.
            url = url.TrimEnd(new char[] { '/' }) + "/mispos/key/itp";
            #endregion

            #region 拼接json请求查询交易
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 地址 ==> " + url);
            //读取配置字符 写入JSON报文
            Dictionary<string, object> dic = new Dictionary<string, object>();
            //签单
            dic.Add("trCode", "02");
            //商户编号
            dic.Add("mchnt_cd", mchnt_cd);
            //设备号
            dic.Add("device_info", serial_num);
            //商户订单号  长度不超过64 字符
            dic.Add("out_trade_no", payparm.OrderNo);
            //终端序列号
            dic.Add("terminalSn", terminalSn);
            //基站信息
            dic.Add("cell_pos", "null|null|45338|34804917");
            //签名
            string Sign = "";
            //获得签名
            Sign = CreateSM2Sign(Json.ToJson(dic));
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次 签名数据：" + Sign);

            // sign is added after signing, so it is excluded from the signed text.
            dic.Add("sign", Sign);
            #region 打请求包 加明文报文头

            byte[] paramData = Encoding.UTF8.GetBytes(Json.ToJson(dic));
            string mpackage = TPDU + HEAD + UtilHelper.ByteToHexStr(paramData);
            int lenthg = UtilHelper.StrToHexByte(mpackage).Length;
            string sendstr = UtilHelper.ByteToHexStr(new byte[] { (byte)(lenthg >> 8), (byte)lenthg }) + mpackage;
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 未加密数据：" + sendstr);
            #endregion

            #region 加密 请求json
            // Sealed with a fresh SM4 key under the current server public key, like every other
            // request.
            string param = encryptECBWithHMAC(Json.ToJson(dic));
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 传入参数：" + param);
            #endregion

            #endregion
            try
            {


                //向银联服发起交易请求
                byte[] respData = DoPost(url, param, "text/html;charset=UTF-8", "text/html;charset=UTF-8");

                string res = Encoding.UTF8.GetString(respData);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 银行返回：" + res);

                #region  解密 响应json
                if (res.IndexOf("{") < 0)
                {
                    // Only replies without '{' go through SM2/SM4 opening; plain JSON replies are
                    // parsed directly.
                    res = decryptECBWithHMAC(res);
                    Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 解密结果：" + res);
                }
                #endregion

                string js = res.Substring(res.IndexOf("{"), res.LastIndexOf("}") - res.IndexOf("{") + 1);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询读取结果：" + js);
                JObject result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(js);
                string returnCode = result["code"].ToString();//返回编码  SUCCESS 处理成功
                string returnMsg = result["msg"].ToString();//返回码描述

                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回码:" + returnCode + " 结果描述：" + returnMsg + ";");
                if (returnCode == "SUCCESS")
                {
                    // SUCCESS in both code and trade_status means the refund is complete; a
                    // SUCCESS code with any other trade_status returns 0 to allow another query.
                    if (result["trade_status"].ToString() == "SUCCESS")
                    {
                        UnionPayParm.msg = "退款成功";
                        UnionPayParm.CardNo = result["out_trade_no"].ToString();
                        Km_Log.WriteLog("退款成功！");
                        return 1;

                    }
                    else
                        return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败：" + returnCode + ";错误描述：" + returnMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                //返回数据异常走人工确认
                payparm.PayType = NumPayType.Return;
                // 2 marks an unreadable reply, separate from 0 (not final) and -1 (failed).
                return 2;
            }


        }

        /// <summary>
        /// 签到
        /// </summary>
        /// <returns></returns>
        //签到
        private int Sigin_In(PayParameter payparm)
        {

            #region 初始化参数 判断是否加载配置文件
            //获取配置信息

            //01---请求地址
            string url = Ini.ReadString("UNIONPAY", "url", "");
            //01---商户号
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            //02---设备(终端)号
            string terminalSn = Ini.ReadString("UNIONPAY", "terminalSn", "00002104843220300031");
            //06---序列号  20位
            string serial_num = Ini.ReadString("UNIONPAY", "device_info", "11001101");
            //判断是否签单 获取开关
            string traceNo = Ini.ReadString("UNIONPAY", "traceNo", "");
            // The SM2 fields are reloaded from the INI on every call, including the early return
            // below, so a new instance picks up the keys saved by the last successful sign-in
            // without contacting the server.
            sm2_prikey = Ini.ReadString("UNIONPAY", "sm2_prikey", "");
            sm2_pubkey = Ini.ReadString("UNIONPAY", "sm2_pubkey", "");
            sm2_cctpubkey = Ini.ReadString("UNIONPAY", "sm2_cctpubkey", "");
            //当天已签到 直接返回
            if (traceNo.Equals(System.DateTime.Now.ToString("yyMMdd")))
            {
                // traceNo holds the yyMMdd text of the last successful sign-in and is written only
                // on success, so the first call on a new day, or any call after a failed sign-in,
                // contacts the server again.
                return 1;
            }
            #region 签退签到 自定义修改部分====================================================
            //读取流水号
            traceNo = System.DateTime.Now.ToString("yyMMdd");
            #endregion
            #endregion

            #region
            // Sign-in has its own path and its body is framed but not sealed, because the server
            // public key needed for sealing is what this exchange returns.
            url = url.TrimEnd(new char[] { '/' }) + "/mispos/signIn";
            #endregion
            Km_Log.WriteLog("签到 地址 ==> " + url);

            #region 拼接Json字符串 准备加密
            #region 银联专签到格式

            //读取配置字符 写入JSON报文
            Dictionary<string, object> request = new Dictionary<string, object>();
            //银联签到接口标识
            request.Add("BID", "2001");

            // The body has three sections; traceNo in terminalInfo is today's yyMMdd text, the
            // same value saved to the INI on success.
            Dictionary<string, object> merchantInfo = new Dictionary<string, object>();
            //商户编号
            merchantInfo.Add("merchantNo", mchnt_cd);
            //收银员号
            merchantInfo.Add("cashierNo", UnionPayParm.CashNo);

            Dictionary<string, object> terminalInfo = new Dictionary<string, object>();
            //设备号
            terminalInfo.Add("terminalNo", serial_num);
            // 系统跟踪号  每笔终端交易无重复 部分接口必输
            terminalInfo.Add("traceNo", traceNo);
            //终端序列号
            terminalInfo.Add("terminalSn", terminalSn);

            // The three sections are wrapped into one JSON object with the keys request,
            // merchantInfo and terminalInfo.
            string reqMap = Json.ToJson(new Dictionary<string, object>() { { "request", request }, { "merchantInfo", merchantInfo }, { "terminalInfo", terminalInfo } });
            #endregion
            Km_Log.WriteLog("签到 报文参数：" + reqMap);
            //打请求包 加明文报文头
            string allStr = TPDU + HEAD + UtilHelper.ByteToHexStr(Encoding.UTF8.GetBytes(reqMap));
            // Framing: the byte count of hex(TPDU + HEAD + body) is written as a two-byte
            // big-endian prefix, e.g. 300 bytes gives 0x01 0x2C in front of the message; the
            // prefix can express at most 65535 bytes.
            int lenthg = UtilHelper.StrToHexByte(allStr).Length;
            //根据字节长度补长度位
            string sendstr = UtilHelper.ByteToHexStr(new byte[] { (byte)(lenthg >> 8), (byte)lenthg }) + allStr;
            Km_Log.WriteLog("签到 传入参数：" + sendstr);
            #endregion

            #region 调取银联签到接口 获取数据
            try
            {
                //向银联服发起交易请求
                byte[] respData = DoPost(url, sendstr, "text/html;charset=UTF-8", "text/html;charset=UTF-8");

                string res = Encoding.UTF8.GetString(respData);

                Km_Log.WriteLog("签到 银行返回：" + res);

                //将返回的结果转换成16进制数
                string rs = UtilHelper.ByteToHexStr(respData);
                Km_Log.WriteLog("签到 解析16进制字符串：" + rs);

                // The last 128 hex characters of the raw reply, i.e. its final 64 bytes, are taken
                // as the server's SM2 public key; a reply shorter than 64 bytes makes Substring
                // throw and the sign-in fails.
                string serverPubKey = rs.Substring(rs.Length - 128);

                Km_Log.WriteLog("签到 解析公钥：" + serverPubKey);


                string js = "";
                // Extracts the response object by text: from the word response up to the first
                // "}," (or the first "}" when there is none), then wraps it, e.g.
                // {"response":{"resultCode":"0","resultMessage":"ok"},"x":1} yields
                // {"response":{"resultCode":"0","resultMessage":"ok"}}. This assumes response
                // holds no nested object.
                if (res.Contains("},"))
                    js = res.Substring(res.IndexOf("response"), res.IndexOf("},") - res.IndexOf("response") + 1);
                else
                    js = res.Substring(res.IndexOf("response"), res.IndexOf("}") - res.IndexOf("response") + 1);
                js = "{\"" + js + "}";
                Km_Log.WriteLog("签到 读取结果：" + js);
                JObject result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(js);
                // resultCode "0" means success; any other value is a failure.
                string returnCode = result["response"]["resultCode"].ToString();//返回编码  0 成功
                string returnMsg = result["response"]["resultMessage"].ToString();//返回码描述
                Km_Log.WriteLog("签到 返回码:" + returnCode + " 结果描述：" + returnMsg + ";");
                // A new SM2 key pair is generated for every reply that parses, before the result
                // code is checked; it replaces the in-memory keys at once but is written to the
                // INI only on success.
                SM2KeyPair sm2KeyPair = SM2Helper_Ext2.GenerateKeyPair();
                sm2_prikey = sm2KeyPair.getPriHexInSoft();
                sm2_pubkey = sm2KeyPair.getPubHexInSoft();
                Km_Log.WriteLog("初始化公钥:" + sm2_pubkey);
                Km_Log.WriteLog("初始化私钥完成");

                // On success the server key, today's traceNo and the new pair are saved together,
                // so the rest of the day and later instances skip sign-in and reuse exactly these
                // keys.
                if (returnCode == "0")
                {
                    //响应成功获取SM2公钥 保存入ini中
                    sm2_cctpubkey = serverPubKey;
                    Ini.WriteString("UNIONPAY", "traceNo", traceNo);
                    //公私钥暂定 银联始终不给你报签名失败
                    Ini.WriteString("UNIONPAY", "sm2_pubkey", sm2_pubkey);
                    Ini.WriteString("UNIONPAY", "sm2_prikey", sm2_prikey);
                    Ini.WriteString("UNIONPAY", "sm2_cctpubkey", sm2_cctpubkey);
                    UnionPayParm.msg = "签到成功";
                    Km_Log.WriteLog(" 签到成功！");
                    return 1;
                }
                else if (returnCode != "0")
                {
                    UnionPayParm.msg = "签到失败：" + returnCode + ";错误描述：" + returnMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Network, short-reply and parse errors all return -1; the message carries the
                // sale-failure prefix even when the sign-in was started by a refund.
                string msg = "消费失败:银联签到异常:" + ex.Message.ToString();
                UnionPayParm.msg = msg;
                Km_Log.WriteLog(msg);
                return -1;
            }
            #endregion
            return 1;

        }

        /// <summary>
        /// 签名  SM2 
        /// </summary>
        /// <param name="strjson">所有json串</param>
        /// <returns></returns>
        private string CreateSM2Sign(string strjson)
        {
            try
            {
                ///银联用的是16进制的字符串
                Km_Log.WriteLog("待签名串：" + strjson);
                // Signs the JSON text with the hex private key in sm2_prikey through
                // SM2Helper_Ext1; any exception is logged and turned into an empty signature
                // rather than thrown, so callers still send the request.
                SM2Helper_Ext1 sM2Utility = new SM2Helper_Ext1();
                string strKey = sm2_prikey;
                string rs = sM2Utility.CreatSign(strKey, strjson);



                return rs;
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("签名异常:" + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="reqdata"></param>
        /// <returns></returns>
        public string encryptECBWithHMAC(string reqdata)
        {
            //1.HMAC 获得mac

            byte[] macKey = Encoding.UTF8.GetBytes(sm2_cctpubkey);
            // The MAC key is the UTF-8 bytes of the server key's hex text, so the MAC depends on
            // the exact spelling of that text, including letter case.
            byte[] macData = Encoding.UTF8.GetBytes(reqdata);

            // HMAC-SM3 yields 32 bytes, i.e. 64 hex characters, the same width decryptECBWithHMAC
            // strips from normal-size replies.
            HMac mac = new HMac(new talmenex.Helper.SM2Helper.SM3Digest());
            mac.Init(new KeyParameter(macKey));

            mac.BlockUpdate(macData, 0, macData.Length);
            byte[] result = new byte[mac.GetMacSize()];
            mac.DoFinal(result, 0);
            string macStr = UtilHelper.ByteToHexStr(result);

            //2.SM4 密钥
            SM2 serverSm2 = SM2.newInstance(UtilHelper.StrToHexByte(sm2_cctpubkey), null);
            // A fresh random 128-bit SM4 key is made per request and leaves the client only in
            // SM2-encrypted form (C1C2C3 order) under the server public key.
            byte[] sm4Key = SymmetricKey.newInstance(SymmetricAlg.SM4, 128).getValue();
            string encryptedKey = UtilHelper.ByteToHexStr(serverSm2.encryptWithC1C2C3(sm4Key));
            //3.SM4 数据
            string reqDataStr = UtilHelper.ByteToHexStr(SM4Helper_Ext1.EncryptECB(macData, sm4Key));

            //加密的时候 sm2_cctpubkey[公钥] 加密密钥
            //加密的时候 sm4Key  			加密数据

            string requestMessage = reqDataStr + encryptedKey + macStr + sm2_pubkey;
            // The message is the SM4-ECB ciphertext of the JSON, then the wrapped key, then the
            // 64-character MAC, then the local public key hex; the parts carry no separators, so
            // their order and widths define the format.
            return requestMessage;
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="resqdata"></param>
        /// <returns></returns>
        public string decryptECBWithHMAC(string resqdata)
        {

            // A reply is hex text laid out as data, then a 224-character wrapped SM4 key, then the
            // MAC; the MAC is 64 characters, or 32 when the reply exceeds 4096 bytes (more than
            // 8192 hex characters).
            int macLen = 64; // MAC长度,256   -- 32  --软加密机时用32
            if (resqdata.Length / 2 > 4096)
            {
                macLen = 32;
            }

            // Example: a 400-character reply splits into MAC = last 64, wrapped key = the 224
            // before it, data = the first 112. A reply shorter than macLen + 224 characters makes
            // Substring throw, which each caller catches.
            string resmac = resqdata.Substring(resqdata.Length - macLen, macLen);//re_mac
            string enSM4key = resqdata.Substring(resqdata.Length - macLen - 224, 224);
            string key = resqdata.Substring(0, resqdata.Length - macLen - 224);
            SM2Helper_Ext1 utility = new SM2Helper_Ext1();
            // The SM4 key is unwrapped with sm2_prikey, so the private key in the field must match
            // the public key that was appended to the request.
            string enDataKey = utility.DeceyptC1C2C3(sm2_prikey, enSM4key);

            // The data part is decrypted with SM4 ECB under the recovered key and then read as
            // UTF-8 text.
            byte[] deData = UtilHelper.StrToHexByte(UtilHelper.ByteToHexStr(SM4Helper_Ext1.DecryptECB(UtilHelper.StrToHexByte(key), UtilHelper.StrToHexByte(enDataKey))));


            return Encoding.UTF8.GetString(deData);
        }

        /// <summary>
        /// Posts postData, which must be a hex string, as raw bytes and returns the raw reply
        /// bytes; any failure is logged and rethrown so the callers' catch blocks decide the
        /// outcome.
        /// </summary>
        public byte[] DoPost(string url, string postData, string contentType, string acceptType)
        {

            byte[] buff;

            try
            {
                //读取配置文件
                string msg = "";
                // These settings come from kmjxc.ini in the current working directory, which need
                // not be the startup folder that the Ini field reads.
                Km_IniFile ms = new Km_IniFile(Environment.CurrentDirectory + "\\kmjxc.ini");
                string postflag = ms.ReadString("UNIONPAY", "postflag", "0");
                string posttimeout = ms.ReadString("UNIONPAY", "timeout", "20");
                if (string.IsNullOrEmpty(posttimeout))
                {
                    posttimeout = "20";
                }
                // The timeout is in seconds: "30" gives 30000 ms, an empty value falls back to 20
                // s, and non-numeric text throws before any request is made.
                int postTimeOut = Convert.ToInt32(posttimeout) * 1000;
                byte[] postBytes = UtilHelper.StrToHexByte(postData);
                // With postflag "1" the call goes through CommonHelper.HttpExt2ByC, and its string
                // result is turned back into bytes with ISO-8859-1, which maps each character 0 to
                // 255 to one byte.
                if (postflag == "1")
                {
                    //调取公共方法
                    if (!CommonHelper.HttpExt2ByC("POST", url, contentType, postTimeOut, postBytes, out msg)) throw new Exception(msg);
                    return Encoding.GetEncoding("ISO-8859-1").GetBytes(msg);
                }

                string proxyhost = "";
                string proxyport = "";

                // A proxy is used only when cbx_Proxy is exactly "true" and both ProxyIP and
                // ProxyPort are non-empty; otherwise Proxy stays null and no system proxy is
                // applied.
                if (ms.ReadString("UNIONPAY", "cbx_Proxy", "") == "true")
                {

                    proxyhost = ms.ReadString("UNIONPAY", "ProxyIP", "");
                    proxyport = ms.ReadString("UNIONPAY", "ProxyPort", "");
                    Km_Log.WriteLog("代理：http://" + proxyhost + ":" + proxyport);

                }
                // ServicePointManager settings are process-wide, so they also apply to every other
                // HttpWebRequest the application makes after this call.
                ServicePointManager.CheckCertificateRevocationList = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(url);
                oRequest.ContentType = contentType;
                // HTTP/1.0 with KeepAlive off gives one connection per request.
                oRequest.ProtocolVersion = HttpVersion.Version10;
                oRequest.Accept = acceptType;
                oRequest.Method = "POST";
                oRequest.KeepAlive = false;
                oRequest.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                oRequest.Timeout = postTimeOut;
                oRequest.Proxy = null;
                oRequest.KeepAlive = false;
                if (proxyhost != "" && proxyport != "")
                {
                    WebProxy oWebProxy = new WebProxy();
                    oWebProxy.Address = new Uri("http://" + proxyhost + ":" + proxyport);
                    oRequest.Proxy = oWebProxy;
                }
                ServicePointManager.CheckCertificateRevocationList = true;
                ServicePointManager.DefaultConnectionLimit = 100;

                // 不使用Post 100-continue
                ServicePointManager.Expect100Continue = false;

                oRequest.GetRequestStream();

                using (Stream reqStream = oRequest.GetRequestStream())
                {
                    reqStream.Write(postBytes, 0, postBytes.Length);
                    reqStream.Close();
                }
                // A non-success HTTP status makes GetResponse throw WebException, which the catch
                // logs and rethrows; on success the whole body is read before the request is
                // aborted.
                buff = ReadFully(oRequest.GetResponse().GetResponseStream());
                oRequest.Abort();
                return buff;

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("ClassDoPost异常:" + ex.Message);
                throw ex;
            }
        }
        /// <summary>
        /// Accepts a server certificate only when the platform reports no SSL policy errors, so
        /// name mismatches and untrusted chains fail the request.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Copies the stream into memory in 1024-byte chunks until Read returns 0 or less; the
        /// stream passed in is not disposed here.
        /// </summary>
        public static byte[] ReadFully(Stream stream)
        {
            byte[] buffer = new byte[1024];
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                        return ms.ToArray();
                    ms.Write(buffer, 0, read);
                }
            }
        }
    }



}
