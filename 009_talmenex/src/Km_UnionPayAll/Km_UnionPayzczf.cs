/*
 * Sends scan-code payments and refunds to a payment gateway, and queries their status, for the
 * Km_UnionPayClass framework. Each call reads url, appid and privatekey from the UNIONPAY section
 * of kmjxc.ini. It builds a dictionary of request fields, signs it with RSAHelperB.CreateSignRSA,
 * adds the signature as "sign", serializes the dictionary to JSON and posts it with ClassDoPost.
 * Results come back as integers: 1 success, 0 pending, -1 failure, with text in UnionPayParm.msg.
 * Pay_Detail and Return_Detail leave the request order number in payparm.OrderNo and the platform
 * serial in UnionPayParm.CardNo, and Pay_Search and Return_Search send both back, so a detail call
 * must run before its search.
 */
using talmenex.Helper;
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using Vallanor.Common;


namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Gateway adapter whose four overrides share one pattern: read settings, build and sign the
    /// fields, post, then map trxstatus to a result code.
    /// </summary>
    public class Km_UnionPayzczf : Km_UnionPayClass
    {
        /// <summary>
        /// Static descriptor string: a code before the colon and the class name after the asterisk;
        /// the digit just before the asterisk matches the funType set in the constructor.
        /// </summary>
        public static string UnionType = ("ZCZF:咫尺支付接口5*Km_UnionPayzczf");
        /// <summary>
        /// 初始化配置文件
        /// </summary>
        public String IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        /// <summary>
        /// Uses the same path as IniFileStr, so values re-read after the settings dialog come from
        /// the file whose path was handed to that dialog.
        /// </summary>
        Km_IniFile Ini = new Km_IniFile(Application.StartupPath + "\\kmjxc.ini" );
        /// <summary>
        /// str_name and str_ini are parallel arrays: the label at each index belongs to the ini key
        /// at the same index, e.g. "appid" to "appid". Both arrays go to Km_UnionPayMsgInfo when
        /// settings are missing.
        /// </summary>
        public Km_UnionPayzczf()
        {
            str_name = new string[] { "请求地址", "appid", "商户RSA私钥" };
            str_ini = new string[] { "url", "appid",  "privatekey" };
            funType = "5";

        }
        /// <summary>
        /// Performs a scan-code sale for UnionPayParm.SaleMoney. It returns 1 when trxstatus is
        /// "0000" and 0 when it is "2008" or "2000", and in both cases keeps orderid and the
        /// platform trxid for a later Pay_Search. Any other status, or a reply without "data",
        /// returns -1. An exception is passed to CheckOrderOverTime.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            string _APiUrl = Ini.ReadString("UNIONPAY", "url", "http://api.yizhiyinsh.com/");
            string _appId = Ini.ReadString("UNIONPAY", "appid", "YOUR_APP_ID");
            string _TermNo = Ini.ReadString("UNIONPAY", "termno", "11111");
            string _privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            // A new reqsn is generated on every call; it is kept in payparm.OrderNo only when the
            // result is success or pending, because a query needs it.
            string orderid = NewPayOrderNo(0);             //订单号reqsn
            // Time stamped to the second, so two requests in the same second get the same
            // randomstr.
            string randomStr = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Any blank required setting opens the settings dialog first. A non-empty ReTurn ends
            // the sale with that text as the message. An empty ReTurn lets the sale continue with
            // the values read again after the dialog closes.
            if ((_APiUrl == "") || (_appId == "") || (_privatekey == "")){
                Km_UnionPayMsgInfo Funinfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "");
                Funinfo.ShowDialog();
                if (Funinfo.ReTurn != "")
                {
                    UnionPayParm.msg = Funinfo.ReTurn;
                    return -1;
                }
                // Only the three settings checked above are re-read; _TermNo keeps its first
                // value.
                _APiUrl = Ini.ReadString("UNIONPAY", "url", "http://api.yizhiyinsh.com/");
                _appId = Ini.ReadString("UNIONPAY", "appid", "YOUR_APP_ID");
                _privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            }
            // A preset auth code skips the scan dialog; the "W" dialog is opened only when the
            // code is null or empty.
            string AuthCode = UnionPayParm.AuthCode;
            if (String.IsNullOrEmpty(AuthCode))
            {
                Km_UnionPaywayInfo fAu = new Km_UnionPaywayInfo("W");
                fAu.ShowDialog();
                AuthCode = fAu.Returns;
            }
            // An empty value from the dialog means the cashier cancelled, so the sale stops before
            // any request is sent.
            if (AuthCode == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }
            // PayMemo is set from the code before the request, so it holds a value even when the
            // sale later fails.
            UnionPayParm.PayMemo = GetPayWay(AuthCode);
            // TrimEnd removes any trailing slashes, so a base that ends in "/" and one that does
            // not both get exactly one slash before the path.
            _APiUrl = _APiUrl.TrimEnd('/') + "/zc.ZcPay/scanqrpay";
            Km_Log.WriteLog("UnionPay", "消费 请求地址：" + _APiUrl);
            Dictionary<String, Object> transData = new Dictionary<String, Object>();
            transData.Add("version", "1.0.0");          //版本号，固定1.0.0
            transData.Add("encode", "UTF-8");
            transData.Add("send_time", DateTime.Now.ToString("yyyyMMddHHmmss"));           //请求发送时间   20150923153012
            transData.Add("source", "AGENT");
            transData.Add("appid", _appId);      //代理商号
            transData.Add("typeCode", "A001");    //业务类型 A001  刷卡支付  A002 退款  A003 查询  A004 扫码支付  A005 冲正
            transData.Add("reqsn", orderid);     //订单号
            // Amount in hundredths as a whole number: SaleMoney 12.34 becomes "1234". Math.Round
            // rounds midpoints to even by default, so 0.125 becomes 12.5 and then "12", not "13".
            transData.Add("trxamt", "" + Math.Round(UnionPayParm.SaleMoney * 100));    //订单金额
            transData.Add("randomstr", randomStr);
            transData.Add("authcode", AuthCode);
            transData.Add("signtype", "RSA");
            // The signature covers every field added so far; "sign" is added only afterwards, so
            // it is not part of the signed content. Moving any Add below this line would leave
            // that field unsigned.
            var signData = RSAHelperB.CreateSignRSA(transData, _privatekey, "");
            Km_Log.WriteLog("UnionPay", "消费 得到签名数据：" + signData);
            transData.Add("sign", signData);
            // The JSON body includes the sign field, so serialization must come after the previous
            // line.
            var postData = Json.ToJson(transData);
            Km_Log.WriteLog("UnionPay", "消费 请求参数：" + postData);
            try
            {

                string responseString = this.ClassDoPost(_APiUrl, postData, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回=====>：" + responseString, "");
                var responseDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseString);

                // code and msg are read before the data check so that every failure message can
                // include them. A reply without either key throws and ends in the catch block.
                string respCode = responseDict["code"].ToString(); //返回码            
                string respMsg = responseDict["msg"].ToString();   //结果描述
                Km_Log.WriteLog("消费 返回码:" + respCode + ";结果描述：" + respMsg + ";", "");
                // The presence of data is tested on the raw response text, not on the parsed
                // object.
                if (responseString.Contains("\"data\""))
                {
                    var dataDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseDict["data"].ToString());
                    string transactionId = dataDict["trxid"].ToString(); //平台交易流水                
                    string trxStatus = dataDict["trxstatus"].ToString();   //0000交易成功 2008正在处理请查询 其他失败
                    Km_Log.WriteLog("消费  平台交易流水:" + transactionId + ";交易状态:" + trxStatus, "");
                    // "0000" is the only status treated as final success.
                    if (trxStatus == "0000")
                    {
                        Km_Log.WriteLog("消费成功！", "");
                        UnionPayParm.msg = "消费成功！";
                        //安全保留 请求订单号
                        payparm.OrderNo = orderid;
                        //银联 流水号
                        UnionPayParm.CardNo = transactionId;

                        return 1; //成功

                    }

                    else if (trxStatus == "2008" || trxStatus == "2000")
                    {
                        payparm.PayType = NumPayType.Pay;  //定义为正常消费，核对
                        //安全保留 请求订单号
                        payparm.OrderNo = orderid;
                        //银联 流水号
                        UnionPayParm.CardNo = transactionId;
                        return 0;// 返回 未知 需要查询

                    }

                    else
                    {

                        // Failure text joins the top-level code and msg; trxstatus itself is not
                        // included.
                        UnionPayParm.msg = "消费失败！" + respCode + ";错误描述：" + respMsg;
                        return -1;
                    }

                }

                else
                {
                    UnionPayParm.msg = "消费失败！" + respCode + ";错误描述：" + respMsg;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                // Any exception from the post, the parsing or a missing key lands here. The
                // orderid in the message lets staff trace the sale by hand.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "");
                String Msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + orderid;
                // The result of CheckOrderOverTime is returned as is, so the caller gets whatever
                // code that check produces instead of -1.
                return CheckOrderOverTime(orderid, "消费/SALE", Msg, "");
            }


        }
        /// <summary>
        /// Queries the sale started by Pay_Detail, using payparm.OrderNo as reqsn and
        /// UnionPayParm.CardNo as trxid. It never opens the settings dialog, so blank settings are
        /// sent as read. TryCount appears only in log text.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {

            string _APiUrl = Ini.ReadString("UNIONPAY", "url", "http://api.yizhiyinsh.com/");
            string _appId = Ini.ReadString("UNIONPAY", "appid", "YOUR_APP_ID");
            string _TermNo = Ini.ReadString("UNIONPAY", "termno", "11111");
            string _privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            DateTime requestTime = DateTime.Now;                  //订单时间,yyyyMMddHHmmss      
            string randomStr = requestTime.ToString("yyyyMMddHHmmss");
            _APiUrl = _APiUrl.TrimEnd('/') + "/zc.Tranx/query";
            Km_Log.WriteLog("UnionPay", "第"+payparm.TryCount+"次查询 请求地址：" + _APiUrl);
            Dictionary<String, Object> transData = new Dictionary<String, Object>();
            transData.Add("version", "1.0.0");          //版本号，固定1.0.0
            transData.Add("encode", "UTF-8");
            transData.Add("send_time", DateTime.Now.ToString("yyyyMMddHHmmss"));           //请求发送时间   20150923153012
            transData.Add("source", "AGENT");
            transData.Add("appid", _appId);      //代理商号
            // Both identifiers come from the state that Pay_Detail left behind; calling this first
            // sends whatever values those fields hold.
            transData.Add("reqsn", payparm.OrderNo);     //订单号
            transData.Add("trxid", UnionPayParm.CardNo);     //平台交易流水

            transData.Add("randomstr", randomStr);
            transData.Add("signtype", "RSA");
            var signData = RSAHelperB.CreateSignRSA(transData, _privatekey, "");
            Km_Log.WriteLog("UnionPay", "第"+payparm.TryCount+"次查询 得到签名数据：" + signData);
            transData.Add("sign", signData);
            var postData = Json.ToJson(transData);
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount + "次查询 请求参数：" + postData);
            try
            {

                string responseString = this.ClassDoPost(_APiUrl, postData, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 银行返回=====>：" + responseString, "");
                var responseDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseString);

                string respCode = responseDict["code"].ToString(); //返回码            
                string respMsg = responseDict["msg"].ToString();   //结果描述
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回码:" + respCode + ";结果描述：" + respMsg + ";", "");
                if (responseString.Contains("\"data\""))
                {
                    var dataDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseDict["data"].ToString());
                    // Only trxstatus is read at this point; trxid is read later, inside the
                    // success branch.
                    string trxStatus = dataDict["trxstatus"].ToString();   //0000交易成功 2008正在处理请查询 其他失败
                    Km_Log.WriteLog("第" + payparm.TryCount + "次查询 交易状态:" + trxStatus, "");
                    if (trxStatus == "0000")
                    {
                        // On success CardNo is replaced with the serial returned by this query.
                        string transactionId = dataDict["trxid"].ToString(); //平台交易流水                
                        Km_Log.WriteLog("消费成功！", "");
                        UnionPayParm.msg = "消费成功！";

                        //银联 流水号
                        UnionPayParm.CardNo = transactionId;

                        return 1; //成功

                    }

                    else if (trxStatus == "2008" || trxStatus == "2000")
                    {

                        // State is left unchanged, so the caller can run the same query again.
                        return 0;// 返回 未知 需要查询

                    }

                    else
                    {

                        UnionPayParm.msg = "消费失败！" + respCode + ";错误描述：" + respMsg;
                        return -1;
                    }

                }

                else
                {
                    UnionPayParm.msg = "消费失败！" + respCode + ";错误描述：" + respMsg;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "");

                // An exception returns 2, a code the detail methods never return, which keeps a
                // failed query apart from a declined or pending one.
                return 2;
            }
        }
        /// <summary>
        /// Refund counterpart of Pay_Detail. The code taken from UnionPayParm.AuthCode, or from the
        /// "A" dialog, is sent as oldtrxid, and the refund amount is SaleMoney in hundredths.
        /// Success and pending keep orderid and the returned serial for Return_Search.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            string _APiUrl = Ini.ReadString("UNIONPAY", "url", "http://api.yizhiyinsh.com/");
            string _appId = Ini.ReadString("UNIONPAY", "appid", "YOUR_APP_ID");
            string _TermNo = Ini.ReadString("UNIONPAY", "termno", "11111");
            string _privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            string orderid = NewPayOrderNo(0);             //订单号reqsn
            string randomStr = DateTime.Now.ToString("yyyyMMddHHmmss");
            if ((_APiUrl == "") || (_appId == "") || (_privatekey == "")){
                Km_UnionPayMsgInfo Funinfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "");
                Funinfo.ShowDialog();
                if (Funinfo.ReTurn != "")
                {
                    UnionPayParm.msg = Funinfo.ReTurn;
                    return -1;
                }
                _APiUrl = Ini.ReadString("UNIONPAY", "url", "http://api.yizhiyinsh.com/");
                _appId = Ini.ReadString("UNIONPAY", "appid", "YOUR_APP_ID");
                _privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            }
            string AuthCode = UnionPayParm.AuthCode;
            if (String.IsNullOrEmpty(AuthCode))
            {
                // Mode "A" here, against "W" for the sale, selects a different variant of the same
                // input dialog.
                Km_UnionPaywayInfo fAu = new Km_UnionPaywayInfo("A");
                fAu.ShowDialog();
                AuthCode = fAu.Returns;
            }
            if (AuthCode == "")
            {
                // An empty entry cancels the refund before any request is sent.
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(AuthCode);
            // Refunds are posted to the Tranx refund path, not the ZcPay path used by the sale.
            _APiUrl = _APiUrl.TrimEnd('/') + "/zc.Tranx/refund";
            Km_Log.WriteLog("UnionPay", "退款 请求地址：" + _APiUrl);
            Dictionary<String, Object> transData = new Dictionary<String, Object>();
            transData.Add("version", "1.0.0");          //版本号，固定1.0.0
            transData.Add("encode", "UTF-8");
            transData.Add("send_time", DateTime.Now.ToString("yyyyMMddHHmmss"));           //请求发送时间   20150923153012
            transData.Add("source", "AGENT");
            transData.Add("appid", _appId);      //代理商号
            transData.Add("reqsn", orderid);     //订单号
            // The refund names the transaction being reversed through this field. The value is
            // whatever was scanned or typed into the dialog.
            transData.Add("oldtrxid", AuthCode);    //原平台流水
            // Same hundredths conversion and midpoint-to-even rounding as the sale amount.
            transData.Add("trxamt", "" + Math.Round(UnionPayParm.SaleMoney * 100));    //退款金额
            transData.Add("randomstr", randomStr);
            transData.Add("signtype", "RSA");
            var signData = RSAHelperB.CreateSignRSA(transData, _privatekey, "");
            Km_Log.WriteLog("UnionPay", "退款 得到签名数据：" + signData);
            transData.Add("sign", signData);
            var postData = Json.ToJson(transData);
            Km_Log.WriteLog("UnionPay", "退款 请求参数：" + postData);
            try
            {

                string responseString = this.ClassDoPost(_APiUrl, postData, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 银行返回=====>：" + responseString, "");
                var responseDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseString);

                string respCode = responseDict["code"].ToString(); //返回码            
                string respMsg = responseDict["msg"].ToString();   //结果描述
                Km_Log.WriteLog("退款 返回码:" + respCode + ";结果描述：" + respMsg + ";", "");
                if (responseString.Contains("\"data\""))
                {
                    var dataDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseDict["data"].ToString());
                    string transactionId = dataDict["trxid"].ToString(); //平台交易流水                
                    string trxStatus = dataDict["trxstatus"].ToString();   //0000交易成功 2008正在处理请查询 其他失败
                    Km_Log.WriteLog("退款  平台交易流水:" + transactionId + ";交易状态:" + trxStatus, "");
                    if (trxStatus == "0000")
                    {
                        Km_Log.WriteLog("退款成功！", "");
                        UnionPayParm.msg = "退款成功！";
                        UnionPayParm.CardNo = transactionId;
                        //安全保留 请求订单号
                        payparm.OrderNo = orderid;
                        return 1; //成功

                    }
                    else if (trxStatus == "2008" || trxStatus == "2000")
                    {
                        // PayType Return marks the pending refund so the follow-up check is
                        // treated as a refund.
                        payparm.PayType = NumPayType.Return;  //定义为退款，核对
                        UnionPayParm.CardNo = transactionId;
                        payparm.OrderNo = orderid;
                        return 0;// 返回 未知 需要查询

                    }
                    else
                    {

                        UnionPayParm.msg = "退款失败！" + respCode + ";错误描述：" + respMsg;
                        return -1;
                    }

                }

                else
                {
                    UnionPayParm.msg = "退款失败！" + respCode + ";错误描述：" + respMsg;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "");
                // orderid here is the refund's own reqsn, not the original sale's.
                String Msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + orderid;
                return CheckOrderOverTime(orderid, "消费/SALE", Msg, "");
            }
            
           
        }
        /// <summary>
        /// Queries a refund with the OrderNo and CardNo stored by Return_Detail. It posts to the
        /// same query path as Pay_Search and differs only in log and message text and in reading
        /// trxid earlier.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            string _APiUrl = Ini.ReadString("UNIONPAY", "url", "http://api.yizhiyinsh.com/");
            string _appId = Ini.ReadString("UNIONPAY", "appid", "YOUR_APP_ID");
            string _TermNo = Ini.ReadString("UNIONPAY", "termno", "11111");
            string _privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            DateTime requestTime = DateTime.Now;                  //订单时间,yyyyMMddHHmmss      
            string randomStr = requestTime.ToString("yyyyMMddHHmmss");
            _APiUrl = _APiUrl.TrimEnd('/') + "/zc.Tranx/query";
            Km_Log.WriteLog("UnionPay", "第"+ payparm.TryCount + "次退款查询 请求地址：" + _APiUrl);
            Dictionary<String, Object> transData = new Dictionary<String, Object>();
            transData.Add("version", "1.0.0");          //版本号，固定1.0.0
            transData.Add("encode", "UTF-8");
            transData.Add("send_time", DateTime.Now.ToString("yyyyMMddHHmmss"));           //请求发送时间   20150923153012
            transData.Add("source", "AGENT");
            transData.Add("appid", _appId);      //代理商号
            // These identifiers must already hold the refund's reqsn and serial from
            // Return_Detail.
            transData.Add("reqsn", payparm.OrderNo);     //订单号
            transData.Add("trxid", UnionPayParm.CardNo);     //平台交易流水

            transData.Add("randomstr", randomStr);
            transData.Add("signtype", "RSA");
            var signData = RSAHelperB.CreateSignRSA(transData, _privatekey, "");
            Km_Log.WriteLog("UnionPay", "第"+payparm.TryCount+"次退款查询 得到签名数据：" + signData);
            transData.Add("sign", signData);
            var postData = Json.ToJson(transData);
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount + "次退款查询 请求参数：" + postData);
            try
            {

                string responseString = this.ClassDoPost(_APiUrl, postData, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 银行返回=====>：" + responseString, "");
                var responseDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseString);

                string respCode = responseDict["code"].ToString(); //返回码            
                string respMsg = responseDict["msg"].ToString();   //结果描述
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回码:" + respCode + ";结果描述：" + respMsg + ";", "");
                if (responseString.Contains("\"data\""))
                {
                    var dataDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(responseDict["data"].ToString());
                    // trxid is read before the status is checked, unlike in Pay_Search, so a reply
                    // without it throws and returns 2 even when the status is pending or failed.
                    string transactionId = dataDict["trxid"].ToString(); //平台交易流水                
                    string trxStatus = dataDict["trxstatus"].ToString();   //0000交易成功 2008正在处理请查询 其他失败
                    Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询  平台交易流水:" + transactionId + ";交易状态:" + trxStatus, "");
                    if (trxStatus == "0000")
                    {
                        Km_Log.WriteLog("退款成功！", "");
                        UnionPayParm.msg = "退款成功！";

                        //银联 流水号
                        UnionPayParm.CardNo = transactionId;

                        return 1; //成功

                    }

                    else if (trxStatus == "2008" || trxStatus == "2000")
                    {

                        // Pending leaves all state unchanged, so the same query can be repeated.
                        return 0;// 返回 未知 需要查询

                    }

                    else
                    {

                        UnionPayParm.msg = "退款失败！" + respCode + ";错误描述：" + respMsg;
                        return -1;
                    }

                }

                else
                {
                    UnionPayParm.msg = "退款失败！" + respCode + ";错误描述：" + respMsg;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "");

                // Same exception code as Pay_Search, which lets the caller tell a failed query
                // apart from a refused refund.
                return 2;
            }
        }
    }
}
