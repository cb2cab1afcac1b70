/*
 * Connects the checkout to a scan-code payment service that speaks JSON over HTTP, covering
 * payment, payment query, refund and refund query. Each operation reads the four UNIONPAY settings
 * from the ini file and builds a parameter dictionary. It adds an MD5 signature over the other
 * fields, posts the request and maps the reply's retCode to 1 for done, 0 for still pending and -1
 * for failed. When Pay_Detail or Return_Detail ends pending, it stores the order number and a
 * second identifier in payparm, and Pay_Search or Return_Search send these back to poll the
 * outcome. Exceptions while posting or reading a reply go to CheckOrderOverTime for manual
 * confirmation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Vallanor.Common;
using talmenex.Km_UnionPayAll;
using talmenex.Helper;
using Newtonsoft.Json.Linq;

namespace talmenex.ElmeNo
{
    public class Km_UnionPaybsts : Km_UnionPayClass
    {
        /// <summary>
        /// IniFileStr is handed to the settings dialog so it can write the same file that Ini reads
        /// from, and both must point at cydaren.ini in the UNIONPAY section.
        /// </summary>
        public string IniFileStr = Application.StartupPath + "\\cydaren.ini";
        /// <summary>
        /// Each method reads its settings through this object when it is called rather than caching
        /// them, so changes written to the file take effect on the next call.
        /// </summary>
        Km_IniFile Ini = new Km_IniFile(Application.StartupPath + "\\cydaren.ini");

        /// <summary>
        /// The digit before '*' matches funType set in the constructor, and the text after '*' is
        /// this class's name.
        /// </summary>
        public static string UnionType = "BSTS:贝森特支付5*Km_UnionPaybsts";
        public Km_UnionPaybsts()
        {
            // Labels and ini keys are index-aligned: label i is shown for key i in the settings
            // dialog, so both arrays must keep the same order and length.
            str_name = new string[4] { "请求地址", "商户编号", "终端编号", "MD5密钥" };
            str_ini = new string[4] { "url", "merchantNo", "terminalNo", "md5key" };


            funType = "5";
        }

        public override int Pay_Detail(PayParameter payparm)
        {

            string url = Ini.ReadString("UNIONPAY", "url", "");
            string merchantNo = Ini.ReadString("UNIONPAY", "merchantNo", "");
            string terminalNo = Ini.ReadString("UNIONPAY", "terminalNo", "");
            string md5key = Ini.ReadString("UNIONPAY", "md5key","");

            // The order number is generated before the settings check and the pay-code prompt; it
            // is the number sent, logged and used for manual confirmation.
            string orderId =NewPayOrderNo(0);
            // Timestamp to the second, sent as random; two calls within the same second send the
            // same value.
            string random = DateTime.Now.ToString("yyyyMMddHHmmss");
            if (url == "" || merchantNo == "" || terminalNo == "" || md5key == "")
            {
                Km_UnionPayMsgInfo msgInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "");
                msgInfo.ShowDialog();
                // A non-empty ReTurn ends the payment with that text as the message; otherwise the
                // four values are read again to pick up whatever the dialog wrote to the file.
                if (msgInfo.ReTurn != "")
                {
                    UnionPayParm.msg = msgInfo.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                merchantNo = Ini.ReadString("UNIONPAY", "merchantNo", "");
                terminalNo = Ini.ReadString("UNIONPAY", "terminalNo", "");
                md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            }

            // The dialog's result is the scanned customer pay code; an empty result is treated as
            // cancellation.
            Km_UnionPaywayInfo frm = new Km_UnionPaywayInfo("W");
            frm.ShowDialog();
            string paycode = frm.Returns;
            if (paycode == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(paycode);
            Dictionary<string, object> parameter = new Dictionary<string, object>();
            parameter.Add("merchantNo", merchantNo);
            parameter.Add("terminalNo", terminalNo);
            parameter.Add("random", random);
            parameter.Add("orderId", orderId);
            // The sale amount is multiplied by 100 before it becomes text, so the service receives
            // it scaled to hundredths of the SaleMoney unit.
            parameter.Add("totalAmount", (UnionPayParm.SaleMoney * 100).ToString());
            parameter.Add("payCode", paycode);
            parameter.Add("subject", "扫码支付");

            // The signature covers the seven fields above and is computed before sign itself is
            // added, so sign never feeds its own input; any field added after this line would go
            // unsigned.
            string sign = Md5Helper.CreateSignMd5(parameter, md5key, "key");

            parameter.Add("sign", sign);

            // Trimming trailing slashes means a configured base with or without a final '/' both
            // end in exactly one '/api/v1/pay'.
            url = url.TrimEnd('/') + "/api/v1/pay";
            Km_Log.WriteLog("UnionPay", "消费 请求地址：" + url);

            //对象序列化为 JSON文本
            string paystr = Json.ToJson(parameter);
            Km_Log.WriteLog("UnionPay", "消费 请求参数：" + paystr);

            try
            {
                // Any exception from the post, the JSON parse or a missing field below lands in
                // the catch.
                string reply = ClassDoPost(url, paystr, "application/json", "application/json", 20);

                Km_Log.WriteLog("消费 银行返回:" + reply);

                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(reply);

                // If retCode or retMsg is absent, the JObject indexer yields null and ToString
                // throws, which routes the sale to manual confirmation.
                string retCode = jo["retCode"].ToString();
                string retMsg = jo["retMsg"].ToString();
                Km_Log.WriteLog("消费 应答码:" + retCode + ";应答描述:" + retMsg);
                if (retCode == "PAID")
                {
                    // On PAID the channel's order id from the reply is stored in CardNo.
                    string cardNo = jo["channelOrderId"].ToString();
                    UnionPayParm.CardNo = cardNo;
                    Km_Log.WriteLog("消费成功！支付渠道订单号:" + cardNo);
                    UnionPayParm.msg = "消费成功！";
                    return 1;
                }
                else if (retCode == "PAYING")
                {
                    // On PAYING the order number, pay type and the reply's payWay are stored in
                    // payparm; Pay_Search sends OrderNo and ext1 back, so both must be set before
                    // returning 0.
                    string payway = jo["payWay"].ToString();
                    payparm.OrderNo = orderId;
                    payparm.PayType = NumPayType.Pay;
                    payparm.ext1 = payway;

                    return 0;
                }
                else
                {
                    // Any other code, including an unexpected one, is a failure, and the message
                    // shows retCode and retMsg.
                    UnionPayParm.msg = "消费失败！" + retCode + ";错误描述：" + retMsg;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                // The outcome is unknown here, so CheckOrderOverTime decides the return value
                // using the order number generated at the top.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + orderId;
                return CheckOrderOverTime(orderId, "消费/SALE", msg);
            }


        }


        /// <summary>
        /// Polls a pending payment. It reads the settings without prompting and relies on OrderNo
        /// and ext1 left in payparm by Pay_Detail's PAYING branch. Returning 0 on PAYING lets the
        /// caller ask again, and TryCount labels each log line.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string merchantNo = Ini.ReadString("UNIONPAY", "merchantNo", "");
            string terminalNo = Ini.ReadString("UNIONPAY", "terminalNo", "");
            string md5key = Ini.ReadString("UNIONPAY", "md5key", "");


            DateTime timenow = DateTime.Now;
            // Each query gets a new random, so every poll is signed over its own timestamp.
            string random = timenow.ToString("yyyyMMddHHmmss");
            Dictionary<string, object> parameter = new Dictionary<string, object>();
            parameter.Add("merchantNo", merchantNo);
            parameter.Add("terminalNo", terminalNo);
            parameter.Add("random", random);
            parameter.Add("orderId", payparm.OrderNo);
            parameter.Add("payWay", payparm.ext1);
            string sign = Md5Helper.CreateSignMd5(parameter, md5key, "key");

            parameter.Add("sign", sign);

            url = url.TrimEnd('/') + "/api/v1/payQuery";
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount.ToString() + "次查询 请求地址：" + url);

            //对象序列化为 JSON文本
            string paystr = Json.ToJson(parameter);
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount.ToString() + "次查询 请求参数：" + paystr);
            try
            {
                string reply = ClassDoPost(url, paystr, "application/json", "application/json", 20);

                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 " + " 银行返回=====>：" + reply);



                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(reply);
                string retCode = jo["retCode"].ToString();
                string retMsg = jo["retMsg"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 应答码:" + retCode + ";应答描述:" + retMsg);
                if (retCode == "PAID")
                {
                    string cardNo = jo["channelOrderId"].ToString();
                    UnionPayParm.CardNo = cardNo;
                    Km_Log.WriteLog("消费成功！支付渠道订单号:" + cardNo);
                    UnionPayParm.msg = "消费成功！";
                    return 1;
                }
                else if (retCode == "PAYING")
                {
                    //重新调用 直到不是 PAYING 返回
                    return 0;


                }
                else
                {
                    UnionPayParm.msg = "消费失败！" + retCode + ";错误描述：" + retMsg;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                // The loading indicator is closed before handing off to CheckOrderOverTime.
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                return CheckOrderOverTime(payparm.OrderNo, "消费/SALE", msg);

            }
        }


        /// <summary>
        /// Refund flow that mirrors Pay_Detail. It uses the same settings check and dialog, then
        /// refunds the current SaleMoney against a channel order id entered by the operator.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {

            // Unlike the other methods, url here is read with a non-empty default.
            string url = Ini.ReadString("UNIONPAY", "url", "http://203.0.113.10:10001");
            string merchantNo = Ini.ReadString("UNIONPAY", "merchantNo", "");
            string terminalNo = Ini.ReadString("UNIONPAY", "terminalNo", "");
            string md5key = Ini.ReadString("UNIONPAY", "md5key", "");

            string orderId = NewPayOrderNo(0);
            string random = DateTime.Now.ToString("yyyyMMddHHmmss");
            if (url == "" || merchantNo == "" || terminalNo == "" || md5key == "")
            {
                Km_UnionPayMsgInfo msgInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "");
                msgInfo.ShowDialog();
                if (msgInfo.ReTurn != "")
                {
                    UnionPayParm.msg = msgInfo.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "http://203.0.113.10:10001");
                merchantNo = Ini.ReadString("UNIONPAY", "merchantNo", "");
                terminalNo = Ini.ReadString("UNIONPAY", "terminalNo", "");
                md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            }

            // In mode "A" the dialog's result is used as the channel order id of the payment to
            // refund, not as a pay code.
            Km_UnionPaywayInfo frm = new Km_UnionPaywayInfo("A");
            frm.ShowDialog();
            string channelno = frm.Returns;
            if (channelno == "")
            {
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            Dictionary<string, object> parameter = new Dictionary<string, object>();
            parameter.Add("merchantNo", merchantNo);
            parameter.Add("terminalNo", terminalNo);
            parameter.Add("random", random);
            // refundId is the newly generated number; the original payment is identified only by
            // channelOrderId.
            parameter.Add("refundId", orderId);
            parameter.Add("refundAmount", (UnionPayParm.SaleMoney * 100).ToString());
            parameter.Add("channelOrderId", channelno);
            parameter.Add("subject", "扫码退款");
            // operId carries the operator number and is signed together with the other fields.
            parameter.Add("operId", UnionPayParm.OperNo);

            string sign = Md5Helper.CreateSignMd5(parameter, md5key, "key");

            parameter.Add("sign", sign);

            url = url.TrimEnd('/') + "/api/v1/refund";
            Km_Log.WriteLog("UnionPay", "退款 请求地址：" + url);

            //对象序列化为 JSON文本
            string paystr = Json.ToJson(parameter);
            Km_Log.WriteLog("UnionPay", "退款 请求参数：" + paystr);

            try
            {
                string reply = ClassDoPost(url, paystr, "application/json", "application/json", 20);

                Km_Log.WriteLog("退款 银行返回:" + reply);
              

                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(reply);

                string retCode = jo["retCode"].ToString();
                string retMsg = jo["retMsg"].ToString();
                Km_Log.WriteLog("退款 应答码:" + retCode + ";应答描述:" + retMsg);
                // Refunds use their own codes, REFUNDED and REFUNDING, instead of PAID and PAYING.
                if (retCode == "REFUNDED")
                {
                    Km_Log.WriteLog( "退款成功！");
                    UnionPayParm.msg = "退款成功！";
                    return 1;
                }
                else if (retCode == "REFUNDING")
                {
                    // On REFUNDING the refund number and channel order id are stored so
                    // Return_Search can send them back as refundId and channelOrderId.
                    payparm.OrderNo = orderId;
                    payparm.ext1 = channelno;
                    payparm.PayType = NumPayType.Return;

                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败！" + retCode + ";错误描述：" + retMsg;
                    return -1;
                }


            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认" );
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + orderId;
                // Manual confirmation uses the refund number generated at the top and the refund
                // label.
                return CheckOrderOverTime(orderId, "退款/RETURN", msg);
            }

        }

        /// <summary>
        /// Polls a pending refund with the pair saved by Return_Detail: REFUNDED gives 1, REFUNDING
        /// gives 0 for another round, and any other code gives -1.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string merchantNo = Ini.ReadString("UNIONPAY", "merchantNo", "");
            string terminalNo = Ini.ReadString("UNIONPAY", "terminalNo", "");
            string md5key = Ini.ReadString("UNIONPAY", "md5key", "");

            string random = DateTime.Now.ToString("yyyyMMddHHmmss"); ;
            Dictionary<string, object> parameter = new Dictionary<string, object>();
            parameter.Add("merchantNo", merchantNo);
            parameter.Add("terminalNo", terminalNo);
            parameter.Add("random", random);
            parameter.Add("refundId", payparm.OrderNo);
            parameter.Add("channelOrderId", payparm.ext1);

            string sign = Md5Helper.CreateSignMd5(parameter, md5key, "key");

            parameter.Add("sign", sign);

            url = url.TrimEnd('/') + "/api/v1/refundQuery";
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount.ToString() + "次退款查询 请求地址：" + url);

            //对象序列化为 JSON文本
            string paystr = Json.ToJson(parameter);
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount.ToString() + "次退款查询 请求参数：" + paystr);
            try
            {
                string reply = ClassDoPost(url, paystr, "application/json", "application/json", 20);

                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 " + " 银行返回：" + reply);
              

                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(reply);

                string retCode = jo["retCode"].ToString();
                string retMsg = jo["retMsg"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 应答码:" + retCode + ";应答描述:" + retMsg);
                if (retCode == "REFUNDED")
                {
                    Km_Log.WriteLog("退款成功！");
                    UnionPayParm.msg = "退款成功！";
                    return 1;
                }
                else if (retCode == "REFUNDING")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败！" + retCode + ";错误描述：" + retMsg;
                    return -1;
                }


            }
            catch (Exception ex)
            {
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询数据异常:" + ex.Message.ToString() + ";走人工确认");
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                return CheckOrderOverTime(payparm.OrderNo, "退货/RETURN", msg);
            }
        }
    }
}
