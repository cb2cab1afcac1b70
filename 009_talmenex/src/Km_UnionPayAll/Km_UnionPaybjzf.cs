/*
 * Adapts a scanned-code payment gateway to the Km_UnionPayClass contract, covering payment,
 * payment query, refund and refund query. Each of the four operations builds a nested dictionary
 * body and hands it to PostRequest, which serializes it, RSA-encrypts it with the platform public
 * key, signs it with the merchant private key and posts it. Replies with retCode "00" carry an
 * encrypted data field that DecryptData opens before the status is read. retCode "02" means
 * pending, and anything else is a failure. The connection settings are instance fields loaded by
 * CheckSetting, which only Pay_Detail and Return_Detail call. The two search methods reuse those
 * fields and the order numbers the detail methods wrote into PayParameter. Every operation returns
 * 1, 0 or -1 and leaves its message in UnionPayParm.msg.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Vallanor.Common;
using static talmenex.Km_UnionCommon;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 笔尖支付
    /// </summary>
    public class Km_UnionPaybjzf : Km_UnionPayClass
    {
        /// <summary>
        /// Connection settings, empty until CheckSetting fills them from the INI file; PostRequest
        /// reads them on every call, including calls made by the search methods.
        /// </summary>
        private string mchtNo = "";
        private string platNo = "";
        private string termNo = "";
        private string pubKey = "";
        private string priKey = "";
        /// <summary>
        /// This default is overwritten by the INI value on each CheckSetting call, so an empty
        /// bjzf_url entry makes the settings check fail rather than falling back to it.
        /// </summary>
        private string urlBase = "https://loanapi.nchl.net/cryPay";
        private string gps = "";
        private string address = "";
        /// <summary>
        /// The same path is passed to the settings dialog, so values entered there land in the file
        /// CheckSetting reads next time.
        /// </summary>
        private string IniFileStr = Application.StartupPath + @"\kmjxc.ini";

        /// <summary>
        /// str_name, str_ini and str_Desc are parallel arrays: entry i of each describes the same
        /// setting, so reordering one without the others mislabels the settings dialog.
        /// </summary>
        public Km_UnionPaybjzf()
        {
            //设置设置参数名称
            str_name = new[] { "接口地址", "商户号", "平台编号", "终端编号", "区域经纬度", "区域中文位置", "平台公钥", "商户私钥" };
            // These keys must match the ones CheckSetting reads under the UNIONPAY section.
            str_ini = new[] { "bjzf_url", "bjzf_mchtNo", "bjzf_platNo", "bjzf_termNo", "bjzf_gps", "bjzf_address", "bjzf_pubKey", "bjzf_priKey" };

            //设置参数说明
            str_Desc = new[] {"请填写支付方提供的接口地址,如https://loanapi.nchl.net/cryPay",
                              "请填写支付方提供的商户编号(mchtNo)",
                              "请填写支付方提供的平台编号（platNo）",
                              "请填写支付方提供的终端编号（termNo）",
                              "请填写商户所处区域经纬度（格式:纬度,经度 如:21.129362,121.566955）",
                              "请填写商户所处区域位置描述（如:广州）",
                              "请填写支付方提供的平台公钥（不要换行填写）",
                              "请填写支付方提供的商户私钥（不要换行填写）" };

            //2为配置验收、3退货，4交易查询，5配置退款和交易支付
            funType = "5";    //业务类型
            AcceptFlag = false;  //是否支持配置验收功能
        }

        /// <summary>
        /// Rereads all eight settings on every call, so edits to the INI file take effect on the
        /// next payment or refund without a restart.
        /// </summary>
        private bool CheckSetting()
        {
            Km_IniFile Km_Ini = new Km_IniFile(IniFileStr);
            urlBase = Km_Ini.ReadString("UNIONPAY", "bjzf_url");
            mchtNo = Km_Ini.ReadString("UNIONPAY", "bjzf_mchtNo");
            platNo = Km_Ini.ReadString("UNIONPAY", "bjzf_platNo");
            termNo = Km_Ini.ReadString("UNIONPAY", "bjzf_termNo");
            pubKey = Km_Ini.ReadString("UNIONPAY", "bjzf_pubKey");
            priKey = Km_Ini.ReadString("UNIONPAY", "bjzf_priKey");
            gps = Km_Ini.ReadString("UNIONPAY", "bjzf_gps");
            address = Km_Ini.ReadString("UNIONPAY", "bjzf_address");
            //如果为空，则取外网的经纬度
            if (string.IsNullOrEmpty(gps))
            {
                // The lookup result is written in reverse order, so a list [x, y] becomes "y,x".
                // It is then saved back to the INI file, so later calls skip the lookup. With
                // fewer than two elements gps stays empty and the check below fails.
                List<string> Lanlon = CommonHelper.GetLatLon(Client_ip);
                if (Lanlon != null && Lanlon.Count >= 2)
                {
                    gps = Lanlon[1] + "," + Lanlon[0];
                    Km_Ini.WriteString("UNIONPAY", "bjzf_gps", gps);
                }
            }

            // If any setting is still empty, the settings dialog is shown modally and the method
            // returns false even if the user filled everything in, so the caller must retry, which
            // rereads the INI file.
            if (string.IsNullOrEmpty(urlBase) || string.IsNullOrEmpty(mchtNo) || string.IsNullOrEmpty(platNo)
                || string.IsNullOrEmpty(termNo) || string.IsNullOrEmpty(gps) || string.IsNullOrEmpty(address)
                || string.IsNullOrEmpty(pubKey) || string.IsNullOrEmpty(priKey))
            {
                string[] str_name;
                string[] str_ini;
                str_name = this.str_name;
                str_ini = this.str_ini;
                // The dialog receives the INI path and the key list so it can write each entered
                // value under its matching key.
                Km_UnionPayMsgInfo OneMsg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", this.str_Desc);
                OneMsg.ShowDialog();
                UnionPayParm.msg = "请在设置好银联参数后再试";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 付款码支付
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>返回值 1 表示成功 -1 表示失败, 0 表示处理中</returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            // A false check leaves the reason in UnionPayParm.msg, so returning -1 here needs no
            // further message.
            if (!CheckSetting())
            {
                return -1;
            }
            //获取条码信息
            string authno = "";
            // A code already captured in km_payfun.UnionParm is used as is; only otherwise is the
            // scan dialog opened in "N" mode and its result trimmed.
            if (!string.IsNullOrEmpty(km_payfun.UnionParm.AuthCode))
            {
                authno = km_payfun.UnionParm.AuthCode;
            }
            else
            {
                Km_UnionPaywayInfo OneWay = new Km_UnionPaywayInfo("N");
                OneWay.ShowDialog();
                authno = OneWay.Returns.Trim();
            }
            if (authno == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            // Codes shorter than 18 characters are rejected before an order number is generated;
            // for example, a 17-character scan fails here.
            if (authno.Length < 18)
            {
                UnionPayParm.msg = string.Format("扫描的付款码{0}无效！", authno);
                return -1;
            }
            // The new order number is sent both as orderNo and inside the bsnItm description with
            // the "单号:" prefix.
            string strorderno = NewPayOrderNo(0);

            // transData is nested inside reqBody; PostRequest serializes the whole tree before
            // encrypting, so the gateway sees gps, address and transData side by side.
            Dictionary<string, object> transData = new Dictionary<string, object>()
           {  {"amt", UnionPayParm.SaleMoney},
                {"bsnItm", "单号:"+strorderno},  //商品描述
                {"orderNo", strorderno},
                {"qrCode",authno}    //付款码
           };
            Dictionary<string, object> reqBody = new Dictionary<string, object>()
          {  {"gps", gps},   //地理位置
                {"address",address},     //区域位置 如:广州
                {"transData", transData}
          };

            //补充订单号
            payparm.OrderNo = strorderno;
            // OrderNo is stored before the request is sent, so after a 0 result Pay_Search can
            // query the same order even though this call never learned the outcome.
            payparm.PayType = NumPayType.Pay;

            string strResult;
            //1.调用付款码交易接口
            bool ret = PostRequest("PYH02", reqBody, out strResult);
            if (ret == false)
            {
                // A transport failure whose text contains "操作超时" returns 0, sending the caller
                // into the query path. Any other transport failure is final.
                if (strResult.Contains("操作超时")) { return 0; }
                UnionPayParm.msg = strResult;
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
            // The outer reply is plain JSON; a reply without retCode makes ToString throw on the
            // null token, and nothing in this method catches it.
            JObject jsonBody = JsonConvert.DeserializeObject<JObject>(strResult);
            string retCode = jsonBody["retCode"].ToString();
            if (retCode == "00")
            {
                // Only a "00" reply carries the encrypted data field; its decrypted JSON holds
                // transData.statusCode, where "1" is paid, "3" is still paying and any other value
                // is a failure.
                strResult = DecryptData(jsonBody["data"].ToString());  //解密出来转为交易信息对象
                jsonBody = JsonConvert.DeserializeObject<JObject>(strResult);  //重新转为json对象
                string statusCode = jsonBody["transData"]["statusCode"].ToString();
                if (statusCode == "1")   //支付成功
                {
                    UnionPayParm.msg = "支付成功";
                    // CardNo records the order number echoed back in the decrypted reply.
                    UnionPayParm.CardNo = jsonBody["transData"]["orderNo"].ToString();  //记录交易单号
                    Km_Log.WriteLog("Pay_Detail 支付成功！ 交易单号:" + UnionPayParm.CardNo);
                    return 1;
                }
                else if (statusCode == "3")   //支付中，请查询最终交易结果
                {
                    return 0;  //返回0表示正在查询
                }
                else   //其它则视为交易失败
                {
                    UnionPayParm.msg = "支付失败 交易状态码:" + statusCode;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

            }
            else if (retCode == "02")  //交易处理中
            {
                //如果超时，则返回0 ，走查询流程
                return 0;
            }
            else //其他失败状态则,返回-1
            {
                // The null-conditional leaves the text after the colon empty when the reply has no
                // retErrMsg.
                UnionPayParm.msg = "支付失败:" + jsonBody["retErrMsg"]?.ToString();
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// 查询交易结果
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>返回值 1 表示成功 -1 表示失败, 0 表示处理中</returns>
        public override int Pay_Search(PayParameter payparm)
        {
            //1.构建请求参数
            Dictionary<string, object> transData = new Dictionary<string, object>()
              {{"orderNo",payparm.OrderNo}};
            // Only the order number is sent. CheckSetting is not called, so the request uses
            // whatever settings this instance last loaded.
            Dictionary<string, object> reqBody = new Dictionary<string, object>()
           { {"transData", transData}
           };
            string strResult;
            //1.调用付款码交易查询接口
            bool ret = PostRequest("QRH01", reqBody, out strResult);
            if (ret == false)
            {
                UnionPayParm.msg = strResult;
                Km_Log.WriteLog(UnionPayParm.msg);
                // Unlike Pay_Detail, every transport failure here returns 0, so the caller keeps
                // polling instead of treating the payment as failed.
                return 0;  //查询请求失败，交易结果未知，视为处理中
            }
            JObject jsonBody = JsonConvert.DeserializeObject<JObject>(strResult);
            string retCode = jsonBody["retCode"].ToString();
            if (retCode == "00")
            {
                strResult = DecryptData(jsonBody["data"].ToString());  //解密出来转为交易信息对象
                jsonBody = JsonConvert.DeserializeObject<JObject>(strResult);  //重新转为json对象
                // Status codes are read the same way as in Pay_Detail, so a query and the original
                // payment map a given status to the same 1, 0 or -1 result.
                string statusCode = jsonBody["transData"]["statusCode"].ToString();
                if (statusCode == "1")   //支付成功
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = jsonBody["transData"]["orderNo"].ToString();  //记录交易单号
                    Km_Log.WriteLog("Pay_Detail 支付成功！ 交易单号:" + UnionPayParm.CardNo);
                    return 1;
                }
                else if (statusCode == "3")   //支付中，请查询最终交易结果
                {
                    return 0;  //返回0表示正在查询
                }
                else   //其它则视为交易失败
                {
                    UnionPayParm.msg = "支付失败 交易状态码:" + statusCode;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else if (retCode == "02")  //交易处理中
            {
                //如果超时，则返回0 ，可视为正在查询
                return 0;
            }
            else //其他失败状态则,返回-1
            {
                UnionPayParm.msg = "支付失败:" + jsonBody["retErrMsg"]?.ToString();
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// 交易退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>返回值 1 表示成功 -1 表示失败, 0 表示处理中</returns>
        public override int Return_Detail(PayParameter payparm)
        {
            // Refunds reload and validate the settings just as Pay_Detail does.
            if (!CheckSetting())
            {
                return -1;
            }
            //选择原订单号
            Km_UnionPaywayInfo OneWay = new Km_UnionPaywayInfo("R");
            OneWay.ShowDialog();
            // The dialog text is used untrimmed as the original order number, and an empty string
            // means the user cancelled.
            string ReturnInfo = OneWay.Returns;
            if (ReturnInfo == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }

            // A fresh number identifies this refund and is sent as numberId alongside the original
            // orderNo.
            string refundJrnNo = NewPayOrderNo(0);

            Dictionary<string, object> transData = new Dictionary<string, object>()
                {{"amt", UnionPayParm.SaleMoney},
                 {"numberId", refundJrnNo},
                 {"orderNo", ReturnInfo}  //原订单号
            };
            Dictionary<string, object> reqBody = new Dictionary<string, object>()
         { {"transData", transData}
         };

            //补充订单号
            payparm.OrderNo = refundJrnNo;
            payparm.ext1 = ReturnInfo; //原订单号
            // The refund number goes to OrderNo and the original payment number to ext1;
            // Return_Search reads both fields back in that arrangement.
            payparm.PayType = NumPayType.Return;

            string strResult;
            //1.调用退款接口
            bool ret = PostRequest("RFH01", reqBody, out strResult);
            if (ret == false)
            {
                // As with payment, only a timeout-flavoured transport error is treated as pending.
                if (strResult.Contains("操作超时")) { return 0; }
                UnionPayParm.msg = strResult;
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
            JObject jsonBody = JsonConvert.DeserializeObject<JObject>(strResult);
            string retCode = jsonBody["retCode"].ToString();
            if (retCode == "00")
            {
                strResult = DecryptData(jsonBody["data"].ToString());  //解密出来转为交易信息对象
                Km_Log.WriteLog("解密返回数据:" + strResult);
                jsonBody = JsonConvert.DeserializeObject<JObject>(strResult);  //重新转为json对象
                // Refund replies use transData.svcRspSt rather than statusCode, and only "00"
                // counts as success. No pending state exists inside the decrypted data, so 0 comes
                // only from retCode "02" or a timeout.
                string svcRspSt = jsonBody["transData"]["svcRspSt"].ToString();
                if (svcRspSt == "00")  //退款成功
                {
                    UnionPayParm.msg = "退款成功";
                    // The refund journal number from the reply, not the locally generated
                    // numberId, is recorded as CardNo.
                    UnionPayParm.CardNo = jsonBody["transData"]["refundJrnNo"].ToString();  //记录退款交易单号
                    Km_Log.WriteLog("Return_Detail 退款成功！ 交易单号:" + UnionPayParm.CardNo);
                    return 1;
                }
                else   //其它则视为交易失败
                {
                    UnionPayParm.msg = "退款失败 退款状态码:" + svcRspSt;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else if (retCode == "02")  //交易处理中
            {
                //如果超时，则返回0 ，走查询流程
                return 0;
            }
            else //其他失败状态则,返回-1
            {
                UnionPayParm.msg = "退款失败:" + jsonBody["retErrMsg"]?.ToString();
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// 查询退款结果
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>返回值 1 表示成功 -1 表示失败, 0 表示处理中</returns>
        public override int Return_Search(PayParameter payparm)
        {
            // orderNo 为原支付订单号，numberId 为退款单号
            Dictionary<string, object> transData = new Dictionary<string, object>()
                { {"orderNo", payparm.ext1},  //原订单号
                  {"numberId",payparm.OrderNo}
                };
            // Both numbers come from fields Return_Detail filled, so this query only works on a
            // PayParameter that went through Return_Detail.
            Dictionary<string, object> reqBody = new Dictionary<string, object>()
           { {"transData", transData}
           };
            string strResult;
            //1.调用退款查询接口
            bool ret = PostRequest("QRH03", reqBody, out strResult);
            if (ret == false)
            {
                UnionPayParm.msg = strResult;
                Km_Log.WriteLog(UnionPayParm.msg);
                // A failed query request is treated as an unknown result, so the refund stays
                // pending rather than being marked failed.
                return 0;  //查询请求失败，交易结果未知，视为处理中
            }
            JObject jsonBody = JsonConvert.DeserializeObject<JObject>(strResult);
            string retCode = jsonBody["retCode"].ToString();
            if (retCode == "00")
            {
                strResult = DecryptData(jsonBody["data"].ToString());  //解密出来转为交易信息对象
                Km_Log.WriteLog("解密返回数据:" + strResult);
                jsonBody = JsonConvert.DeserializeObject<JObject>(strResult);  //重新转为json对象
                // The same svcRspSt rule as Return_Detail applies, so a query and the original
                // refund reach the same verdict for a given status.
                string svcRspSt = jsonBody["transData"]["svcRspSt"].ToString();
                if (svcRspSt == "00")  //退款成功
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = jsonBody["transData"]["refundJrnNo"].ToString();  //记录退款交易单号
                    Km_Log.WriteLog("Return_Search 退款成功！ 交易单号:" + UnionPayParm.CardNo);
                    return 1;
                }
                else   //其它则视为交易失败
                {
                    UnionPayParm.msg = "退款失败 状态码:" + svcRspSt;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else if (retCode == "02")  //交易处理中
            {
                //如果超时，则返回0 ，可视为正在查询
                return 0;
            }
            else //其他失败状态则,返回-1
            {
                UnionPayParm.msg = "退款失败:" + jsonBody["retErrMsg"]?.ToString();
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        //POST方式传输数据
        private bool PostRequest(string txnCode, Dictionary<string, object> reqBody, out string result)
        {
            // The request body is serialized to JSON first; that JSON text is what gets encrypted.
            string strData = Json.ToJson(reqBody);
            Km_Log.WriteLog("加密前数据原文:" + strData);
            // Encryption uses the platform public key, so only the gateway can read the body.
            strData = RSAHelperB.RSAEncrypt(strData, pubKey);   //加密数据
            //获取时间戳
            string reqtimestamp = CommonHelper.ConvertDateTimeInt(DateTime.Now, false);
            //加签名
            string signVal = RSAHelperB.CreateMD5withRSA_Ext(reqtimestamp + strData, priKey);   //对原文加签名
            // The envelope sends the ciphertext, identifiers, signature, timestamp and the
            // transaction code that selects the gateway operation, such as PYH02 for payment.
            Dictionary<string, string> requestparam = new Dictionary<string, string>()
            { {"data" , strData },
               {"mchtNo",mchtNo },
               {"platNo", platNo},
               {"sign", signVal },
               {"termNo", termNo},
               {"timeStamp", reqtimestamp},
               {"txnCode",txnCode }
            };
            // The call passes 20000 as the timeout argument; result carries either the reply body
            // or error text, which callers search for "操作超时".
            return CommonHelper.HttpByC("POST", urlBase, "application/json", 20000, Json.ToJson(requestparam), out result);
        }

        //解密返回数据
        private string DecryptData(string strData)
        {
            // Replies are decrypted with the merchant private key through RSAHelperA, a different
            // helper from the RSAHelperB used for encrypting and signing requests.
            strData = new RSAHelperA().ResDecryptData_MAX128(strData, priKey);   //解密数据
            Km_Log.WriteLog("解密返回数据:" + strData);
            return strData;
        }

        //设置帮助信息
        public static string UnionType = "BJZF:笔尖支付接口5*Km_UnionPaybjzf";
    }
}
