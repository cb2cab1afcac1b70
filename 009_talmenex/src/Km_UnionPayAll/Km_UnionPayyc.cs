/*
 * Drives a native payment DLL at a fixed path for four operations: balance query, sale, refund and
 * receipt reprint. Each public override does the same steps in order. It stores the passed
 * parameter in the inherited UnionPayParm field and checks that the DLL file exists. It then
 * serializes a flat string dictionary to JSON and calls BankTrans with a 1024-capacity output
 * buffer, logging both sides. Finally it reads resultCode and resultMessage from the JSON reply.
 * Results go back only through UnionPayParm (msg, CardNo, PayMemo, PrintFile), with 1 for success
 * and -1 otherwise. An inconclusive sale falls back to SearchPay, and SearchPay and refunds fall
 * back to the inherited CheckOrderOverTime.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 邮储MisPos支付
    /// </summary>
    public class Km_UnionPayyc : Km_UnionPayClass
    {
        /// <summary>
        /// 接口dll地址
        /// </summary>
        const string DllPath = "C:\\MisPos\\MisPos.dll";
        /// <summary>
        /// 公共函数，传入json格式的字符串，返回json格式的字符串
        /// </summary>
        /// <param name="InputData">传入参数,json格式,字符串最大长度1024个字节</param>
        /// <param name="OutPutData">返回结果,json格式,字符串最大长度1024个字节</param>
        /// <returns>返回码,0表示调用成功，-1表示调用出错</returns>
        [DllImport(DllPath, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "BankTrans")]
        private static extern int BankTrans(StringBuilder InputData, StringBuilder OutPutData);

        public Km_UnionPayyc()
        {
            // The inherited funType field is given the string "2" here, and nowhere else in this
            // class.
            funType = "2";
        }

        /// <summary> 传入结构体Km_UnionPayParm信息
        /// <return>1-次方法成功，-1-失败需要返回上一步继续操作
        public override int UnionPay_Balance(Km_UnionPayParm auo_param)
        {
            // Everything below reads from and writes to the UnionPayParm field rather than
            // auo_param, so helpers such as SearchPay and WritePosPrintFileExt see the same data.
            UnionPayParm = auo_param;
            // P/Invoke loads the DLL only on the first BankTrans call, so checking the file first
            // returns -1 with a message naming the expected path instead of a load exception
            // caught below.
            if (!File.Exists(DllPath))
            {
                UnionPayParm.msg = "请将银行支付文件放入路径:" + DllPath;
                return -1;
            }
            Dictionary<string, string> dicstr = new Dictionary<string, string>();
            // A balance query sends only the transaction code, with no amount, timestamp or serial
            // number.
            dicstr.Add("transCode", "TXN0028");
            // Both native parameters are mutable ANSI buffers, so the JSON text is wrapped in a
            // StringBuilder.
            StringBuilder inputData = new StringBuilder(Json.ToJson(dicstr));
            // A capacity of 1024 matches the 1024-byte limit stated on BankTrans; the native side
            // writes its JSON reply into this buffer.
            StringBuilder outPutData = new StringBuilder(1024);
            try
            {
                Km_Log.WriteLog("UnionPay_Balance 传入参数:" + inputData, "", null);
                // A nonzero return means the call itself failed, so the output buffer is not
                // parsed in that case.
                int result = BankTrans(inputData, outPutData);
                Km_Log.WriteLog(string.Format("UnionPay_Balance 函数返回值{0} 内容:{1}", result, outPutData), "", null);
                if (result != 0)
                {
                    UnionPayParm.msg = "查余失败:接口调用异常" + result;
                    return -1;
                }
                else
                {
                    // The keys are indexed without null checks, so a reply lacking resultCode or
                    // resultMessage throws on ToString, and the catch below reports the exception
                    // message.
                    JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(outPutData.ToString());
                    string resultCode = jo["resultCode"].ToString();
                    string resultMessage = jo["resultMessage"].ToString();
                    // Only "0000" counts as success; any other code returns -1 with the device's
                    // resultMessage appended.
                    if (resultCode != "0000")
                    {
                        UnionPayParm.msg = "查余失败:"+ resultMessage;
                        return -1;
                    }
                    else
                    {
                        UnionPayParm.msg = "查余成功";
                        return 1;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from parsing or the native call become -1 with the exception text in
                // msg, and are logged.
                UnionPayParm.msg = "余额查询 异常:" + e.Message.ToString();
                Km_Log.WriteLog(UnionPayParm.msg,"",null);
                return -1;
            }
        }
        /// <summary>支付发起
        /// <param name="auo_param">传入Km_UnionPayParm参数</param>
        /// <return>1-次方法成功，-1-失败需要返回上一步继续操作
        public override int UnionPay_Sale(Km_UnionPayParm auo_param)
        {
            UnionPayParm = auo_param;
            if (!File.Exists(DllPath))
            {
                UnionPayParm.msg = "请将银行支付文件放入路径:" + DllPath;
                return -1;
            }
            // strNo identifies this sale in three places: it is sent as serialNo, compared with
            // the echoed serialNo, and passed to SearchPay as the original serial if the result is
            // inconclusive.
            string strNo = NewPayOrderNo(0);
            bool ispay = true;//加载是扫码还是刷卡切换
            // MobilePay is parsed as an integer outside the try block, so a non-numeric value
            // throws to the caller. Values of 2 or more show the choice dialog, and lower values
            // go straight to card.
            if (int.Parse(UnionPayParm.MobilePay)>=2)
            {
                List<string> ls = new List<string>();
                ls.Add("刷卡交易");
                ls.Add("扫码交易");
                // The dialog preselects the scan option. ispay becomes false only when Returns
                // equals "扫码交易" exactly, so any other returned value keeps the card path.
                Km_UnionPayway3 frm = new Km_UnionPayway3("交易类型选择", ls, "扫码交易");
                frm.ShowDialog();
                string select = frm.Returns;
                Km_Log.WriteLog("选择:" + select,"",null);
                if (select== "扫码交易")
                {
                    ispay = false;
                }
            }
            Dictionary<string, string> dicstr = new Dictionary<string, string>();
            // Card sends TXN0001 and scan sends TXN0003; both carry the same timestamp, serial and
            // amount fields.
            if (ispay)
            {
                dicstr.Add("transCode", "TXN0001");
            }
            else
            {
                dicstr.Add("transCode", "TXN0003");
            }
            // datestr is kept in a variable because SearchPay sends it as orderDate, so the query
            // names the same timestamp as this request.
            string datestr = DateTime.Now.ToString("yyyyMMddHHmmss");
            dicstr.Add("transData", datestr);
            dicstr.Add("serialNo", strNo);
            // The amount uses decimal-agnostic default ToString formatting under the current
            // culture, e.g. 12.5 is sent as "12.5".
            dicstr.Add("amount", UnionPayParm.SaleMoney.ToString());
            try
            {
                StringBuilder inputData = new StringBuilder(Json.ToJson(dicstr));
                StringBuilder outPutData = new StringBuilder(1024);
                Km_Log.WriteLog("UnionPay_Sale 传入参数:" + inputData, "", null);
                int result = BankTrans(inputData, outPutData);
                Km_Log.WriteLog(string.Format("UnionPay_Sale 函数返回值{0} 内容:{1}", result, outPutData), "", null);
                if (result != 0)
                {
                    UnionPayParm.msg = "支付失败:接口调用异常" + result;
                    return -1;
                }
                else
                {
                    JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(outPutData.ToString());
                    string resultCode = jo["resultCode"].ToString();
                    string resultMessage = jo["resultMessage"].ToString();
                    if (resultCode=="0000")
                    {
                        string orderno = jo["orderNo"].ToString();
                        string serialNO = jo["serialNo"]?.ToString();
                        // Success is accepted only when the reply echoes this sale's serial
                        // number. A missing or different serialNo gives -1, so a reply for another
                        // transaction is not recorded as this payment.
                        if ( !string.IsNullOrEmpty(serialNO)&& serialNO==strNo)
                        {
                            // CardNo receives the device's orderNo rather than a card number.
                            UnionPayParm.CardNo = orderno;
                            // GetPayMemo turns payType into a label, e.g. "001" gives 微信. An
                            // unknown code gives an empty string, and a missing payType throws
                            // into the catch.
                            UnionPayParm.PayMemo = GetPayMemo(jo["payType"].ToString());
                            return 1;
                        }
                        else
                        {
                            UnionPayParm.msg = "支付异常，返回订单号非本单单号，请重新支付";
                            Km_Log.WriteLog(UnionPayParm.msg, "", null);
                            return -1;
                        }
                    }
                    else if (resultCode == "0020" || resultCode == "0030")
                    {
                        //超时需调用交易查询
                        return SearchPay(strNo, datestr);
                    }
                    else
                    {
                        // Any code other than success or the two query-triggering codes is a
                        // definite failure, reported with resultMessage.
                        UnionPayParm.msg = "支付失败:" + resultMessage;
                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                UnionPayParm.msg = "支付异常，描述:" + e.Message;
                Km_Log.WriteLog(UnionPayParm.msg, "", null);
                return -1;
            }
        }
        /// <summary>
        /// 交易查询
        /// </summary>
        /// <param name="serialNo"></param>
        /// <param name="datestr"></param>
        /// <returns>1-成功 -1-失败</returns>
        private int SearchPay(string serialNo,string datestr)
        {
            // Asks the device for the outcome of the sale identified by serialNo and datestr, then
            // applies the same acceptance rules as UnionPay_Sale.
            Km_Log.WriteLog("进行交易查询", "", null);
            Dictionary<string, string> dicstr = new Dictionary<string, string>();
            dicstr.Add("transCode", "TXN0010");
            dicstr.Add("transData", DateTime.Now.ToString("yyyyMMddHHmmss"));
            // The query gets its own fresh serial number, while the sale being checked goes in
            // origSerialNo.
            dicstr.Add("serialNo", NewPayOrderNo(0));
            dicstr.Add("origSerialNo", serialNo);
            dicstr.Add("orderDate", datestr);
            try
            {
                StringBuilder inputData = new StringBuilder(Json.ToJson(dicstr));
                StringBuilder outPutData = new StringBuilder(1024);
                Km_Log.WriteLog("SearchPay 传入参数:" + inputData, "", null);
                int result = BankTrans(inputData, outPutData);
                Km_Log.WriteLog(string.Format("SearchPay 函数返回值{0} 内容:{1}", result, outPutData), "", null);
                if (result != 0)
                {
                    // If the query call itself fails, the inherited CheckOrderOverTime resolves
                    // the outcome; it gets the sale's serial, a sale label and a
                    // manual-confirmation message, and its return value becomes this method's
                    // result.
                    return CheckOrderOverTime(serialNo, "消费/SALE", "交易发生错误，请手工确认交易结果！", "");
                }
                else
                {
                    JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(outPutData.ToString());
                    string resultCode = jo["resultCode"].ToString();
                    string resultMessage = jo["resultMessage"].ToString();
                    if (resultCode == "0000")
                    {
                        string orderno = jo["orderNo"].ToString();
                        string serialNO = jo["serialNo"]?.ToString();
                        // The echoed serialNo is compared with the original sale's number passed
                        // in, not with the fresh query number generated above.
                        if (!string.IsNullOrEmpty(serialNO) && serialNO == serialNo)
                        {
                            UnionPayParm.CardNo = orderno;
                            UnionPayParm.PayMemo = GetPayMemo(jo["payType"].ToString());
                            return 1;
                        }
                        else
                        {
                            UnionPayParm.msg = "支付异常，返回订单号非本单单号，请重新支付";
                            Km_Log.WriteLog(UnionPayParm.msg, "", null);
                            return -1;
                        }
                    }
                    else if (resultCode == "0020" || resultCode == "0030")
                    {
                        // A second inconclusive code goes to CheckOrderOverTime instead of
                        // querying again, so each sale triggers at most one query.
                        return CheckOrderOverTime(serialNo, "消费/SALE", "交易发生错误，请手工确认交易结果！", "");
                    }
                    else
                    {
                        // Other codes are final failures, reported with the device's message.
                        UnionPayParm.msg = "支付失败:" + resultMessage;
                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                UnionPayParm.msg = "支付异常，描述:" + e.Message;
                Km_Log.WriteLog(UnionPayParm.msg, "", null);
                return -1;
            }
        }
        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns>1-成功 -1-失败</returns>
        public override int UnionPay_Return(Km_UnionPayParm auo_param)
        {
            UnionPayParm = auo_param;
            if (!File.Exists(DllPath))
            {
                UnionPayParm.msg = "请将银行支付文件放入路径:" + DllPath;
                return -1;
            }
            // The dialog collects the original order number. An empty or all-whitespace entry
            // becomes "" after Trim and cancels with -1 before any DLL call.
            Km_UnionPaywayInfo fe = new Km_UnionPaywayInfo("N");
            fe.ShowDialog();
            string orderno = fe.Returns.Trim();
            if (orderno == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }
            // The refund gets its own new serial number, which is also what CheckOrderOverTime
            // receives on an inconclusive reply.
            string strNo = NewPayOrderNo(0);
            Dictionary<string, string> dicstr = new Dictionary<string, string>();
            dicstr.Add("transCode", "TXN0009");
            dicstr.Add("transData", DateTime.Now.ToString("yyyyMMddHHmmss"));
            dicstr.Add("serialNo", strNo);
            // The refund amount comes from SaleMoney, the same field a sale sends, alongside the
            // operator-entered origOrderNo.
            dicstr.Add("amount", UnionPayParm.SaleMoney.ToString());
            dicstr.Add("origOrderNo", orderno);
            try
            {
                StringBuilder inputData = new StringBuilder(Json.ToJson(dicstr));
                StringBuilder outPutData = new StringBuilder(1024);
                Km_Log.WriteLog("UnionPay_Return 传入参数:" + inputData, "", null);
                int result = BankTrans(inputData, outPutData);
                Km_Log.WriteLog(string.Format("UnionPay_Return 函数返回值{0} 内容:{1}", result, outPutData), "", null);
                if (result != 0)
                {
                    UnionPayParm.msg = "退款失败:接口调用异常" + result;
                    return -1;
                }
                else
                {
                    JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(outPutData.ToString());
                    string resultCode = jo["resultCode"].ToString();
                    string resultMessage = jo["resultMessage"].ToString();
                    if (resultCode == "0000")
                    {
                        // On success CardNo is overwritten with the refund's orderNo. Unlike a
                        // sale, the echoed serialNo is not compared, and PayMemo is left
                        // unchanged.
                        UnionPayParm.CardNo = jo["orderNo"].ToString();
                        return 1;
                    }
                    else if(resultCode == "0020" || resultCode == "0030")
                    {
                        // Inconclusive refund codes go straight to CheckOrderOverTime with a
                        // refund label, with no query step.
                        return CheckOrderOverTime(strNo, "退款/RETURN", "退款发生错误，请手工确认交易结果！", "");
                    }
                    else
                    {
                        UnionPayParm.msg = "退款失败:" + resultMessage;
                        return -1;
                    }
                }
            }
            catch (Exception e)
            {
                UnionPayParm.msg = "退款异常，描述:" + e.Message;
                Km_Log.WriteLog(UnionPayParm.msg, "", null);
                return -1;
            }
        }
        /// <summary>
        /// 重打印
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns>1-成功 -1-失败</returns>
        public override int UnionPay_Reprint(Km_UnionPayParm auo_param)
        {
            UnionPayParm = auo_param;
            if (!File.Exists(DllPath))
            {
                UnionPayParm.msg = "请将银行支付文件放入路径:" + DllPath;
                return -1;
            }
            Dictionary<string, string> dicstr = new Dictionary<string, string>();
            // Reprint sends only a code and a timestamp, so the request names no specific
            // transaction.
            dicstr.Add("transCode", "TXN1001");
            dicstr.Add("transData", DateTime.Now.ToString("yyyyMMddHHmmss"));
            try
            {
                StringBuilder inputData = new StringBuilder(Json.ToJson(dicstr));
                StringBuilder outPutData = new StringBuilder(1024);
                Km_Log.WriteLog("UnionPay_Reprint 传入参数:" + inputData, "", null);
                int result = BankTrans(inputData, outPutData);
                Km_Log.WriteLog(string.Format("UnionPay_Reprint 函数返回值{0} 内容:{1}", result, outPutData), "", null);
                if (result != 0)
                {
                    UnionPayParm.msg = "重打印失败:接口调用异常" + result;
                    return -1;
                }
                else
                {
                    JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(outPutData.ToString());
                    string resultCode = jo["resultCode"].ToString();
                    string resultMessage = jo["resultMessage"].ToString();
                    if (resultCode != "0000")
                    {
                        UnionPayParm.msg = "重打印失败:"+ resultMessage;
                        return -1;
                    }
                    else
                    {
                        // Success is only "0000"; the outcome is reported through msg in both
                        // branches.
                        UnionPayParm.msg = "重打印完成!";
                        return 1;
                    }
                }
            }
            catch (Exception e)
            {
                UnionPayParm.msg = "重打印异常，描述:" + e.Message;
                Km_Log.WriteLog(UnionPayParm.msg, "", null);
                return -1;
            }
        }

        /// <summary>
        /// 生成签购单文件
        /// </summary>
        /// <param name="trade_type"></param>
        /// <param name="seriaNo"></param>
        /// <param name="CardNo"></param>
        /// <param name="Date"></param>
        public void WritePosPrintFileExt(string trade_type, string seriaNo, string CardNo, string Date)
        {
            // Builds a plain-text receipt from UnionPayParm and the arguments, so that field must
            // already be set by a public operation. The printed time is the moment of writing, not
            // the transaction time.
            string datetime = DateTime.Now.ToString("yyyyMMddHHmmss");
            string OperNo = UnionPayParm.OperNo;
            string SaleMoney = UnionPayParm.SaleMoney.ToString();
            StringBuilder printContent = new StringBuilder();
            printContent.Append("           POS签购单           \r\n");
            printContent.Append("-------------------------------\r\n");
            printContent.Append("凭证号: " + seriaNo + "  操作员号: " + OperNo + "\r\n");
            // The card and expiry lines are added only when non-empty, so callers can pass null or
            // "" to omit them.
            if (!string.IsNullOrEmpty(CardNo))
            {
                printContent.Append("交易卡号: " + CardNo + "\r\n");
            }
            if (!string.IsNullOrEmpty(Date))
            {
                printContent.Append("有效期: " + Date + "\r\n");
            }            
            printContent.Append("日期时间: " + datetime + "\r\n");
            printContent.Append("金额: RMB " + SaleMoney + "\r\n");
            printContent.Append("交易类型: " + trade_type + "\r\n");
            printContent.Append("-------------------------------\r\n");
            printContent.Append("            仅供参考             \r\n");

            // Encoding.Default depends on the runtime and system settings, so the bytes of the
            // Chinese text follow the machine's default encoding.
            byte[] arr = Encoding.Default.GetBytes(printContent.ToString());

            // FileMode.Create replaces any previous receipt at PosFilePath instead of appending to
            // it.
            FileStream fs1 = new FileStream(PosFilePath, FileMode.Create, FileAccess.Write);
            fs1.Write(arr, 0, arr.Length);
            fs1.Close();
            // PrintFile is set only when the file exists after writing; otherwise its previous
            // value stays in place.
            if (File.Exists(PosFilePath))
            {
                UnionPayParm.PrintFile = PosFilePath;
            }
        }
        /// <summary>
        /// Maps the device's three-digit payType to a Chinese label. Only the five listed codes
        /// have labels, and any other value returns an empty string without throwing.
        /// </summary>
        private string GetPayMemo(string paytype)
        {
            string payMemo = "";
            switch (paytype)
            {
                case "000":
                    payMemo = "银行卡";
                    break;
                case "001":
                    payMemo = "微信";
                    break;
                case "002":
                    payMemo = "支付宝";
                    break;
                case "003":
                    payMemo = "银联";
                    break;
                case "004":
                    payMemo = "数币";
                    break;
            }
            return payMemo;
        }
        /// <summary>
        /// 当前支付方式
        /// </summary>
        public static string UnionType = "YC:邮储MisPos收单接口2*Km_UnionPayyc";
    }
}
