/*
 * Sends scan-code payments and refunds to a payment gateway as JSON over HTTP. The base URL and
 * merchant ID come from the UNIONPAY section of kmjxc.ini. Pay_Detail and Return_Detail prompt for
 * missing settings and post a message envelope holding msgCode, trade date and time, a serial
 * number and a nested data object. A pending result leaves OrderNo, OrderDate and PayType on
 * payparm, and Pay_Search and Return_Search read these to poll the same order through B0101. Any
 * exception while posting or parsing is handed to CheckOrderOverTime so the cashier can confirm
 * the result manually.
 */
using System;



using System.Collections.Generic;




using System.Windows.Forms;


using Newtonsoft.Json; 

using Newtonsoft.Json.Linq;


namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayzfts : Km_UnionPayClass
    {
        /// <summary>
        /// Registration string made of a code, a display name, a digit and the class name. The
        /// digit before '*' matches the funType value set in the constructor.
        /// </summary>
        public static string UnionType = "ZFTS:众付通支付平台5*Km_UnionPayzfts";

        /// <summary>
        /// Names the same file that Ini reads. The settings dialog gets this path, so values it
        /// saves are what Ini reads back afterwards.
        /// </summary>
        public string IniFileStr = Application.StartupPath + @"\kmjxc.ini";
        private Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(Application.StartupPath + @"\kmjxc.ini");


        public Km_UnionPayzfts()
        {
             // The labels in str_name pair by index with the INI keys in str_ini, so both arrays
             // must keep the same order and length.
             str_name = new string[] { "请求地址", "商户ID" };
             str_ini = new string[] { "url", "merchId" };
            funType = "5";          
        }

        /// <summary>
        /// Returns 1 when the gateway reports success, 0 when the order is still pending, and -1 on
        /// cancel or failure; the user-facing text goes into UnionPayParm.msg.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {                 
            /****************************读取配置信息******************/
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string MerchId = Ini.ReadString("UNIONPAY", "merchId", "");  

            //检查是否配置
            string OrderNo = NewPayOrderNo(0).Substring(0, 28);

            // OrderNo is created before this check and cut to 28 characters, which needs
            // NewPayOrderNo to return at least that many. The same value serves as intrSwfNo and
            // merchOrderId, and it is what a later query uses.
            if (url == "" || MerchId == "")
            {
                Km_UnionPayAll.Km_UnionPayMsgInfo fr = new Km_UnionPayAll.Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", null);
                // Missing settings open the settings dialog. A non-empty ReTurn aborts the sale.
                // An empty ReTurn continues, and url and MerchId are read again from the saved
                // settings.
                fr.ShowDialog(); if (fr.ReTurn != "") { UnionPayParm.msg = fr.ReTurn; return -1; }
                url = Ini.ReadString("UNIONPAY", "url", "");
                MerchId = Ini.ReadString("UNIONPAY", "merchId", "");
            } 
            //先  输入支付方式代码
            Km_UnionPayAll.Km_UnionPaywayInfo payway = new Km_UnionPayAll.Km_UnionPaywayInfo("W");
            // The "W" dialog returns the scanned customer code, and an empty result means the
            // cashier cancelled. The code is sent as authCode and is also passed to GetPayWay to
            // fill PayMemo.
            payway.ShowDialog(); string authCode = payway.Returns; if (authCode == "") { UnionPayParm.msg = "取消扫码支付消费操作！"; return -1; }

            UnionPayParm.PayMemo = GetPayWay(authCode);
            ///扫码支付参数
            Dictionary<string, Object> m_dic = new Dictionary<string, object>();
            // Outer envelope. msgCode selects the gateway operation, and the same code also ends
            // the URL path built below.
            m_dic.Add("msgCode", "D0103");
            m_dic.Add("tradeDate", DateTime.Now.ToString("yyyyMMdd"));
            m_dic.Add("tradeTime", DateTime.Now.ToString("HHmmss"));
            m_dic.Add("intrSwfNo", OrderNo);

            Dictionary<string, Object> cs = new Dictionary<string, object>();
            cs.Add("versionNo", "1.0.0");
            cs.Add("merchId", MerchId);
            cs.Add("ccy", "CNY");
            // orderAmt is SaleMoney formatted with its default ToString, so the gateway receives
            // whatever text that conversion produces.
            cs.Add("orderAmt", UnionPayParm.SaleMoney.ToString());
            cs.Add("authCode", authCode);
            cs.Add("orderName", "扫码支付");
            cs.Add("merchOrderId", OrderNo);        
            m_dic.Add("data", cs);
            
            // Trailing slashes are trimmed before the path is appended. A base of "x/" or "x//"
            // both become "x/trade/D0103", so no double slash appears.
            url = url.TrimEnd(new char[] { '/' }) + "/trade/D0103";
            Km_Log.WriteLog("UnionPay", "消费 请求地址：" + url, null);
            string json = Json.ToJson(m_dic);
            Km_Log.WriteLog("UnionPay", "消费 请求参数：" + json, null);
            try
            {
                // A network error, timeout or non-JSON reply throws here and goes to the catch
                // block below.
                string returnStr = ClassDoPost(url, json, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回:" + returnStr, "", null);
                JObject returnJson = JsonConvert.DeserializeObject<JObject>(returnStr);
                // The reply's "data" token is converted to text and parsed again, so it works
                // whether data is a nested object or a string that holds JSON. If "data" is
                // missing, the null token throws and control goes to the manual-confirmation path.
                returnJson = JsonConvert.DeserializeObject<JObject>(returnJson["data"].ToString());
                
                // If a field is missing, calling ToString on the null dynamic value throws. A
                // reply without retCode, retMsg, orderStat or orderId is therefore also handled by
                // the catch.
                string retCode = ((dynamic)returnJson["retCode"]).ToString();
                string retMsg = ((dynamic)returnJson["retMsg"]).ToString();
               
                Km_Log.WriteLog("消费 应答码:" + retCode + ";应答描述:" + retMsg, "", null);

                string orderStat = ((dynamic)returnJson["orderStat"]).ToString();
                string orderId = ((dynamic)returnJson["orderId"]).ToString();

                // The gateway orderId is stored before orderStat is checked, so it is kept even
                // for pending or failed orders. Pay_Search logs it on success.
                UnionPayParm.CardNo = orderId;

                // "02" finishes the sale at once. "04" is treated as pending and hands the order
                // to Pay_Search. Any other status fails with the gateway's own retCode and retMsg.
                if (orderStat == "02")//成功
                {
                    Km_Log.WriteLog("消费成功！网关订单号:" + orderId, "", null);
                    UnionPayParm.msg = "消费成功！";
                    return 1;
                }
                else if (orderStat == "04")
                {
                    // OrderDate is the local date at request time, and Pay_Search sends it back as
                    // merchDate to identify the order.
                    payparm.OrderDate = DateTime.Now.ToString("yyyyMMdd");
                    payparm.OrderNo = OrderNo;
                    payparm.PayType = NumPayType.Pay;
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
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + OrderNo;
                // The result of CheckOrderOverTime becomes the return value, so the manual
                // confirmation decides between success, pending and failure.
                return CheckOrderOverTime(OrderNo, "消费/SALE", msg, "");
            }
        }
        /// <summary>
        /// Polls a pending payment using the OrderNo and OrderDate that Pay_Detail left on payparm.
        /// It reads settings without prompting, so it relies on Pay_Detail having checked them
        /// first.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            /****************************读取配置信息******************/
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string MerchId = Ini.ReadString("UNIONPAY", "merchId", "");

            //消费查询请求参数d0102(退款)   D0103(消费)
            Dictionary<string, Object> m_dic = new Dictionary<string, object>();
            m_dic.Add("msgCode", "B0101");
            m_dic.Add("tradeDate", DateTime.Now.ToString("yyyyMMdd"));
            m_dic.Add("tradeTime", DateTime.Now.ToString("HHmmss"));
            // A fresh millisecond timestamp is used here instead of OrderNo, so each poll carries
            // its own serial number. The order itself is identified by merchOrderId and merchDate.
            m_dic.Add("intrSwfNo", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

            Dictionary<string, Object> cs = new Dictionary<string, object>();
            cs.Add("versionNo", "1.0.0");
            // orderType "01" queries a payment; Return_Search sends "02" to query a refund.
            cs.Add("orderType", "01");
            cs.Add("merchId", MerchId);
            cs.Add("merchOrderId", payparm.OrderNo);
            cs.Add("merchDate", payparm.OrderDate);
            m_dic.Add("data", cs);
          

            url = url.TrimEnd(new char[] { '/' }) + "/trade/B0101";
            // TryCount is used only in log text, to tell successive polls apart.
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount.ToString() + "次查询 请求地址：" + url, null);
            string json = Json.ToJson(m_dic);
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount.ToString() + "次查询 请求参数：" + json, null);

           
            try
            {
                string returnStr = ClassDoPost(url, json, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 " + "" + " 银行返回=====>：" + returnStr, "", null);
                JObject returnJson = JsonConvert.DeserializeObject<JObject>(returnStr);
                returnJson = JsonConvert.DeserializeObject<JObject>(returnJson["data"].ToString());
                
                string retCode = ((dynamic)returnJson["retCode"]).ToString();
                string retMsg = ((dynamic)returnJson["retMsg"]).ToString();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 应答码:" + retCode + ";应答描述:" + retMsg, "", null);
               
                string txnStat = ((dynamic)returnJson["txnStat"]).ToString();
                // "01" keeps polling by returning 0. Every status other than "01" and "02" fails.
                // "04" is labelled as a missing order and anything else as "03" trade failure, so
                // a status of "05" would show "05;错误描述：03-交易失败".
                if (txnStat == "02")//成功 
                {
                    Km_Log.WriteLog("消费成功！网关订单号:" + UnionPayParm.CardNo, "", null);
                    UnionPayParm.msg = "消费成功！"; return 1;
                }
                else if (txnStat == "01")
                {
                    return 0;
                }
                else
                {
                    string Status = txnStat == "04" ? "04-订单不存在" : "03-交易失败";

                    UnionPayParm.msg = "消费失败！" + txnStat + ";错误描述：" + Status; return -1;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                // The manual-confirmation prompt quotes the original merchant order number stored
                // by Pay_Detail, not this query's serial number.
                return CheckOrderOverTime(payparm.OrderNo, "消费/SALE", msg, "");
            }
        }
        /// <summary>
        /// Starts a refund and never finishes it here. A parsed reply always returns 0, so success
        /// or failure is settled by Return_Search polling.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            /****************************读取配置信息******************/
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string MerchId = Ini.ReadString("UNIONPAY", "merchId", "");
            //检查是否配置
            string OrderNo = NewPayOrderNo(0).Substring(0, 28);

            if (url == "" || MerchId == "")
            {
                Km_UnionPayAll.Km_UnionPayMsgInfo fr = new Km_UnionPayAll.Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", null);
                fr.ShowDialog(); if (fr.ReTurn != "") { UnionPayParm.msg = fr.ReTurn; return -1; }
                url = Ini.ReadString("UNIONPAY", "url", "");
                MerchId = Ini.ReadString("UNIONPAY", "merchId", "");
            }
            //先输入原支付订单号和原支付订单日期
            UnionPayParm.RetType = "退货";
            Km_UnionRetMemoBankFormhp Fr = new Km_UnionRetMemoBankFormhp(UnionPayParm, "原支付订单号_32/原支付订单日期_8/");
            Fr.ShowDialog();
            UnionPayParm.RetType = ""; //恢复交易类型
            // An empty Returns means the cashier closed the form without entering the original
            // order details.
            if (Fr.Returns == "") { UnionPayParm.msg = "取消扫码支付退货操作"; return - 1; }

            string OrgSerialNo = Fr.OrgSerialNo;//原网关交易订单号
            // Only the first 8 characters of the entered date are sent. A 14-character value keeps
            // its first 8, and a value of 8 or fewer is passed as it is.
            string OrgAuthId = Fr.OrgAuthId.Length > 8 ? @Fr.OrgAuthId.Substring(0, 8) : Fr.OrgAuthId;//原交易订单日//优化只传8位日期

            //退款请求参数
            Dictionary<string, Object> m_dic = new Dictionary<string, object>();
            m_dic.Add("msgCode", "D0102");
            m_dic.Add("tradeDate", DateTime.Now.ToString("yyyyMMdd"));
            m_dic.Add("tradeTime", DateTime.Now.ToString("HHmmss"));
            m_dic.Add("intrSwfNo", OrderNo);
            Dictionary<string, Object> cs = new Dictionary<string, object>();
            cs.Add("versionNo", "1.0.0");
            cs.Add("merchId", MerchId);
            // merchDate and merchTime describe this refund request. primMerchOrderDate and
            // primOrderId point back to the original payment.
            cs.Add("merchDate", DateTime.Now.ToString("yyyyMMdd"));
            cs.Add("merchTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
            cs.Add("refundMerchOrderId", OrderNo);
            cs.Add("primMerchOrderDate", OrgAuthId);
            cs.Add("primOrderId", OrgSerialNo);
            cs.Add("ccy", "CNY");
            // The refund amount is the current SaleMoney, so a partial refund is whatever amount
            // this return carries.
            cs.Add("refundAmt", UnionPayParm.SaleMoney.ToString());
            cs.Add("backURL", "https"); //暂时用不上
            m_dic.Add("data", cs);
           

            url = url.TrimEnd(new char[] { '/' }) + "/trade/D0102";
            Km_Log.WriteLog("UnionPay", "退款 请求地址：" + url, null);
            string json = Json.ToJson(m_dic);
            Km_Log.WriteLog("UnionPay", "退款 请求参数：" + json, null);
            try
            {
                string returnStr = ClassDoPost(url, json, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 银行返回:" + returnStr, "", null);
                JObject returnJson = JsonConvert.DeserializeObject<JObject>(returnStr);
                returnJson = JsonConvert.DeserializeObject<JObject>(returnJson["data"].ToString());
                string retCode = ((dynamic)returnJson["retCode"]).ToString();
                string retMsg = ((dynamic)returnJson["retMsg"]).ToString();
                Km_Log.WriteLog("退款 应答码:" + retCode + ";应答描述:" + retMsg, "", null);

                // The values stored here identify the refund order that Return_Search will query
                // with orderType "02". retCode and retMsg are only logged.
                payparm.OrderDate = DateTime.Now.ToString("yyyyMMdd"); 
                payparm.OrderNo = OrderNo;
                payparm.PayType = NumPayType.Return;
                return 0;
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + OrderNo;
                return CheckOrderOverTime(OrderNo, "退款/RETURN", msg, "");
            }

        }

        /// <summary>
        /// Polls a pending refund using the refund OrderNo and OrderDate saved by Return_Detail,
        /// and returns 1, 0 or -1 in the same way as Pay_Search.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            /****************************读取配置信息******************/
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string MerchId = Ini.ReadString("UNIONPAY", "merchId", "");
        
            ////退款查询参数
            Dictionary<string, Object> m_dic = new Dictionary<string, object>();
            m_dic.Add("msgCode", "B0101");
            m_dic.Add("tradeDate", DateTime.Now.ToString("yyyyMMdd"));
            m_dic.Add("tradeTime", DateTime.Now.ToString("HHmmss"));
            m_dic.Add("intrSwfNo", DateTime.Now.ToString("yyyyMMddHHmmssfff"));

            Dictionary<string, Object> cs = new Dictionary<string, object>();
            cs.Add("versionNo", "1.0.0");
            cs.Add("orderType", "02");
            cs.Add("merchId", MerchId);
            cs.Add("merchOrderId", payparm.OrderNo);
            cs.Add("merchDate", payparm.OrderDate);
            m_dic.Add("data", cs);
                
            url = url.TrimEnd(new char[] { '/' }) + "/trade/B0101";
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount.ToString() + "次退款查询 请求地址：" + url, null);
            string json = Json.ToJson(m_dic);
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount.ToString() + "次退款查询 请求参数：" + json, null);
                     
             try
            {
                string returnStr = ClassDoPost(url, json, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 " + "" + " 银行返回：" + returnStr, "", null);
                JObject returnJson = JsonConvert.DeserializeObject<JObject>(returnStr);
                returnJson = JsonConvert.DeserializeObject<JObject>(returnJson["data"].ToString());
                string retCode = ((dynamic)returnJson["retCode"]).ToString();
                string retMsg = ((dynamic)returnJson["retMsg"]).ToString();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 应答码:" + retCode + ";应答描述:" + retMsg, "", null);

                string txnStat = ((dynamic)returnJson["txnStat"]).ToString();
                if (txnStat == "02")//成功
                {
                    // On success, the gateway's txnSeq replaces CardNo, so the refund's own
                    // transaction number is what gets recorded.
                    string txnSeq = ((dynamic)returnJson["txnSeq"]).ToString();
                    UnionPayParm.CardNo = txnSeq;
                    Km_Log.WriteLog("退款成功", "", null);
                    UnionPayParm.msg = "退款成功！"; return 1;
                }
                else if (txnStat == "01")
                {
                    return 0;
                }
                else
                {
                    // The same status mapping as the payment query: "04" is reported as a missing
                    // order and any other non-pending status as failure "03".
                    string Status = txnStat == "04" ? "04-订单不存在" : "03-交易失败";

                    UnionPayParm.msg = "退款失败！" + txnStat + ";错误描述：" + Status; return -1;
                }

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                // The prompt quotes the refund order number saved by Return_Detail, so the cashier
                // can look up the refund and not the original sale.
                return CheckOrderOverTime(payparm.OrderNo, "退货/RETURN", msg, "");
            }
            

        }
    }
}
