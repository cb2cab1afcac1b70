/*
 * Runs payment-code sales and refunds against a payment gateway from a point of sale. The gateway
 * address, merchant number and signing key come from kmjxc.ini in the current directory, and a
 * settings dialog asks for them when any is empty. Each request is a dictionary of fields:
 * CreateSign signs it with MD5 over the sorted pairs plus the key, Utils.toXml turns it into XML,
 * and GetPageRequest posts it, after which XMLDeserialize reads single fields from the XML reply.
 * A sale may poll the query service until the trade state is SUCCESS, and unclear outcomes go to
 * CheckOrder for the cashier to confirm by hand. Each success writes a receipt file whose path
 * goes back in the parameter object, which is kept in a field so CheckOrder can write to it.
 */
using talmenex.Helper;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.Text;
using System.Web;
using System.IO;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 福州云支付接口
    /// </summary>
    public class Km_UnionPayfzys : Km_UnionPayClass
    {
        /// <summary>
        /// Set first thing by UnionPay_Sale and UnionPay_Return and read by CheckOrder, which
        /// writes msg, CardNo and PrintFile into it. CheckOrder therefore depends on one of those
        /// two methods having run on this instance.
        /// </summary>
        private Km_UnionPayParm _auo_param;

        public static string UnionType = "FZYS:福州云支付接口5*Km_UnionPayfzys";

        /// <summary>
        /// Path handed to the settings dialog. It names the same file that Ini reads, so the values
        /// read again after the dialog closes come from the file the dialog was given.
        /// </summary>
        public string IniFileStr = System.Environment.CurrentDirectory + "\\kmjxc.ini";
        Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(System.Environment.CurrentDirectory + "\\kmjxc.ini");

        /// <summary>
        /// Overwritten from the ini file by UnionPay_Sale and UnionPay_Return. OrderCancel posts to
        /// whatever this holds at that moment, which is this initial value if neither of those
        /// methods has run.
        /// </summary>
        private string url = "https://payway.dwf-pay.com/pay/gateway";

        /// <summary>
        /// Signing key, read again from the ini file by each operation and passed to CreateSign. It
        /// is appended to the signed text but is never added as a request field.
        /// </summary>
        private string PRIVATE_KEY = "";


        public Km_UnionPayfzys()
        {
            // Parallel arrays for the settings dialog, where each label matches an ini key by
            // index. They list the three values that the operations will not run without.
            // mch_create_ip is read with its own default and has no entry here.
            this.str_name = new string[] { "请求地址", "商户号", "私钥" };
            this.str_ini = new string[] { "url", "mch_id", "PRIVATE_KEY" };
        }
        
        /// <summary>
        /// 消费/SALE
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Sale(Km_UnionPayParm auo_param)
        {
            // Stored before anything else so that CheckOrder, which several failure paths reach,
            // writes into this call's parameter object.
            _auo_param = auo_param;

            // int.Parse throws on a MobilePay that is not numeric. This check sits outside the try
            // block, so such a value reaches the caller as an exception, not as -1. Numeric values
            // below 5 are refused with -1.
            if (int.Parse(_auo_param.MobilePay) < 5)
            {
                _auo_param.msg = "独立第三方接口授权请找商务授权站点5！";
                return -1;
            }

            url = Ini.ReadString("UNIONPAY", "url", "https://payway.dwf-pay.com/pay/gateway");
            string authCode = "";
            string mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
            string out_trade_no = "";
            string mch_create_ip = Ini.ReadString("UNIONPAY", "mch_create_ip", "127.0.0.1");

            // Builds the merchant order number from the register number, the operator number, the
            // time to the second, and FlowNo padded with zeros and cut to its last six characters.
            // For FlowNo "42" the padded "00000042" keeps "000042", and for "1234567" it keeps
            // "234567". Every poll and CheckOrder reuse this number.
            out_trade_no = _auo_param.CashNo + _auo_param.OperNo + DateTime.Now.ToString("yyyyMMddHHmmss") + ("000000" + _auo_param.FlowNo).Substring(("000000" + _auo_param.FlowNo).Length - 6, 6);

            PRIVATE_KEY = Ini.ReadString("UNIONPAY", "PRIVATE_KEY", "");

            //判断参数配置
            if (url == "" || mch_id == "" || PRIVATE_KEY == "")
            {
                // Opens when any of the three required values is empty. A non-empty ReTurn from
                // the dialog aborts the sale and becomes its message. Otherwise all three values
                // are read again, with no second check that they are filled.
                Km_UnionPayMsgInfo msgInfo = new Km_UnionPayMsgInfo(_auo_param, IniFileStr, str_name, str_ini, "", null);
                msgInfo.ShowDialog();
                if (msgInfo.ReTurn != "")
                {
                    _auo_param.msg = msgInfo.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "https://payway.dwf-pay.com/pay/gateway");
                mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
                PRIVATE_KEY = Ini.ReadString("UNIONPAY", "PRIVATE_KEY", "");
            }

            //扫描付款码
            Km_UnionPaywayInfo unionpayInfo = new Km_UnionPaywayInfo("W");
            // Modal prompt for the customer's payment code. An empty Returns is taken as a cancel,
            // and the sale ends with -1 before any request is sent.
            unionpayInfo.ShowDialog();


            authCode = unionpayInfo.Returns;

            if (authCode == "")
            {
                _auo_param.msg = "取消微信支付宝消费操作！";
                return -1;
            }

            Km_Log.WriteLog("地址 ==> " + url, "");


            // Fields for the payment-code charge. total_fee is the amount times 100 as text, so a
            // SaleMoney of 12.5 gives "1250". nonce_str gets a fresh random value from
            // Utils.random on each call.
            Dictionary<string, Object> parameters = new Dictionary<string, Object> { 
                {"service", "unified.trade.micropay"},
                {"sign_type", "MD5"},
                {"charset", "UTF-8"},
                {"channel_name", "swiftpay"},
                {"mch_id", mch_id},
                {"out_trade_no", out_trade_no},
                {"body", "Sale"},
                {"total_fee", (_auo_param.SaleMoney * 100d).ToString()},
                {"mch_create_ip", mch_create_ip},
                {"auth_code", authCode.Trim()},
                {"nonce_str", Utils.random()},
                {"version", "2.0"}
            };

            // The signature is computed over the fields above, and sign is added only afterwards.
            // The posted XML therefore carries exactly the signed fields plus sign.
            string sign = this.CreateSign(PRIVATE_KEY, parameters);
            parameters.Add("sign", sign);
            Km_Log.WriteLog("消费 加签 ==> " + sign, "");


            string result = Utils.toXml(parameters);

            Km_Log.WriteLog("消费 传入xml：" + result, "");

            try
            {                
                string tempString = "";
                //调用微信的被扫接口  刷卡支付

                string xmlPayJieGuo = GetPageRequest(url, result);
                Km_Log.WriteLog("UnionPay_sale 银行返回=====>：" + xmlPayJieGuo, "");
                // An empty reply counts as a connection failure and ends with -1, with no manual
                // confirmation.
                if (xmlPayJieGuo.ToString().Trim() == "")
                {
                    _auo_param.msg = "【" + talmenex.Km_UnionCommon.km_payfun.PayStrParm.GmcTypeName + "】交易请求的域名[" + url + "]连接异常!";
                    talmenex.Km_Log.WriteLog(auo_param.msg, "");
                    return -1;
                }

                // GetPageRequest returns the HTTP helper's error text in place of a reply. A reply
                // that contains this marker is handled as that kind of abnormal result, and the
                // cashier settles the order number through CheckOrder.
                if (xmlPayJieGuo.ToString().Trim().Contains("返回码"))
                {
                    //异常
                    _auo_param.msg = "消费失败！网络请求返回异常：" + xmlPayJieGuo.ToString().Trim();
                    Km_Log.WriteLog("消费失败！网络请求返回异常：" + xmlPayJieGuo.ToString().Trim(), "");
                    return this.CheckOrder(out_trade_no, "消费/SALE", "网络请求返回异常结果，请手工确认交易结果！");
                }

                // Two result levels are checked in turn, status first and result_code second, and
                // both must be "0" before need_query matters. A reply that is not well-formed XML
                // makes LoadXml throw inside XMLDeserialize, which lands in the catch below.
                string status = this.XMLDeserialize(xmlPayJieGuo, "/xml/status");
                string message = this.XMLDeserialize(xmlPayJieGuo, "/xml/message");
                Km_Log.WriteLog("返回码解析结果：status=" + status + ";message=" + message, "");

                if (status == "0")
                {
                    string result_code = this.XMLDeserialize(xmlPayJieGuo, "/xml/result_code");
                    string err_code = this.XMLDeserialize(xmlPayJieGuo, "/xml/err_code");
                    string err_msg = this.XMLDeserialize(xmlPayJieGuo, "/xml/err_msg");
                    string need_query = this.XMLDeserialize(xmlPayJieGuo, "/xml/need_query");
                    string totalFee = this.XMLDeserialize(xmlPayJieGuo, "/xml/total_fee");
                    string tradeType = this.XMLDeserialize(xmlPayJieGuo, "/xml/trade_type");
                    string transaction_id = this.XMLDeserialize(xmlPayJieGuo, "/xml/transaction_id");

                    // Receipt file shared by every success path. WritePrintFile overwrites it each
                    // time, and PrintFile is set only when the file exists afterwards.
                    string tempPrintFile = Km_Log.AppDir + @"\kmprintfile.txt";
                    string flowno = ("000000" + _auo_param.FlowNo).Substring(("000000" + _auo_param.FlowNo).Length - 6, 6);

                    if (result_code == "0")
                    {
                        // Only need_query equal to "N" ends the sale here as a success, with the
                        // transaction id stored as CardNo. Any other value goes to the polling
                        // branch, including an absent field, which XMLDeserialize returns as
                        // empty.
                        if (need_query == "N")
                        {
                            _auo_param.msg = "消费成功！";
                            _auo_param.CardNo = transaction_id;
                            this.WritePrintFile(tempPrintFile, flowno, _auo_param.OperNo, System.DateTime.Now.ToString("yyyyMMddHHmmss"), _auo_param.SaleMoney.ToString()
                                , "消费 / SALE", transaction_id, "", "");
                            if (System.IO.File.Exists(tempPrintFile))
                            {
                                _auo_param.PrintFile = tempPrintFile;
                            }
                            Km_Log.WriteLog("消费成功!", "");
                            return 1;
                        }
                        else
                        {
                            // The loading indicator started here is ended before every return
                            // inside the loop and after it.
                            Km_PayLoading.StartLoading();

                            string err_code_des, result_code1, pay_result, pay_info;
                            pay_result = "";
                            string total_fee;
                            // The starting value of 11 is never used, because the first pass sets
                            // it to 1.
                            int waitTime = 11;
                            // Runs sixteen query rounds with a sleep before each. Counts 1-3 wait
                            // 1, 5-6 wait 2, 8-10 wait 3, 12-13 wait 4, and 15-16 wait 2. Counts
                            // 4, 7, 11 and 14 match no branch and keep the previous value of 1, 2,
                            // 3 and 4. That totals 38 units of Km_PayLoading.Sleep before manual
                            // confirmation.
                            for (int sleepCount = 1; sleepCount < 17; sleepCount++)
                            {
                                if (sleepCount > 0 && sleepCount < 4)
                                {
                                    waitTime = 1;
                                }
                                else if (sleepCount > 4 && sleepCount < 7)
                                {
                                    waitTime = 2;
                                }
                                else if (sleepCount > 7 && sleepCount < 11)
                                {
                                    waitTime = 3;
                                }
                                else if (sleepCount > 11 && sleepCount < 14)
                                {
                                    waitTime = 4;
                                }
                                else if (sleepCount > 14 && sleepCount < 18)
                                {
                                    waitTime = 2;
                                }

                                Km_PayLoading.Sleep(waitTime);

                                // Each round builds a new query with its own nonce and signature.
                                // It names the order by out_trade_no and by the transaction_id
                                // from the charge reply, which is empty if that reply had none.
                                Dictionary<string, Object> query_parameters = new Dictionary<string, Object> { 
                                    {"service", "unified.trade.query"},
                                    {"sign_type", "MD5"},
                                    {"charset", "UTF-8"},
                                    {"mch_id", mch_id},
                                    {"version", "2.0"},
                                    {"out_trade_no", out_trade_no},
                                    {"transaction_id", transaction_id},
                                    {"nonce_str", Utils.random()}
                                };
                                Km_Log.WriteLog("地址 ==> " + url, "");

                                string query_sign = this.CreateSign(PRIVATE_KEY, query_parameters);
                                query_parameters.Add("sign", query_sign);
                                Km_Log.WriteLog("第" + sleepCount.ToString() + "次间隔" + waitTime.ToString() + "查询 加签 ==> " + query_sign, "");


                                string queryResult = Utils.toXml(query_parameters);
                                Km_Log.WriteLog("第" + sleepCount.ToString() + "次间隔" + waitTime.ToString() + "查询传入xml参数：" + queryResult, "");


                                tempString = GetPageRequest(url, queryResult);
                                Km_Log.WriteLog("第" + sleepCount.ToString() + "次间隔" + waitTime.ToString() + "查询返回信息 =====>：" + tempString, "");
                                // Same marker check as the charge. The indicator is closed before
                                // the confirmation dialog opens.
                                if (tempString.ToString().Trim().Contains("返回码"))
                                {
                                    Km_PayLoading.EndLoading();
                                    //异常
                                    _auo_param.msg = "消费失败！网络请求返回异常：" + tempString.ToString().Trim();
                                    Km_Log.WriteLog("消费失败！网络请求返回异常：" + tempString.ToString().Trim(), "");
                                    return this.CheckOrder(out_trade_no, "消费/SALE", "网络请求返回异常结果，请手工确认交易结果！");
                                }


                                string status1 = this.XMLDeserialize(tempString, "/xml/status");
                                Km_Log.WriteLog("第" + sleepCount.ToString() + "次间隔" + waitTime.ToString() + "返回码解析结果：status=" + status1, "");

                                // A query whose status is not "0" ends polling at once with -1.
                                if (status1 == "0")
                                {
                                    result_code1 = this.XMLDeserialize(tempString, "/xml/result_code");
                                    err_code_des = this.XMLDeserialize(tempString, "/xml/err_code");
                                    err_code_des = this.XMLDeserialize(tempString, "/xml/err_msg");
                                    pay_result = this.XMLDeserialize(tempString, "/xml/trade_state");
                                    pay_info = this.XMLDeserialize(tempString, "/xml/trade_state_desc");


                                    total_fee = this.XMLDeserialize(tempString, "/xml/total_fee");

                                    if (result_code1 == "0")
                                    {
                                        // A trade state other than SUCCESS moves on to the next
                                        // round. Only SUCCESS completes the sale, with the same
                                        // receipt and CardNo as the direct success path.
                                        if (pay_result != "SUCCESS")
                                        {
                                            continue;
                                        }
                                        Km_PayLoading.EndLoading();
                                        _auo_param.msg = "消费成功！";
                                        _auo_param.CardNo = transaction_id;
                                        this.WritePrintFile(tempPrintFile, flowno, _auo_param.OperNo, System.DateTime.Now.ToString("yyyyMMddHHmmss"), _auo_param.SaleMoney.ToString()
                                   , "消费 / SALE", transaction_id, "", "");
                                        if (System.IO.File.Exists(tempPrintFile))
                                        {
                                            _auo_param.PrintFile = tempPrintFile;
                                        }
                                        Km_Log.WriteLog("消费成功!", "");
                                        return 1;

                                    }
                                    else
                                    {
                                        // A non-zero result_code on a query stops polling with -1
                                        // and no manual confirmation.
                                        Km_PayLoading.EndLoading();

                                        _auo_param.msg = "第" + sleepCount.ToString() + "次间隔" + waitTime.ToString() + "查询失败！业务结果：" + result_code + "错误描述:" + err_msg;
                                        Km_Log.WriteLog("第" + sleepCount.ToString() + "次间隔" + waitTime.ToString() + "查询失败！业务结果：" + result_code + "错误描述:" + err_msg, "");

                                        return -1;
                                    }
                                }
                                else
                                {
                                    Km_PayLoading.EndLoading();
                                    _auo_param.msg = "消费失败！返回状态：" + status + "错误描述:" + message;
                                    Km_Log.WriteLog("消费失败！返回状态：" + status + "错误描述:" + message, "");

                                    return -1;
                                }

                            }

                            // Reached only when all sixteen rounds returned status and result_code
                            // "0" without a SUCCESS trade state, so the outcome is left to the
                            // cashier.
                            Km_PayLoading.EndLoading();
                            _auo_param.msg = "消费失败！订单查询都返回失败：" + status + "错误描述:" + message;
                            Km_Log.WriteLog("消费失败！订单查询都返回状态：" + status + "错误描述:" + message, "");

                            Km_Log.WriteLog("消费失败！即将走人工确认处理！", "");

                            return this.CheckOrder(out_trade_no, "消费/SALE", "超时未查询到交易结果，请手工确认交易结果！");
                        }
                    }
                    else
                    {
                        // A non-zero result_code on the charge itself is final: the sale returns
                        // -1 with no polling or manual confirmation.
                        _auo_param.msg = "消费失败！业务结果：" + result_code + "错误描述:" + err_msg;
                        Km_Log.WriteLog("消费失败！业务结果：" + result_code + "错误描述:" + err_msg, "");
                        return -1;
                    }
                }
                else
                {
                    _auo_param.msg = "消费失败！返回状态：" + status + "错误描述:" + message;
                    Km_Log.WriteLog("消费失败！返回状态：" + status + "错误描述:" + message, "");
                    return -1;
                }

            }
            catch (Exception ex)
            {
                // Any exception in the request or parsing sends the outcome to the cashier under
                // the original order number. This covers a non-XML reply, and a node name found in
                // the text but not at the expected path, where SelectSingleNode yields null.
                Km_Log.WriteLog("UnionPay_Sale 返回数据：异常:" + ex.Message.ToString(), "");
                Km_Log.WriteLog("消费请求支付异常，即将走人工确认处理！", "");
                return this.CheckOrder(out_trade_no, "消费/SALE", "超时未查询到交易结果，请手工确认交易结果！");
            }
        }



        /// <summary>
        /// 退货/退款 RETURN
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Return(Km_UnionPayParm auo_param)
        {
            _auo_param = auo_param;

            // Same authorization guard, settings check and dialog as the sale, including the
            // exception when MobilePay is not numeric.
            if (int.Parse(_auo_param.MobilePay) < 5)
            {
                _auo_param.msg = "独立第三方接口授权请找商务授权站点5！";
                return -1;
            }

            url = Ini.ReadString("UNIONPAY", "url", "https://payway.dwf-pay.com/pay/gateway");
            Km_Log.WriteLog("地址 ==> " + url, "");

            string mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");

            // The refund number is built the same way as the sale's order number: register,
            // operator, time to the second, and the last six characters of the zero-padded flow
            // number.
            string return_out_trade_no = _auo_param.CashNo + _auo_param.OperNo + DateTime.Now.ToString("yyyyMMddHHmmss") + ("000000" + _auo_param.FlowNo).Substring(("000000" + _auo_param.FlowNo).Length - 6, 6);
            PRIVATE_KEY = Ini.ReadString("UNIONPAY", "PRIVATE_KEY", "");


            //判断参数配置如果没有值，应该弹出参数配置窗口
            if (url == "" || mch_id == "" || PRIVATE_KEY == "")
            {
                Km_UnionPayMsgInfo msgInfo = new Km_UnionPayMsgInfo(_auo_param, IniFileStr, str_name, str_ini, "", null);
                msgInfo.ShowDialog();
                if (msgInfo.ReTurn != "")
                {
                    _auo_param.msg = msgInfo.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "https://payway.dwf-pay.com/pay/gateway");
                mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
                PRIVATE_KEY = Ini.ReadString("UNIONPAY", "PRIVATE_KEY", "");

            }

            //扫描付款码
            Km_UnionPaywayInfo unionpayInfo = new Km_UnionPaywayInfo("A");
            unionpayInfo.ShowDialog();

            // The prompt's value is used as the transaction_id of the sale being refunded. An
            // empty value cancels with -1 before anything is sent.
            string ipayno = unionpayInfo.Returns;
            if (ipayno == "")
            {
                _auo_param.msg = "取消微信支付宝退货操作！";
                return -1;
            }

            string transaction_id = ipayno;

            // total_fee and refund_fee both equal SaleMoney times 100, so the request refunds the
            // full stated amount. out_refund_no is the new number built above.
            Dictionary<string, Object> parameters = new Dictionary<string, Object> { 
                {"service", "unified.trade.refund"},
                {"charset", "UTF-8"},
                {"sign_type", "MD5"},
                {"mch_id", mch_id},
                {"transaction_id", transaction_id},
                {"out_refund_no", return_out_trade_no},
                {"total_fee", (_auo_param.SaleMoney * 100d).ToString()},
                {"refund_fee", (_auo_param.SaleMoney * 100d).ToString()},
                {"nonce_str", Utils.random()},
                {"version", "2.0"}
            };

            string sign = this.CreateSign(PRIVATE_KEY, parameters);
            parameters.Add("sign", sign);
            Km_Log.WriteLog("退款 加签 ==> " + sign, "");


            string result = Utils.toXml(parameters);
            Km_Log.WriteLog("退货 传入xml：" + result, "");


            try
            {

                string xmlReturnJieGuo = GetPageRequest(url, result);
                Km_Log.WriteLog("UnionPay_Return 银行返回=====>：" + xmlReturnJieGuo, "");


                // An empty reply counts as a connection failure and ends with -1.
                if (xmlReturnJieGuo.ToString().Trim() == "")
                {
                    _auo_param.msg = "【" + talmenex.Km_UnionCommon.km_payfun.PayStrParm.GmcTypeName + "】交易请求的域名[" + url + "]连接异常!";
                    talmenex.Km_Log.WriteLog(auo_param.msg, "");
                    return -1;
                }


                // A reply that contains the marker goes to the cashier under the scanned
                // transaction id.
                if (xmlReturnJieGuo.ToString().Trim().Contains("返回码"))
                {
                    //异常
                    _auo_param.msg = "退款失败！网络请求返回异常：" + xmlReturnJieGuo.ToString().Trim();
                    Km_Log.WriteLog("退款失败！网络请求返回异常：" + xmlReturnJieGuo.ToString().Trim(), "");
                    return this.CheckOrder(transaction_id, "退款/REFUND", "网络请求返回异常结果，请手工确认交易结果！");
                }


                string status = this.XMLDeserialize(xmlReturnJieGuo, "/xml/status");
                string message = this.XMLDeserialize(xmlReturnJieGuo, "/xml/status");


                Km_Log.WriteLog("返回码解析结果：status=" + status + ";message=" + message, "");

                if (status == "0")
                {
                    string result_code = this.XMLDeserialize(xmlReturnJieGuo, "/xml/result_code");
                    string err_code = this.XMLDeserialize(xmlReturnJieGuo, "/xml/err_code");

                    string need_query = this.XMLDeserialize(xmlReturnJieGuo, "/xml/need_query");
                    string totalFee = this.XMLDeserialize(xmlReturnJieGuo, "/xml/refund_fee");
                    string tradeType = this.XMLDeserialize(xmlReturnJieGuo, "/xml/trade_type");
                    // transaction_id is replaced by the reply's value, which is empty when the
                    // field is absent. This value is the one passed to CheckOrder below.
                    transaction_id = this.XMLDeserialize(xmlReturnJieGuo, "/xml/transaction_id");
 
                    // Unlike the sale, a non-zero result_code here goes to manual confirmation. A
                    // successful refund's receipt carries no platform order number.
                    if (result_code == "0")
                    {

                        string tempPrintFile = Km_Log.AppDir + @"\kmprintfile.txt";
                        string flowno = ("000000" + _auo_param.FlowNo).Substring(("000000" + _auo_param.FlowNo).Length - 6, 6);
                        this.WritePrintFile(tempPrintFile, flowno, _auo_param.OperNo, System.DateTime.Now.ToString("yyyyMMddHHmmss"), _auo_param.SaleMoney.ToString()
                                 , "退货 / RETURN", "", "", "");
                        if (System.IO.File.Exists(tempPrintFile))
                        {
                            _auo_param.PrintFile = tempPrintFile;
                        }


                        _auo_param.msg = "退款成功！";

                        Km_Log.WriteLog("退款成功", "");
                        return 1;
                    }
                    else
                    {
                        _auo_param.msg = "退货失败！业务结果:" + result_code + ";错误码：" + err_code;
                        Km_Log.WriteLog("退货失败！业务结果:" + result_code + ";错误码：" + err_code, "");
                        Km_Log.WriteLog("退货失败，即将走人工确认处理！", "");

                        return this.CheckOrder(transaction_id, "退货/RETURN", "退货状态失败交易结果，请手工确认交易结果！");
                    }


                }
                else
                {
                    // A status other than "0" ends with -1 and no manual confirmation.
                    _auo_param.msg = "退货失败！交易状态：" + status;
                    Km_Log.WriteLog("退货失败！交易状态：" + status, "");
                    return -1;
                }



            }
            catch (Exception ex)
            {
                // Exceptions, including a reply that is not XML, go to manual confirmation under
                // the refund number, not the transaction id.
                Km_Log.WriteLog("UnionPay_Sale 返回数据：异常:" + ex.Message.ToString(), "");
                Km_Log.WriteLog("消费请求支付异常，即将走人工确认处理！", "");
                return this.CheckOrder(return_out_trade_no, "退货/RETURN", "超时未查询到交易结果，请手工确认交易结果！");
            }


        }
        //取消订单  
        public int OrderCancel(string out_trade_no)
        {
            // Signs a reverse request for the given order number and posts it to the url field as
            // last set. The key and merchant number are read again, but the address is not.
            // Returns 1 only when status and result_code are both "0". Any other reply returns -1,
            // and so does an exception, such as LoadXml failing on an empty or non-XML reply.
            PRIVATE_KEY = Ini.ReadString("UNIONPAY", "PRIVATE_KEY", "");
            string mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");

            Dictionary<string, Object> parameters = new Dictionary<string, Object> { 
                {"service", "unified.micropay.reverse"},
                {"sign_type", "MD5"},
                {"charset", "UTF-8"},
                {"mch_id", mch_id},
                {"out_trade_no", out_trade_no},
                {"nonce_str", Utils.random()}
            };

            Km_Log.WriteLog("取消订单 地址 ==> " + url, "");

            string sign = this.CreateSign(PRIVATE_KEY, parameters);
            parameters.Add("sign", sign);
            Km_Log.WriteLog("取消订单 加签 ==> " + sign, "");


            string result = Utils.toXml(parameters);
            Km_Log.WriteLog("取消订单 传入kml：" + result, "");
            try
            {
                string xmlReturnJieGuo = GetPageRequest(url, result);
                Km_Log.WriteLog("取消订单 银行返回=====>：" + xmlReturnJieGuo, "");

                string status = this.XMLDeserialize(xmlReturnJieGuo, "/xml/status");
                string result_code = this.XMLDeserialize(xmlReturnJieGuo, "/xml/result_code");
                string err_code = this.XMLDeserialize(xmlReturnJieGuo, "/xml/err_code");
                string err_msg = this.XMLDeserialize(xmlReturnJieGuo, "/xml/err_msg");


                if (status == "0" && result_code == "0")
                {
                    Km_Log.WriteLog("消费失败后自动取消订单成功!", "");
                    return 1;
                }
                Km_Log.WriteLog("消费失败后自动取消订单失败！" + err_code + "错误描述:" + err_msg, "");
                return -1;
            }
            catch (Exception exp)
            {
                Km_Log.WriteLog("取消订单返回数据：异常:" + exp.Message.ToString(), "");
                return -1;
            }

        }

        private void WritePrintFile(string path, string flowno, string operno, string datetime, string money, string trade_type, string transaction_id, string OrderNo, string bankOrderNo)
        {
            // Builds a fixed-layout text receipt. Each of the three order-number lines is left out
            // when its argument is empty, so callers pass "" for the numbers they lack.
            StringBuilder strtemp = new StringBuilder();
            strtemp.Append("           POS签购单           \r\n");
            strtemp.Append("-------------------------------\r\n");
            strtemp.Append("流水号: " + flowno + "  操作员号: " + operno + "\r\n");
            strtemp.Append("日期时间: " + datetime + "\r\n");
            strtemp.Append("金额: RMB " + money + "\r\n");
            strtemp.Append("交易类型: " + trade_type + "\r\n");
            if (transaction_id != "")
            {
                strtemp.Append("平台订单号：" + transaction_id + "\r\n");
            }
            if (OrderNo != "")
            {
                strtemp.Append("聚合订单号：" + OrderNo + "\r\n");
            }
            if (bankOrderNo != "")
            {
                strtemp.Append("银行订单号：" + bankOrderNo + "\r\n");
            }
            strtemp.Append("-------------------------------\r\n");
            strtemp.Append("            仅供参考             \r\n");
            // Encoding.Default depends on the runtime and the machine, and so do the bytes written
            // for the Chinese labels. FileMode.Create truncates an existing file, so each receipt
            // replaces the previous one at the same path.
            byte[] outstr = System.Text.Encoding.Default.GetBytes(strtemp.ToString());
            FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            fs.Write(outstr, 0, outstr.Length);
            fs.Close();

        }



        /**
       * 私钥生成请求签名数据  MD5
       * @param parameter
       * @return
       */
        private string CreateSign(string privatekey, IDictionary parameter)
        {
            // Keys are sorted with ArrayList's default comparer. Pairs with a null or empty value
            // are skipped, and so is any key named sign or key. Each kept pair is written as k=v&,
            // and key=privatekey closes the text. For mch_id "9", nonce_str "ab", body "" and key
            // K, the text is mch_id=9&nonce_str=ab&key=K, and its MD5 is returned in upper case.
            StringBuilder sb = new StringBuilder();
            ArrayList akeys = new ArrayList(parameter.Keys);
            akeys.Sort();
            foreach (string k in akeys)
            {
                // The cast needs every value to be a string or null. A value of any other type
                // throws InvalidCastException.
                string v = (string)parameter[k];
                if (v != null && "".CompareTo(v) != 0
                        && "sign".CompareTo(k) != 0 && "key".CompareTo(k) != 0)
                {
                    sb.Append(k + "=" + v + "&");
                }
            }
            string params1 = sb.ToString() + "key=" + privatekey;
            // The logged copy replaces the key with asterisks.
            Km_Log.WriteLog("签名前字符串：" + sb.ToString() + "key=******", "");
            return MD5Util.GetMD5(params1, "utf-8").ToUpper();
        }

        private string XMLDeserialize(string xml, string xpathChiefComplaint)
        {
            // Returns the inner text of the node at the path. It returns an empty string when the
            // text UnionPay_Xsubs derives from the path does not occur in the raw reply after its
            // first character. Malformed XML throws from LoadXml.
            string strreturn = "";
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading the reply does not fetch external DTDs or entities.
            doc.XmlResolver = null;

            doc.LoadXml(xml);
            string nodename = UnionPay_Xsubs(xpathChiefComplaint, '/', 3);
            if (xml.IndexOf(nodename) > 0)
            {
                strreturn = doc.SelectSingleNode(xpathChiefComplaint).InnerText;
            }

            return strreturn;

        }


        public static string UrlEncode(string temp, System.Text.Encoding encoding)
        {
            // Encodes one character at a time with HttpUtility.UrlEncode. Characters that come
            // back unchanged are kept, and escapes are upper-cased. For example, "/" becomes "%2F"
            // instead of "%2f", and a space becomes "+".
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < temp.Length; i++)
            {
                string t = temp[i].ToString();
                string k;
                k = HttpUtility.UrlEncode(t, encoding);
                if (t == k)
                {
                    builder.Append(t);
                }
                else
                {
                    builder.Append(k.ToUpper());
                }
            }
            return builder.ToString();
        }



        public static string GetPageRequest(string posturl, string postData)
        {
            // POSTs the body as application/xml with a timeout argument of 20000. If HttpByC
            // reports an error through exceptionMsg, that text is returned in place of the reply,
            // so callers can only tell the two apart by inspecting the content.
            string strreturn;
            string exceptionMsg = "";
            strreturn = Km_HttpHelper.HttpByC("POST", posturl, "application/xml", 20000, postData, ref exceptionMsg);
            if (exceptionMsg != "")
            {
                return exceptionMsg;
            }
            return strreturn;
        }

        /// <summary>
        /// 人工处理交易结果确认
        /// </summary>
        /// <param name="order_no"></param>
        /// <param name="ErrMsg"></param>
        private int CheckOrder(string order_no, string trade_type, string ErrMsg)
        {
            // Shows the cashier a modal dialog with ErrMsg and acts on Union_Result. On
            // confirmation it writes a receipt with order_no on the flow-number line and the
            // dialog's Union_OrderNo on the platform order line. It then sets CardNo to "人工确认"
            // plus that number and returns 1. Otherwise it sets a failure message and returns -1.
            FrmEndOrderByCasher frmEndOrderByCasher = new FrmEndOrderByCasher(ErrMsg);
            frmEndOrderByCasher.ShowDialog();
            if (frmEndOrderByCasher.Union_Result)
            {
                _auo_param.msg = "交易成功（人工确认）";
                Km_Log.WriteLog("交易成功（人工确认）！", "");

                string tempPrintFile = Km_Log.AppDir + @"\kmprintfile.txt";
                this.WritePrintFile(tempPrintFile, order_no, _auo_param.OperNo, System.DateTime.Now.ToString("yyyyMMddHHmmss"), _auo_param.SaleMoney.ToString(), trade_type, frmEndOrderByCasher.Union_OrderNo, "", "");
                if (System.IO.File.Exists(tempPrintFile))
                {
                    _auo_param.PrintFile = tempPrintFile;
                }

                _auo_param.CardNo = "人工确认" + frmEndOrderByCasher.Union_OrderNo;
                return 1;
            }
            else
            {
                _auo_param.msg = "交易失败:人工确认交易结果失败！";
                return -1;
            }

        }
    }
}
