/*
 * Connects the point-of-sale to a scan-to-pay platform, handling sales, refunds and the status
 * queries for both. Each operation reads the same four settings from the UNIONPAY section of
 * kmjxc.ini, puts its business fields into a reqData JSON string, and wraps that string in a
 * signed envelope. The envelope is posted as JSON, and the reply is checked in two steps: first
 * the outer code, then the tranSts value inside respData. Every method returns 1 for success, -1
 * for failure or cancel, and 0 when the result is still open. Pay_Detail and Return_Detail store
 * their order number in payparm.OrderNo, and Pay_Search and Return_Search later query that same
 * number.
 */
using talmenex.Helper;
using Vallanor.Common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 天阙开放平台5
    /// </summary>
    public class Km_UnionPaytjzf : Km_UnionPayClass
    {
        /// <summary>
        /// Points to the same file as Ini. It is handed to the settings dialog so that whatever the
        /// dialog saves is what Ini reads back.
        /// </summary>
        public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        Km_IniFile Ini = new Km_IniFile(Application.StartupPath + "\\kmjxc.ini");
        public static string UnionType = "TJZF:天阙开放平台5*Km_UnionPaytjzf";//标志简称＋配置说明＋银联类路径
        //构造函数
        public Km_UnionPaytjzf()
        {
            // The three arrays line up by index: name i is the label, ini i is the key under
            // UNIONPAY that the methods read, and Desc i is the hint. All four keys are the ones
            // checked for empty before a sale or refund.
            str_name = new string[] { "请求域名", "商户编号", "平台机构编号", "RSA私钥" };
            str_ini = new string[] { "url", "mno", "orgId", "privatekey" };
            str_Desc = new string[] { "请填写银行方的域名地址,如：https://xlink.91xft.cn", "请填写银行方提供的商户编号,如:000000000000000000", "请填写银行方提供的平台机构编号,如:0000000000000", "请填写银行方提供的RSA私钥,如:YOUR_RSA_PRIVATE_KEY" };
            funType = "5";
        }

        /// <summary>
        /// 消费
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            /*获取配置参数*/
            string url = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
            // Runs one scan sale. Missing settings open the settings dialog, then a second dialog
            // collects the code to charge. That code is sent to reverseScan, and the returned
            // tranSts is mapped to 1 for SUCCESS, -1 for FAIL, or 0 for anything else.
            string mno = Ini.ReadString("UNIONPAY", "mno", "");
            string orgId = Ini.ReadString("UNIONPAY", "orgId", "");
            // A single new number serves as both the envelope reqId and the reqData ordNo. It is
            // also the number shown to the operator if the reply cannot be read.
            string ordNo = NewPayOrderNo(0);//平台订单号
            string privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            // Missing settings open the configuration dialog. An empty ReTurn from that dialog
            // lets the sale go on with the values read again once the dialog has closed.
            if (url == "" || mno == "" || orgId == "" || privatekey == "")
            {
                Km_UnionPayMsgInfo uin = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, str_memo, str_Desc);
                uin.ShowDialog();
                // A non-empty ReTurn from the dialog aborts the sale, and that text becomes the
                // message.
                if (uin.ReTurn != "")
                {
                    UnionPayParm.msg = uin.ReTurn;
                    return -1;
                }
                // The values are read again because the dialog writes to the ini file rather than
                // to these local variables.
                url = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
                mno = Ini.ReadString("UNIONPAY", "mno", "");
                orgId = Ini.ReadString("UNIONPAY", "orgId", "");
                privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            }
            // Whatever the dialog returns is sent as authCode, and an empty return ends the sale
            // before any request is made.
            Km_UnionPaywayInfo uip = new Km_UnionPaywayInfo("W");//支持微信、支付宝
            uip.ShowDialog();
            string authCode = uip.Returns;
            if (authCode == "")
            {
                UnionPayParm.msg = "取消微信支付宝消费操作!";
                return -1;
            }
            string payType = "";
            // The label from GetPayWay is kept in PayMemo and also picks payType. For example, 支付宝
            // gives ALIPAY and 微信 gives WECHAT, while any other label, including an unrecognised
            // code, gives UNIONPAY.
            UnionPayParm.PayMemo = GetPayWay(authCode);
            if (UnionPayParm.PayMemo == "支付宝")
            {
                payType = "ALIPAY";
            }
            else if (UnionPayParm.PayMemo == "微信")
            {
                payType = "WECHAT";
            }
            else
            {
                payType = "UNIONPAY";
            }
            // Trimming first means that a configured base with or without a trailing slash gives
            // the same single-slash path, for example host/ and host both become
            // host/order/reverseScan.
            url = url.TrimEnd('/') + "/order/reverseScan";
            Km_Log.WriteLog("消费 请求地址：" + url, "", null);
            // The business fields go into reqData as one JSON string, and the envelope below
            // carries that string along with orgId and reqId.
            Hashtable httable = new Hashtable();
            httable.Add("mno", mno);
            httable.Add("ordNo", ordNo);
            httable.Add("amt", UnionPayParm.SaleMoney.ToString());
            httable.Add("authCode", authCode);
            httable.Add("payType", payType);
            httable.Add("subject", "消费");
            httable.Add("trmIp", CommonHelper.GetIPAddress());
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                {"orgId",orgId},//平台机构编号
                {"reqId",ordNo},
                {"reqData",Json.ToJson(httable)}//其他参数
            };
            data.Add("timestamp", DateTime.Now.ToString("yyyyMMddHHmmss"));
            data.Add("signType", "RSA");
            data.Add("version", "1.0"); 
            // The signature is made over data before the sign key exists, so sign itself is never
            // part of the signed fields. Adding it earlier would change what gets signed.
            string sign = RSAHelperB.CreateSignRSA(data, privatekey, "1");
            Km_Log.WriteLog("消费 签名：" + sign, "", null);
            data.Add("sign", sign);
            string parm = Json.ToJson(data);
            // reqData already holds JSON text, so serializing data again writes it as a quoted
            // string with escaped quotes. Dropping the backslashes and the quote before { and
            // after } sends it as a nested object, for example "reqData":"{\"mno\":\"1\"}" becomes
            // "reqData":{"mno":"1"}.
            parm = parm.Replace("\\", "");
            parm = parm.Replace("\"{", "{");
            parm = parm.Replace("}\"", "}");
            Km_Log.WriteLog("消费 传入参数：" + parm, "", null);
            try
            {
                string rettemp = ClassDoPost(url, parm, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 返回参数：" + rettemp, "", null);
                Newtonsoft.Json.Linq.JObject jResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(rettemp);
                // The JObject indexer yields null for an absent key, so a reply that lacks code,
                // msg, respData, bizCode or bizMsg throws here and is handled by the catch branch.
                string retCode = jResult["code"].ToString();
                string retMsg = jResult["msg"].ToString();
                // Code 0000 only means the envelope was accepted. The state of the order itself is
                // read from tranSts inside respData.
                if (retCode != "0000")
                {
                    UnionPayParm.msg = "消费失败!错误码:" + retCode + "; 错误描述:" + retMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                // ToString followed by a fresh parse works whether respData arrives as a nested
                // object or as JSON text.
                string respData = jResult["respData"].ToString();
                Newtonsoft.Json.Linq.JObject respDataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(respData);
                string bizCode = respDataResult["bizCode"].ToString();
                string bizMsg = respDataResult["bizMsg"].ToString();
                // This is a plain text search on respData, so the name tranSts appearing anywhere
                // in it lets the code go on to read the field.
                if (!respData.Contains("tranSts"))
                {
                    UnionPayParm.msg = "消费失败!业务响应码:" + bizCode + "; 业务响应信息:" + bizMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                string tranSts = respDataResult["tranSts"].ToString();
                if (tranSts == "SUCCESS")
                {
                    // The platform's id for the sale is kept in CardNo. Return_Detail later sends
                    // an id of this kind as origSxfUuid.
                    string sxfUuid = respDataResult["sxfUuid"].ToString();
                    UnionPayParm.msg = " 消费成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    UnionPayParm.CardNo = sxfUuid;
                    return 1;
                }
                else if (tranSts == "FAIL")
                {
                    UnionPayParm.msg = "消费失败!订单状态:" + tranSts + "; 业务响应信息:" + bizMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                else
                {//处理中、交易超时等
                    // Returning 0 leaves the sale open. Pay_Search queries payparm.OrderNo, so
                    // storing ordNo here is what lets that query find this order.
                    payparm.PayType = NumPayType.Pay;
                    payparm.OrderNo = ordNo;//返回交易单号，用于交易超时后的订单查询
                    return 0;
                }
            }
            catch (Exception ex)
            {
                // Any exception, whether a failed post, bad JSON or a missing field, ends the
                // loading display. The outcome is then left to CheckOrderOverTime along with a
                // message that asks the operator to confirm the result by hand.
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string aault = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + ordNo;
                return CheckOrderOverTime(ordNo, "消费/SALE", aault, "");
            }
        }


        /// <summary>
        /// 消费 查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            /*获取配置参数*/
            string url = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
            // Queries a sale by payparm.OrderNo through tradeQuery and maps the state to 1, -1 or
            // 0. Unlike Pay_Detail, it opens no dialogs and does not check for empty settings.
            string mno = Ini.ReadString("UNIONPAY", "mno", "");
            // The fresh number here is used only as the envelope reqId. The order being looked up
            // is payparm.OrderNo.
            string ordNo = NewPayOrderNo(0);//平台订单号           
            string orgId = Ini.ReadString("UNIONPAY", "orgId", "");
            string privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            url = url.TrimEnd('/') + "/query/tradeQuery";
            // TryCount appears only in the log lines, where it tells repeated queries apart.
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 请求地址：" + url, "", null);
            Hashtable httable = new Hashtable();
            httable.Add("mno", mno);
            httable.Add("ordNo", payparm.OrderNo);
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                {"orgId",orgId},//平台机构编号
                {"reqId",ordNo},
                {"reqData",Json.ToJson(httable)}//其他参数
            };
            data.Add("timestamp", DateTime.Now.ToString("yyyyMMddHHmmss"));
            data.Add("signType", "RSA");
            data.Add("version", "1.0"); 
            string sign = RSAHelperB.CreateSignRSA(data, privatekey, "1");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询  签名：" + sign, "", null);
            data.Add("sign", sign);
            string parm = Json.ToJson(data);
            // Same unwrapping of the nested reqData string as in Pay_Detail.
            parm = parm.Replace("\\", "");
            parm = parm.Replace("\"{", "{");
            parm = parm.Replace("}\"", "}");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询  传入参数：" + parm, "", null);
            int _Return;
            try
            {
                string rettemp = ClassDoPost(url, parm, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询  返回参数：" + rettemp, "", null);
                Newtonsoft.Json.Linq.JObject jResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(rettemp);
                string retCode = jResult["code"].ToString();
                string retMsg = jResult["msg"].ToString();
                if (retCode != "0000")
                {
                    // _Return only mirrors each value returned, and nothing reads it afterwards.
                    UnionPayParm.msg = "消费失败!错误码:" + retCode + "; 错误描述:" + retMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return _Return = -1;
                }
                string respData = jResult["respData"].ToString();
                Newtonsoft.Json.Linq.JObject respDataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(respData);
                string bizCode = respDataResult["bizCode"].ToString();
                string bizMsg = respDataResult["bizMsg"].ToString();
                if (!respData.Contains("tranSts"))
                {
                    UnionPayParm.msg = "消费失败!业务响应码:" + bizCode + "; 业务响应信息:" + bizMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return _Return = -1;
                }
                string tranSts = respDataResult["tranSts"].ToString();
                if (tranSts == "SUCCESS")
                {
                    string sxfUuid = respDataResult["sxfUuid"].ToString();
                    UnionPayParm.msg = "消费成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    UnionPayParm.CardNo = sxfUuid;
                    return _Return = 1;
                }
                else if (tranSts == "FAIL" || tranSts == "CLOSED" || tranSts == "CANCELED")
                {
                    UnionPayParm.msg = "消费失败!订单状态:" + tranSts + "; 交易失败！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return _Return = -1;
                }
                else
                {//处理中、交易超时等
                    // payparm is left unchanged, so a later query uses the same OrderNo.
                    return _Return = 0;
                }

            }
            catch (Exception ex)
            {
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string aault = "银联交易结果获取异常，请人工确认交易结果!" + "\n" + ex.Message + "\n" + "银联交易凭证号：" + payparm.OrderNo;
                // On an exception the manual check uses the queried order number, not the fresh
                // reqId made for this call.
                return _Return = CheckOrderOverTime(payparm.OrderNo, "消费/SALE", aault, "");
            }
        }

        /// <summary>
        /// 退货
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            /*获取配置参数*/
            string url = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
            // Runs one refund. It checks settings the same way as Pay_Detail, collects the
            // original sale id through a dialog, posts it to order/refund, and maps REFUNDSUC to
            // 1, REFUNDFAIL to -1 and any other state to 0.
            string mno = Ini.ReadString("UNIONPAY", "mno", "");
            string orgId = Ini.ReadString("UNIONPAY", "orgId", "");
            // The refund gets its own new order number, separate from the sale it reverses. This
            // number is what Return_Search later queries.
            string ordNo = NewPayOrderNo(0);//平台订单号
            string privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            //判断配置参数是否完整
            if (url == "" || mno == "" || orgId == "" || privatekey == "")
            {
                Km_UnionPayMsgInfo uin = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, str_memo, str_Desc);
                uin.ShowDialog();
                if (uin.ReTurn != "")
                {
                    UnionPayParm.msg = uin.ReTurn;
                    return -1;
                }
                // The values are read again after the settings dialog for the same reason as in
                // Pay_Detail.
                url = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
                mno = Ini.ReadString("UNIONPAY", "mno", "");
                orgId = Ini.ReadString("UNIONPAY", "orgId", "");
                privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            }
            // The dialog's return is used as origSxfUuid, the sale id that a successful sale or
            // query stored in CardNo. An empty return cancels the refund.
            Km_UnionPaywayInfo uip = new Km_UnionPaywayInfo("W1");//支持微信、支付宝
            uip.ShowDialog();
            string origSxfUuid = uip.Returns;
            if (origSxfUuid == "")
            {
                UnionPayParm.msg = "取消微信支付宝退款操作!";
                return -1;
            }
            // The refund reqData carries no authCode or payType. The original sale is identified
            // only by origSxfUuid.
            url = url.TrimEnd('/') + "/order/refund";
            Km_Log.WriteLog("退款 请求地址：" + url, "", null);
            Hashtable httable = new Hashtable();
            httable.Add("mno", mno);
            httable.Add("ordNo", ordNo);
            // The refund amount comes from SaleMoney, the same field the sale used, so this
            // request asks for that amount to be refunded.
            httable.Add("amt", UnionPayParm.SaleMoney.ToString());
            httable.Add("origSxfUuid", origSxfUuid);
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                {"orgId",orgId},//平台机构编号
                {"reqId",ordNo},
                {"reqData",Json.ToJson(httable)}//其他参数
            };
            data.Add("timestamp", DateTime.Now.ToString("yyyyMMddHHmmss"));
            data.Add("signType", "RSA");
            data.Add("version", "1.0"); 
            string sign = RSAHelperB.CreateSignRSA(data, privatekey, "1");
            Km_Log.WriteLog("退款 签名：" + sign, "", null);
            data.Add("sign", sign);
            string parm = Json.ToJson(data);
            parm = parm.Replace("\\", "");
            parm = parm.Replace("\"{", "{");
            parm = parm.Replace("}\"", "}");
            Km_Log.WriteLog("退款 传入参数：" + parm, "", null);
            try
            {
                string rettemp = ClassDoPost(url, parm, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 返回参数：" + rettemp, "", null);
                Newtonsoft.Json.Linq.JObject jResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(rettemp);
                string retCode = jResult["code"].ToString();
                string retMsg = jResult["msg"].ToString();
                if (retCode != "0000")
                {
                    UnionPayParm.msg = "退款失败!错误码:" + retCode + "; 错误描述:" + retMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                string respData = jResult["respData"].ToString();
                Newtonsoft.Json.Linq.JObject respDataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(respData);
                string bizCode = respDataResult["bizCode"].ToString();
                string bizMsg = respDataResult["bizMsg"].ToString();
                if (!respData.Contains("tranSts"))
                {
                    UnionPayParm.msg = "退款失败!业务响应码:" + bizCode + "; 业务响应信息:" + bizMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                string tranSts = respDataResult["tranSts"].ToString();
                // Refunds use their own state names, so SUCCESS or FAIL from the sale flow would
                // land in the pending branch here.
                if (tranSts == "REFUNDSUC")
                {
                    string sxfUuid = respDataResult["sxfUuid"].ToString();
                    UnionPayParm.msg = "退款成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    UnionPayParm.CardNo = sxfUuid;
                    return 1;
                }
                else if (tranSts == "REFUNDFAIL")
                {
                    UnionPayParm.msg = "退款失败!订单状态:" + tranSts + "; 业务响应信息:" + bizMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                else//处理中、交易超时等
                {
                    // PayType is set to Return so the stored order number is marked as a refund
                    // rather than a sale.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = ordNo;//返回交易单号，用于交易超时后的订单查询
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string aault = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + ordNo;
                // The manual check gets the refund's own order number and a refund label.
                return CheckOrderOverTime(ordNo, "退款/RETURN", aault, "");
            }
        }

        /// <summary>
        /// 退货 查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Search(PayParameter payparm)
        {
            /*获取配置参数*/
            string url = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
            // Queries a refund by payparm.OrderNo through refundQuery. It uses the same envelope,
            // signing and two-step reply check as Pay_Search, but with the refund state names.
            string mno = Ini.ReadString("UNIONPAY", "mno", "");
            string ordNo = NewPayOrderNo(0);//平台订单号            
            string orgId = Ini.ReadString("UNIONPAY", "orgId", "");
            string privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            // Refund queries use a separate endpoint from tradeQuery, even though reqData carries
            // the same two fields.
            url = url.TrimEnd('/') + "/query/refundQuery";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 请求地址：" + url, "", null);
            Hashtable httable = new Hashtable();
            httable.Add("mno", mno);
            httable.Add("ordNo", payparm.OrderNo);
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                {"orgId",orgId},//平台机构编号
                {"reqId",ordNo},
                {"reqData",Json.ToJson(httable)}//其他参数
            };
            data.Add("timestamp", DateTime.Now.ToString("yyyyMMddHHmmss"));
            data.Add("signType", "RSA");
            data.Add("version", "1.0");
            string sign = RSAHelperB.CreateSignRSA(data, privatekey, "1");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询  签名：" + sign, "", null);
            data.Add("sign", sign);
            string parm = Json.ToJson(data);
            parm = parm.Replace("\\", "");
            parm = parm.Replace("\"{", "{");
            parm = parm.Replace("}\"", "}");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询  传入参数：" + parm, "", null);
            int _Return;
            try
            {
                string rettemp = ClassDoPost(url, parm, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询  返回参数：" + rettemp, "", null);
                Newtonsoft.Json.Linq.JObject jResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(rettemp);
                string retCode = jResult["code"].ToString();
                string retMsg = jResult["msg"].ToString();
                if (retCode != "0000")
                {
                    UnionPayParm.msg = "退款失败!错误码:" + retCode + "; 错误描述:" + retMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return _Return = -1;
                }
                string respData = jResult["respData"].ToString();
                Newtonsoft.Json.Linq.JObject respDataResult = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(respData);
                string bizCode = respDataResult["bizCode"].ToString();
                string bizMsg = respDataResult["bizMsg"].ToString();
                if (!respData.Contains("tranSts"))
                {
                    UnionPayParm.msg = "退款失败!业务响应码:" + bizCode + "; 业务响应信息:" + bizMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return _Return = -1;
                }

                string tranSts = respDataResult["tranSts"].ToString();
                // These are the same refund states as in Return_Detail. A successful query also
                // overwrites CardNo with the refund's sxfUuid.
                if (tranSts == "REFUNDSUC")
                {
                    string sxfUuid = respDataResult["sxfUuid"].ToString();
                    UnionPayParm.msg = "退款成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    UnionPayParm.CardNo = sxfUuid;
                    return _Return = 1;
                }
                else if (tranSts == "REFUNDFAIL")
                {
                    UnionPayParm.msg = "退款失败!订单状态:" + tranSts + "; 交易失败！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return _Return = -1;
                }
                else
                {//处理中、交易超时等
                    // Returns 0 for a state that is still open, without changing payparm, so a
                    // repeated query asks about the same refund.
                    return _Return = 0;
                }
            }
            catch (Exception ex)
            {
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string aault = "银联交易结果获取异常，请人工确认交易结果!" + "\n" + ex.Message + "\n" + "银联交易凭证号：" + payparm.OrderNo;
                // The manual check is given payparm.OrderNo, the refund number stored by
                // Return_Detail.
                return _Return = CheckOrderOverTime(payparm.OrderNo, "退货/RETURN", aault, "");
            }
        }
    }
}
