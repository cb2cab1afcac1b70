/*
 * Runs scan payments, refunds and status queries against a remote order API. The results use 1 for
 * success, -1 for failure or cancel, and 0 when the outcome is not yet known. Each pay, refund and
 * query request goes through PostRequest. There the parameters become JSON, are signed with the
 * merchant private key, are wrapped with the signature, are encrypted with the server public key
 * and are sent as a URL query value. A successful reply carries an encrypted data field that
 * DecryptData opens with the private key. CheckSetting loads the URL, merchant code and keys into
 * the shared fields; the search methods rely on values left there by an earlier Pay_Detail or
 * Return_Detail call.
 */
using System.Collections.Generic;
using Vallanor.Common;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talmenex.Helper;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayyft : Km_UnionPayClass
    {
        /// <summary>
        /// merchantCode, priKey, pubKey and baseUrl start empty and are filled by CheckSetting.
        /// pubKey is fetched from the server once and then cached in the ini under yft_pubKey.
        /// </summary>
        private string merchantCode = "";
        private string priKey = "";
        private string pubKey = "";
        private string baseUrl = "";
        /// <summary>
        /// Fixed value sent as idNo in every request payload built in this class.
        /// </summary>
        private string idNo = "888888";

        public Km_UnionPayyft()
        {
            // The three arrays are parallel: index i gives the label, ini key and help text for
            // one setting, and CheckSetting reads its values by str_ini index.
            str_name = new string[3] { "接口地址", "商户编码", "商户私钥" };
            str_ini = new string[3] { "yft_url", "yft_merchantCode", "yft_priKey" };
            str_Desc = new string[3] { "请填写支付方提供的接口地址（如:https://pay-test.etslink.cn/api-order-receipt/order/api）", "请填写支付方提供的商户编码（merchantCode）", "请填写支付方提供的商户密钥（需要提供PKCS8格式的RSA密钥，填写请勿换行）" };
            this.funType = "5";
            this.AcceptFlag = false;
        }
        #region 接口方法
        /// <summary>
        /// Returns true only when the URL, merchant code and private key are all set and a server
        /// public key is available, either cached or freshly fetched.
        /// </summary>
        private bool CheckSetting()
        {
            string path = Application.StartupPath + "\\kmjxc.ini";
            Km_IniFile inif = new Km_IniFile(path);

            baseUrl = inif.ReadString("UNIONPAY", str_ini[0], "");
            merchantCode = inif.ReadString("UNIONPAY", str_ini[1], "");
            priKey = inif.ReadString("UNIONPAY", str_ini[2], "");
            // If any required value is missing, the config dialog is shown, but false is still
            // returned, so the user must retry the operation after saving.
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(merchantCode) || string.IsNullOrEmpty(priKey))
            {
                string[] Names = this.str_name;
                string[] values = this.str_ini;
                Km_UnionPayMsgInfo frmCfg = new Km_UnionPayMsgInfo(UnionPayParm, path, Names, values, "", str_Desc);
                frmCfg.ShowDialog();
                this.UnionPayParm.msg = "请在设置好银联参数后再试";
                //清空Key 以便下次检查
                inif.WriteString("UNIONPAY", "yft_pubKey", "");                
                // Clearing yft_pubKey forces the next passing check to fetch a new public key,
                // which matters when the URL has just been changed in the dialog.
                return false;
            }
            // The public key is read only after the three settings pass. An empty cache triggers
            // one GetPubKey round trip, and the result is saved so later calls skip it.
            pubKey = inif.ReadString("UNIONPAY", "yft_pubKey", "");
            if (pubKey == "")
            {
                pubKey = GetPubKey();
                if (pubKey == "")
                {
                    UnionPayParm.msg = "获取系统公钥失败，请检查";
                    return false;
                }
                inif.WriteString("UNIONPAY", "yft_pubKey", pubKey);
            }
            return true;
        }

        //正扫
        public override int Pay_Detail(PayParameter payparm)
        {
            // The authorization code comes from UnionPayParm.AuthCode when present. Otherwise a
            // dialog asks for it, and a blank entry cancels with -1.
            if (!CheckSetting()) return -1;
            //先获取授权码
            string authCode = "";
            if (!string.IsNullOrEmpty(this.UnionPayParm.AuthCode))
                authCode = this.UnionPayParm.AuthCode;
            else
            {
                Km_UnionPaywayInfo PayType = new Km_UnionPaywayInfo("N");
                PayType.ShowDialog();
                authCode = PayType.Returns.Trim();
            }
            if (string.IsNullOrEmpty(authCode))
            {
                UnionPayParm.msg = "取消支付操作！";
                return -1;
            }
            string pay_order_no = NewPayOrderNo(0);
            Dictionary<string, object> dicPara = new Dictionary<string, object>();
            dicPara.Add("idNo", idNo);
            dicPara.Add("merchantCode", merchantCode);
            dicPara.Add("outTradeNo", pay_order_no);
            dicPara.Add("price", UnionPayParm.SaleMoney.ToString());
            dicPara.Add("authCode", authCode);
            dicPara.Add("payEntrance", 2);
            dicPara.Add("clientIp", Client_ip);
            dicPara.Add("remarks", pay_order_no);

            // OrderNo and PayType are stored in payparm before the request, so a 0 result can be
            // followed up by Pay_Search with the same outTradeNo.
            payparm.OrderNo = pay_order_no;
            payparm.PayType = NumPayType.Pay;
            string resp_data;
            // A transport failure returns 0 (unknown) rather than -1, leaving the outcome to a
            // later query.
            if (!PostRequest("/scanPay", dicPara, out resp_data))
                return 0;
            JObject jsonDict = JsonConvert.DeserializeObject<JObject>(resp_data);//JSON字符串转字典
            // Only code "0000" with a data field is decrypted. There tradeState "2" maps to 1, "3"
            // to -1 and any other state to 0. Any other code copies the server's msg into
            // UnionPayParm.msg and returns -1.
            if (jsonDict["code"].ToString() == "0000" && jsonDict["data"] != null)
            {
                jsonDict = JsonConvert.DeserializeObject<JObject>(DecryptData(jsonDict["data"].ToString()));
                string tradeState = jsonDict["tradeState"].ToString();
                if (tradeState == "2")
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = jsonDict["orderNo"].ToString();
                    Km_Log.WriteLog("Pay_Detail 支付成功！ 交易单号:" + UnionPayParm.CardNo);
                    return 1;

                }
                else if (tradeState == "3")
                {
                    UnionPayParm.msg = "支付失败!";
                    Km_Log.WriteLog("Pay_Detail 返回状态:" + UnionPayParm.msg);
                    return -1;
                }
                else 
                    return 0;
            }
            else
            {
                UnionPayParm.msg = jsonDict["msg"].ToString();
                Km_Log.WriteLog("Pay_Detail 返回状态:" + UnionPayParm.msg);
                return -1;
            }
        }
        /// <summary>
        /// Queries by the outTradeNo saved in payparm, with the same state mapping as Pay_Detail.
        /// It does not call CheckSetting, so merchantCode and the keys must already be loaded.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, object> dicPara = new Dictionary<string, object>();
            dicPara.Add("idNo", idNo);
            dicPara.Add("merchantCode", merchantCode);
            dicPara.Add("outTradeNo", payparm.OrderNo);
            string resp_data;
            if (!PostRequest("/query", dicPara, out resp_data))
                return 0;
            JObject jsonDict = JsonConvert.DeserializeObject<JObject>(resp_data);//JSON字符串转字典
            if (jsonDict["code"].ToString() == "0000" && jsonDict["data"] != null)
            {
                jsonDict = JsonConvert.DeserializeObject<JObject>(DecryptData(jsonDict["data"].ToString()));
                string tradeState = jsonDict["tradeState"].ToString();
                if (tradeState == "2")
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = jsonDict["orderNo"].ToString();
                    Km_Log.WriteLog("Pay_Search 支付成功！ 交易单号:" + UnionPayParm.CardNo);
                    return 1;
                }
                else if (tradeState == "3")
                {
                    UnionPayParm.msg = "支付失败!";
                    Km_Log.WriteLog("Pay_Search 返回状态:" + UnionPayParm.msg);
                    return -1;
                }
                else
                    return 0;
            }
            else
            {
                UnionPayParm.msg = jsonDict["msg"].ToString();
                Km_Log.WriteLog("Pay_Search 返回状态:" + UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// In R mode the dialog supplies the order number of the payment to refund, which is sent
        /// as orderNo.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckSetting()) return -1;
            //先获取授权码
            string authCode = "";
            if (!string.IsNullOrEmpty(this.UnionPayParm.AuthCode))
                authCode = this.UnionPayParm.AuthCode;
            else
            {
                Km_UnionPaywayInfo PayType = new Km_UnionPaywayInfo("R");
                PayType.ShowDialog();
                authCode = PayType.Returns;
            }
            if (authCode == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }

            Dictionary<string, object> dicPara = new Dictionary<string, object>();
            dicPara.Add("idNo", idNo);
            dicPara.Add("merchantCode", merchantCode);
            dicPara.Add("orderNo", authCode);
            dicPara.Add("price", UnionPayParm.SaleMoney);
            dicPara.Add("payEntrance", 2);

            string resp_data;
            // Unlike the payment path, a transport failure on refund is reported as -1, with the
            // raw response text in msg.
            if (!PostRequest("/refund", dicPara, out resp_data))
            {
                UnionPayParm.msg = "退款异常:" + resp_data;
                Km_Log.WriteLog("Return_Detail 返回状态:" + UnionPayParm.msg);
                return -1;
            }

            JObject jsonDict = JsonConvert.DeserializeObject<JObject>(resp_data);//JSON字符串转字典
            if (jsonDict["code"].ToString() == "0000" && jsonDict["data"] != null)
            {
                jsonDict = JsonConvert.DeserializeObject<JObject>(DecryptData(jsonDict["data"].ToString()));
                string tradeState = jsonDict["tradeState"].ToString();
                if (tradeState == "2")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = jsonDict["orderNo"].ToString();
                    Km_Log.WriteLog("Return_Detail 支付成功！ 交易单号:" + UnionPayParm.CardNo);
                    return 1;
                }
                else if (tradeState == "3")
                {
                    UnionPayParm.msg = "支付失败!";
                    Km_Log.WriteLog("Return_Detail 返回状态:" + UnionPayParm.msg);
                    return -1;
                }
                else {
                    // A pending refund saves the server's orderNo and NumPayType.Return in payparm
                    // so that Return_Search can query it by orderNo.
                    payparm.OrderNo = jsonDict["orderNo"].ToString();
                    payparm.PayType = NumPayType.Return;
                    return 0;
                }
            }
            else
            {
                UnionPayParm.msg = jsonDict["msg"].ToString();
                Km_Log.WriteLog("Pay_Search 返回状态:" + UnionPayParm.msg);
                return -1;
            }
        }
        /// <summary>
        /// Queries /query by orderNo instead of outTradeNo. State "2" gives 1 and "3" gives -1, as
        /// in the other methods, and it relies on keys loaded by an earlier CheckSetting.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            Dictionary<string, object> dicPara = new Dictionary<string, object>();
            dicPara.Add("idNo", idNo);
            dicPara.Add("merchantCode", merchantCode);
            dicPara.Add("orderNo",payparm.OrderNo);
            string resp_data;
            if (!PostRequest("/query", dicPara, out resp_data))
                return 0;
            JObject jsonDict = JsonConvert.DeserializeObject<JObject>(resp_data);//JSON字符串转字典
            if (jsonDict["code"].ToString() == "0000" && jsonDict["data"] != null)
            {
                jsonDict = JsonConvert.DeserializeObject<JObject>(DecryptData(jsonDict["data"].ToString()));
                string tradeState = jsonDict["tradeState"].ToString();
                if (tradeState == "2")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = jsonDict["orderNo"].ToString();
                    Km_Log.WriteLog("Return_Search 退款成功！ 交易单号:" + UnionPayParm.CardNo);
                    return 1;
                }
                else if (tradeState == "3")
                {
                    UnionPayParm.msg = "退款失败!";
                    Km_Log.WriteLog("Return_Search 退款状态:" + UnionPayParm.msg);
                    return -1;
                }
                else
                    return 0;
            }
            else
            {
                UnionPayParm.msg = jsonDict["msg"].ToString();
                Km_Log.WriteLog("Return_Search 返回状态:" + UnionPayParm.msg);
                return -1;
            }
        }



        /// <summary>
        /// Signs the plain JSON first and then encrypts the {data, sign} wrapper. The encrypted
        /// text goes in the param query value, the POST body is empty and the timeout is 30000 ms.
        /// Returns HttpByC's success flag, with the response text in result.
        /// </summary>
        private bool PostRequest(string funcName, Dictionary<string,object> dicData,out string result)
        {
            string dataStr = Json.ToJson(dicData);
            Km_Log.WriteLog("原始JSON:" + dataStr);
            string sign = CreateSign(dataStr);

            Dictionary<string, object> postData = new Dictionary<string, object>();

            postData.Add("data", dataStr);
            postData.Add("sign", sign);

            string encData = EncryData(Json.ToJson(postData));
            
            string url = baseUrl + funcName + "?param=" + encData;
            return CommonHelper.HttpByC("POST", url, "", 30000, "", out result);
        }

        //加签（返回bse64字符串）
        private string CreateSign(string jsStr)
        {
            // The signature covers the exact JSON string that is later placed in data, so the same
            // dataStr must be used for both.
            return RSAHelperB.CreateSignRSA(jsStr, priKey);

        }
        //加密（返回bse64字符串）
        private string EncryData(string DataStr)
        {
            // Uses pubKey, so CheckSetting must have loaded or fetched it first.
            return new RSAHelperA().ResEncryptData(DataStr, pubKey);
        }

        //解密（返回json字符串）
        private string DecryptData(string EncryStr)
        {
            // Decrypts with the same merchant private key used for signing. The plain text is
            // logged in full and returned for JSON parsing.
            string data = new RSAHelperA().ResDecryptData_MAX128(EncryStr, priKey);
            Km_Log.WriteLog("解密后报文:" + data);
            return data;
        }
        /// <summary>
        /// 获取公钥
        /// </summary>
        /// <returns></returns>
        private string GetPubKey()
        {
            // Posts with no body to get_public_key under baseUrl, with a 20000 ms timeout. Returns
            // the data field as text, or "" on transport failure or when data is absent;
            // CheckSetting treats "" as failure.
            string url = baseUrl + "/get_public_key";
            string resp_data;
            if (!CommonHelper.HttpByC("POST", url, "", 20000, "", out resp_data))
            {
                Km_Log.WriteLog("获取公钥失败：" + resp_data);
                return "";
            }
            JObject jsonDict = JsonConvert.DeserializeObject<JObject>(resp_data);
            if (jsonDict["data"] != null)
                return jsonDict["data"].ToString();
            return "";
        }
        #endregion
        /// <summary>
        /// The part after '*' is this class's name.
        /// </summary>
        public static string UnionType = "YFT:银付通支付接口5*Km_UnionPayyft";
    }
}
