/*
 * Sends barcode-scan payments and refunds to a JSON HTTP gateway and queries their status. Each
 * request is a dictionary of merchant settings and order fields, signed with MD5 over the
 * ordinal-sorted parameters plus a merchant key. Pay_Detail and Return_Detail load settings
 * through CheckUserSetting, prompt for a code, then post. They store the generated order number in
 * the PayParameter so that Pay_Search and Return_Search can follow up. The search methods do not
 * reload settings, so they use the fields loaded by an earlier Detail call. Every public method
 * returns 1 for success, 0 for still pending or unknown, and -1 for failure, with UnionPayParm.msg
 * holding the text.
 */
using Vallanor.Common;

using talmenex.Entity;
using talmenex.Helper;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    public class Km_Unionpayhnyz : Km_UnionPayClass
    {
        public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        private Km_IniFile Ini = new Km_IniFile(Application.StartupPath + "\\kmjxc.ini");
        /// <summary>
        /// Filled by CheckUserSetting from the UNIONPAY section, and empty until it first runs.
        /// </summary>
        private string posurl = "";
        private string mchNo = "";
        private string appId = "";
        private string md5Key = "";

        public Km_Unionpayhnyz()
        {
            // These three arrays are index-aligned: each label and hint belongs to the ini key at
            // the same position. They are handed together to the settings dialog in
            // CheckUserSetting.
            str_name = new string[] { "请求域名", "商户号", "app_id", "商户私钥" };
            str_ini = new string[] { "url", "mchNo", "appId", "key" };
            str_Desc = new string[] { "请填写银联接口方提供的域名，如:https://pay.example", "请填写银联接口方提供的商户号,如:M0000000000", "请填写银联接口方提供的应用ID,如:<APP_ID>", "请填写银联接口方提供的商户私钥,如:<MCH_PRIVATE_KEY>" };
            funType = "5";
            AcceptFlag = true;
        }

        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            // The dialog supplies the customer's scanned payment code, and an empty result after
            // trimming is treated as the user cancelling.
            Km_UnionPaywayInfo f = new Km_UnionPaywayInfo("N");
            f.ShowDialog();
            string ordertionno = f.Returns.Trim();
            if (ordertionno == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            string url = posurl.TrimEnd('/') + "/api/pay/unifiedOrder";
            string orderno = NewPayOrderNo(0);
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("mchNo", mchNo);
            dic.Add("appId", appId);
            dic.Add("mchOrderNo", orderno);
            dic.Add("wayCode", "AUTO_BAR");
            // The amount is sent in integer cents, and Convert.ToInt32 rounds instead of
            // truncating. For example, 12.34 becomes 1234, and a binary 0.29*100 of 28.999… still
            // becomes 29.
            dic.Add("amount", Convert.ToInt32(UnionPayParm.SaleMoney * 100));
            dic.Add("currency", "cny");
            dic.Add("subject", "单号:" + orderno);
            dic.Add("body", "单号:" + orderno);
            // channelExtra is itself a JSON string nested inside the body, so it is signed as that
            // serialized text.
            dic.Add("channelExtra", Json.ToJson(new { authCode = ordertionno }));
            dic.Add("reqTime", CommonHelper.ConvertDateTimeInt(DateTime.Now, false));
            dic.Add("version", "1.0");
            dic.Add("signType", "MD5");
            // The signature must be added last, because CreateSign reads whatever keys the
            // dictionary holds at that moment and sign must not cover itself.
            dic.Add("sign", CreateSign(dic));
            // These are set before the HTTP call, so Pay_Search has the order number and the
            // scanned code even when the post times out.
            payparm.OrderNo = orderno;
            payparm.PayType = NumPayType.Pay;
            payparm.ext1 = ordertionno;
            // A timeout returns 0 so the caller can poll Pay_Search with payparm.OrderNo, while
            // any other transport failure is final.
            if (!CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(dic), out var result))
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }
                UnionPayParm.msg = "支付请求异常:" + result;
                return -1;
            }
            JObject rsp_JObject = JsonConvert.DeserializeObject<JObject>(result);
            // code "0" only means the gateway accepted the request, and the payment outcome is in
            // data.orderState, which is parsed again from its string form.
            if (rsp_JObject["code"]?.ToString() == "0")
            {
                rsp_JObject = JsonConvert.DeserializeObject<JObject>(rsp_JObject["data"].ToString());
                // orderState "2" counts as paid, "1" as still in progress (returned as 0), and any
                // other value as failure.
                if (rsp_JObject["orderState"].ToString() == "2")
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = rsp_JObject["mchOrderNo"].ToString();
                    UnionPayParm.PayMemo = GetPayMemo(ordertionno);
                    Km_Log.WriteLog("Pay_Detail 支付成功！");
                    return 1;
                }
                if (rsp_JObject["orderState"].ToString() == "1")
                {
                    return 0;
                }
                UnionPayParm.msg = "支付失败 状态" + rsp_JObject["orderState"].ToString();
                Km_Log.WriteLog("Pay_Detail 支付失败！" + UnionPayParm.msg);
                return -1;
            }
            UnionPayParm.msg = "支付失败" + rsp_JObject["msg"]?.ToString();
            Km_Log.WriteLog("Pay_Detail 支付失败！" + UnionPayParm.msg);
            return -1;
        }

        /// <summary>
        /// Looks up a payment by the mchOrderNo that Pay_Detail stored in payparm.OrderNo. Unlike
        /// Pay_Detail, it returns 0 on any transport failure so polling can continue.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            string url = posurl.TrimEnd('/') + "/api/pay/query";
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("mchNo", mchNo);
            dic.Add("appId", appId);
            dic.Add("mchOrderNo", payparm.OrderNo);
            dic.Add("reqTime", CommonHelper.ConvertDateTimeInt(DateTime.Now, false));
            dic.Add("version", "1.0");
            dic.Add("signType", "MD5");
            dic.Add("sign", CreateSign(dic));
            if (!CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(dic), out var result))
            {
                return 0;
            }
            JObject rsp_JObject = JsonConvert.DeserializeObject<JObject>(result);
            if (rsp_JObject["code"]?.ToString() == "0")
            {
                rsp_JObject = JsonConvert.DeserializeObject<JObject>(rsp_JObject["data"].ToString());
                // The query response reports status in "state", not "orderState", with the same
                // meanings: 2 means paid and 1 means pending.
                if (rsp_JObject["state"].ToString() == "2")
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = rsp_JObject["mchOrderNo"].ToString();
                    // ext1 holds the scanned code that Pay_Detail saved, so the memo can still
                    // name the wallet.
                    UnionPayParm.PayMemo = GetPayMemo(payparm.ext1);
                    Km_Log.WriteLog("Pay_Search 支付成功！");
                    return 1;
                }
                if (rsp_JObject["state"].ToString() == "1")
                {
                    return 0;
                }
                UnionPayParm.msg = "支付失败 状态" + rsp_JObject["state"].ToString();
                Km_Log.WriteLog("Pay_Search 支付失败！" + UnionPayParm.msg);
                return -1;
            }
            UnionPayParm.msg = "支付失败" + rsp_JObject["msg"]?.ToString();
            Km_Log.WriteLog("Pay_Search 支付失败！" + UnionPayParm.msg);
            return -1;
        }

        /// <summary>
        /// Refunds an earlier payment. The dialog input is the original payment's mchOrderNo, and a
        /// fresh number becomes mchRefundNo, which is stored in payparm.OrderNo for Return_Search.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            Km_UnionPaywayInfo f = new Km_UnionPaywayInfo("N");
            f.ShowDialog();
            string ordertionno = f.Returns.Trim();
            if (ordertionno == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }
            string url = posurl.TrimEnd('/') + "/api/refund/refundOrder";
            string orderno = NewPayOrderNo(0);
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("mchNo", mchNo);
            dic.Add("appId", appId);
            dic.Add("mchOrderNo", ordertionno);
            dic.Add("mchRefundNo", orderno);
            // The refund amount comes from the current SaleMoney in cents, rounded the same way as
            // in Pay_Detail.
            dic.Add("refundAmount", Convert.ToInt32(UnionPayParm.SaleMoney * 100));
            dic.Add("currency", "cny");
            dic.Add("reqTime", CommonHelper.ConvertDateTimeInt(DateTime.Now, false));
            dic.Add("refundReason", "前台收银退款");
            dic.Add("version", "1.0");
            dic.Add("signType", "MD5");
            dic.Add("sign", CreateSign(dic));
            payparm.OrderNo = orderno;
            payparm.PayType = NumPayType.Return;
            if (!CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(dic), out var result))
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }
                UnionPayParm.msg = "退款请求异常:" + result;
                return -1;
            }
            JObject rsp_JObject = JsonConvert.DeserializeObject<JObject>(result);
            if (rsp_JObject["code"]?.ToString() == "0")
            {
                rsp_JObject = JsonConvert.DeserializeObject<JObject>(rsp_JObject["data"].ToString());
                if (rsp_JObject["state"].ToString() == "2")
                {
                    UnionPayParm.msg = "退款成功";
                    // CardNo receives the refund number on success, while for payments it holds
                    // the order number.
                    UnionPayParm.CardNo = rsp_JObject["mchRefundNo"].ToString();
                    Km_Log.WriteLog("Return_Detail 退款成功！");
                    return 1;
                }
                if (rsp_JObject["state"].ToString() == "1")
                {
                    return 0;
                }
                UnionPayParm.msg = "退款失败 状态" + rsp_JObject["state"].ToString();
                Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg);
                return -1;
            }
            UnionPayParm.msg = "退款失败" + rsp_JObject["msg"]?.ToString();
            Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg);
            return -1;
        }

        /// <summary>
        /// Queries a refund by the mchRefundNo that Return_Detail put in payparm.OrderNo. State 2
        /// means refunded, 1 means pending, and transport failure gives 0.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            string url = posurl.TrimEnd('/') + "/api/refund/query";
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("mchNo", mchNo);
            dic.Add("appId", appId);
            dic.Add("mchRefundNo", payparm.OrderNo);
            dic.Add("reqTime", CommonHelper.ConvertDateTimeInt(DateTime.Now, false));
            dic.Add("version", "1.0");
            dic.Add("signType", "MD5");
            dic.Add("sign", CreateSign(dic));
            if (!CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(dic), out var result))
            {
                return 0;
            }
            JObject rsp_JObject = JsonConvert.DeserializeObject<JObject>(result);
            if (rsp_JObject["code"]?.ToString() == "0")
            {
                rsp_JObject = JsonConvert.DeserializeObject<JObject>(rsp_JObject["data"].ToString());
                if (rsp_JObject["state"].ToString() == "2")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = rsp_JObject["mchRefundNo"].ToString();
                    Km_Log.WriteLog("Return_Search 退款成功！");
                    return 1;
                }
                if (rsp_JObject["state"].ToString() == "1")
                {
                    return 0;
                }
                UnionPayParm.msg = "退款失败 状态" + rsp_JObject["state"].ToString();
                Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg);
                return -1;
            }
            UnionPayParm.msg = "退款失败" + rsp_JObject["msg"]?.ToString();
            Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg);
            return -1;
        }

        /// <summary>
        /// Turns the wallet type detected from a payment code into a display label, and returns an
        /// empty string when the type matches none of the four cases.
        /// </summary>
        private string GetPayMemo(string v)
        {
            string PayMemo = "";
            switch (CommonHelper.GetPayTypeByAuthCode(v))
            {
                case PayType.WeChat:
                    PayMemo = "微信";
                    break;
                case PayType.AliPay:
                    PayMemo = "支付宝";
                    break;
                case PayType.Digital:
                    PayMemo = "数币";
                    break;
                case PayType.UnionPay:
                    PayMemo = "云闪付";
                    break;
            }
            return PayMemo;
        }

        /// <summary>
        /// Builds the string to sign: keys sorted by ordinal comparison, non-empty values joined as
        /// k=v&amp;, then key=md5Key appended before hashing. For example, {mchNo:"M1", amount:100}
        /// gives "amount=100&amp;mchNo=M1&amp;key=" followed by the key.
        /// </summary>
        private object CreateSign(IDictionary parameter)
        {
            string src = "";
            ArrayList akeys = new ArrayList(parameter.Keys);
            // Ordinal order compares character codes, so uppercase letters sort before lowercase
            // and "amount" comes before "appId".
            akeys.Sort(StringComparer.Ordinal);
            foreach (string k in akeys)
            {
                string value = parameter[k].ToString();
                // Parameters whose text is empty are left out of the signed string entirely.
                if (!string.IsNullOrEmpty(value))
                {
                    src += k + "=" + value + "&";
                }
            }
            src = src + "key=" + md5Key;
            return Md5Helper.GetMD5(src);
        }

        /// <summary>
        /// Re-reads the ini file on every call, so edited settings apply without a restart. The URL
        /// is loaded but is not among the values that are checked.
        /// </summary>
        private bool CheckUserSetting()
        {
            Km_IniFile Ini = new Km_IniFile(IniFileStr);
            appId = (Ini.ReadString("UNIONPAY", "appId", ""));
            mchNo = (Ini.ReadString("UNIONPAY", "mchNo", ""));
            md5Key = (Ini.ReadString("UNIONPAY", "key", ""));
            posurl = (Ini.ReadString("UNIONPAY", "url", ""));
            // If any required value is missing, the settings dialog opens. The method returns
            // false even if the user completes it, so the operation must be started again.
            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(mchNo) || string.IsNullOrEmpty(md5Key))
            {
                Km_UnionPayMsgInfo payMsg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                payMsg.ShowDialog();
                return false;
            }
            return true;
        }

        /// <summary>
        /// The part after the '*' is this class's own name.
        /// </summary>
        public static string UnionType = "HNYZ:河南邮政聚合支付5*Km_Unionpayhnyz";
    }
}
