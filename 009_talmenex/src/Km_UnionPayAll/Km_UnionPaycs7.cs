/*
 * Runs scan-code sale, refund and status-query transactions against an HTTP payment interface
 * configured in the UNIONPAY section of kmjxc.ini. Each transaction builds a query string with the
 * request date and time and provCode. It packs a JSON body, prefixed with "0004", as GBK bytes in
 * Base64, signs selected fields with the RSA public key, and sends it all through HttpPost. The
 * reply is XML whose respCode must be "0000" before its Base64 recvPackage is decoded; the inner
 * respcode "00" returns 1, "NP" returns 0 (unknown) and anything else -1. UnionPay_ParmGet must
 * run first to fill url, provCode, countno and the key texts, which the search methods use without
 * reloading. On an unknown result the detail methods record the serial in the PayParameter so the
 * matching search method can query it later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using talmenex.Helper;
using System.Security.Cryptography;
using Org.BouncyCastle.Security;
using System.IO;
using System.Net;
using Org.BouncyCastle.Crypto;
using static talmenex.Km_UnionCommon;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Overrides the Km_UnionPayClass entry points Pay_Detail, Pay_Search, Return_Detail,
    /// Return_Search and UnionPay_ParmSet; their own branches return 1 for success, 0 for an
    /// unknown result and -1 for failure or cancel.
    /// </summary>
    public class Km_UnionPaycs7 : Km_UnionPayClass
    {
        /// <summary>
        /// Static descriptor string; the part after the asterisk matches this class name.
        /// </summary>
        public static string UnionType = "CS7:农行创识API接口*Km_UnionPaycs7";
        /// <summary>
        /// kmjxc.ini in the application start-up folder; Ini reads it and the settings dialog is
        /// given the same path, so both work on one file.
        /// </summary>
        public static string IniFileStr = Application.StartupPath + @"\kmjxc.ini";
        Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(IniFileStr);
        /// <summary>
        /// Filled by UnionPay_ParmGet and UnionPay_ParmSet; any trailing slash is removed by
        /// UnionPay_ParmGet because requests are built as url + "?" + query.
        /// </summary>
        private string url = string.Empty;//接口地址

        private string provCode = string.Empty;
        private string countno = string.Empty;
        /// <summary>
        /// priKey and pubKey hold the text read from the key files, not the file paths stored in
        /// the ini.
        /// </summary>
        private string priKey = string.Empty;
        private string pubKey = string.Empty;

        public Km_UnionPaycs7()
        {
            // str_name labels and str_ini keys are paired by index for the settings dialog, so
            // both arrays must keep the same length and order; index 3 is the public key and index
            // 4 the private key in both.
            funType = "5";
            str_name = new string[5] { "接口地址", "省市代码", "款台号", "公钥路径", "私钥路径" };
            str_ini = new string[5] { "cs7_url", "cs7_provCode", "cs7_countno", "cs7_pubKey","cs7_priKey" };
            str_memo = "";
        }

       
        public override int Pay_Detail(PayParameter payparm) //消费
        {
            // Loads configuration and key texts; its only -1 path sets UnionPayParm.msg, while a
            // missing key file throws out of it instead.
            if (UnionPay_ParmGet() != 1)
            {
                return -1;
            }
            string authCode = string.Empty;
            //调用扫码窗口
            Km_UnionPaywayInfo ptype = new Km_UnionPaywayInfo("N");
            // The modal dialog returns the scanned payment code in Returns; an empty or
            // whitespace-only value after Trim is treated as a cancel.
            ptype.ShowDialog();
            authCode = ptype.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码支付操作！"; 
                return -1;
            }
            //生成流水号
            string terminal_serialno = NewPayOrderNo(1);

            // Formats the amount with exactly two decimals, e.g. 12.5 becomes "12.50"; the same
            // string goes into both the body and the signature, so they must match.
            string amt = Convert.ToDecimal(UnionPayParm.SaleMoney).ToString("0.00"); 
            //获取请求时间
            string reqtime = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo);

            // reqtime is 14 characters: Substring(0,8) gives the yyyyMMdd date and Substring(8)
            // the HHmmss time. provCode is sent both as provCode and as srcAreaCode.
            string reqheader = "os=others" +
                 "&appVersion=1.0.4" + "&reqDate=" + reqtime.Substring(0,8) + "&reqTime=" + reqtime.Substring(8) +
                 "&provCode=" + provCode + "&srcAreaCode=" + provCode + "&accessType=socket";

            Dictionary<string, object> payparam = new Dictionary<string, object>();
            payparam.Add("paymode", "2");
            payparam.Add("transtype", "1");
            payparam.Add("countno", countno);
            payparam.Add("terminal_serialno", terminal_serialno);
            payparam.Add("amount", amt);
            payparam.Add("auth_code", authCode);

            //签名信息： rsaEncrypt（transtype+ amount+ terminal_serialno）
            string macdata = rsaEncrypt("1" + amt.ToString() + terminal_serialno,pubKey);
            payparam.Add("macdata", macdata);

            // The body is "0004" followed by the JSON of payparam, encoded as GBK and then Base64,
            // and it is appended to the query string, so the POST body itself stays empty.
            reqheader += "&packetType=base64&sendPackage=" + Convert.ToBase64String(Encoding.GetEncoding("GBK").GetBytes("0004" + Json.ToJson(payparam)));

            string rs = HttpPost(url + "?" + reqheader,"");
            // AuthByOper means the send failed without a clear result, so the outcome is checked
            // with CheckOrderOverTime on this serial. RequestError means the connection closed
            // while sending and is reported as a failure.
            if (rs == "AuthByOper")
            {
                return CheckOrderOverTime(terminal_serialno, "消费/SALE",
                          "交易发生错误，请手工确认交易结果！",
                         "");
            }
            else if (rs == "RequestError")
            { //解决''基础连接已经关闭: 发送时发生错误'两次交易时间间隔短导致请求异常问题
                return -1;
            }
            try
            {
                // formartResult throws if the reply is not XML with a body root, and a missing
                // respCode or recvPackage key makes the indexer throw; both end in the catch below
                // with -1.
                Dictionary<string, string> resdata = formartResult(rs.ToString());
                if (resdata["respCode"] != null)
                {

                    // respCode is the envelope status; only "0000" lets the inner package be
                    // decoded.
                    if (resdata["respCode"].ToString().ToUpper() != "0000")
                    {

                        UnionPayParm.msg = "交易失败，接口返回信息："+"["+resdata["respCode"].ToString() + "]" + resdata["respExplain"].ToString();
                        Km_Log.WriteLog("cs7.Pay_Detail " + UnionPayParm.msg, "", null);
                        return -1;

                    }

                    // Reverses the request packing: Base64 to GBK text, then Substring(4) drops
                    // the four-character prefix ahead of the JSON.
                    string recvPackage = Encoding.GetEncoding("GBK").GetString(Convert.FromBase64String(resdata["recvPackage"].ToString())).Substring(4); ;
                    JObject jo = JsonConvert.DeserializeObject<JObject>(recvPackage);
                    Km_Log.WriteLog("解码后的recvPackage：" + recvPackage,"",null);
                    // ToUpper makes the comparison with "00" and "NP" case-insensitive; a missing
                    // respcode field throws and is reported by the catch.
                    string resp_code = jo["respcode"].ToString().ToUpper();

                   
                    if (resp_code == "00") //成功
                    {
                        UnionPayParm.msg= "消费成功"; 
                        // The interface's orderid is kept in UnionPayParm.CardNo.
                        UnionPayParm.CardNo = jo["orderid"].ToString();
                        if (jo["channelno"] != null)
                        {
                            // channelno is optional; when present it is mapped to a wallet name
                            // for PayMemo.
                            UnionPayParm.PayMemo = GetPayTypeInfo(jo["channelno"].ToString());
                        }
                        Km_Log.WriteLog("cs7.Pay_Detail 消费成功！ 交易单号:" + UnionPayParm.CardNo,"",null);
                        return 1;
                       
                    }
                    else if (resp_code == "NP")//未知
                    {
                        // On an unknown result the serial and NumPayType.Pay are stored in payparm
                        // and 0 is returned, so a caller can query it with Pay_Search, which reads
                        // payparm.OrderNo.
                        payparm.OrderNo = terminal_serialno;
                        payparm.PayType = NumPayType.Pay;
                        return 0;
                    }
                    else
                    {
                        // The result field must exist here; if it is absent, ToString throws and
                        // the catch reports a parsing error instead.
                        UnionPayParm.msg = "交易失败! 返回信息："+"["+ resp_code + "]" + jo["result"].ToString(); 
                        Km_Log.WriteLog("cs7.Pay_Detail " + UnionPayParm.msg, "", null);
                        return -1; 
                    }

                }
                else
                {
                    UnionPayParm.msg= "交易失败! 交易结果返回异常"; 
                    Km_Log.WriteLog("cs7.Pay_Detail " + UnionPayParm.msg, "", null);
                    return -1; 
                }
            }
            catch (Exception ex)
            {
                UnionPayParm.msg= "交易结果解析异常:"+ex.Message;
                Km_Log.WriteLog("cs7.Pay_Detail " + UnionPayParm.msg, "", null);
                return -1; 
            }
        }

        /// <summary>
        /// Queries an earlier transaction by payparm.OrderNo with transtype 5. It does not call
        /// UnionPay_ParmGet, so url, provCode, countno and pubKey must already be loaded on this
        /// instance.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {

            NewPayOrderNo(1);
           
                
             //获取请求时间
            string reqtime = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo);

            string reqheader = "os=others" +
                 "&appVersion=1.0.4" + "&reqDate=" + reqtime.Substring(0,8) + "&reqTime=" + reqtime.Substring(8) +
                 "&provCode=" + provCode + "&srcAreaCode=" + provCode + "&accessType=socket";
            Dictionary<string, object> payparam = new Dictionary<string, object>();
            payparam.Add("paymode", "2");
            payparam.Add("transtype", "5");
            payparam.Add("countno", countno);
            // Sends the caller's serial, not a new one, so the interface looks up the earlier
            // transaction.
            payparam.Add("terminal_serialno", payparm.OrderNo);
            //签名信息： rsaEncrypt（transtype+ amount+ terminal_serialno）
            string macdata = rsaEncrypt("50.00" + payparm.OrderNo,pubKey);
            payparam.Add("macdata", macdata);

            reqheader += "&packetType=base64&sendPackage=" + Convert.ToBase64String(Encoding.GetEncoding("GBK").GetBytes("0004" + Json.ToJson(payparam)));

            string rs = HttpPost(url + "?" + reqheader,"");
            // Here both transport sentinels return 0, leaving the result unknown so the query can
            // be repeated.
            if (rs == "AuthByOper" || rs == "RequestError")
            {
                return 0;
            }
            try
            {
                Dictionary<string, string> resdata = formartResult(rs.ToString());
                if (resdata["respCode"] != null)
                {
                    if (resdata["respCode"].ToString().ToUpper() != "0000")
                    {
                        UnionPayParm.msg = "交易失败，接口返回信息：" + "[" + resdata["respCode"].ToString() + "]" + resdata["respExplain"].ToString();
                        Km_Log.WriteLog("cs7.Pay_Search " + UnionPayParm.msg, "", null);
                        return -1;

                    }

                    string recvPackage = Encoding.GetEncoding("GBK").GetString(Convert.FromBase64String(resdata["recvPackage"].ToString())).Substring(4); ;
                    JObject jo = JsonConvert.DeserializeObject<JObject>(recvPackage);
                    Km_Log.WriteLog("解码后的recvPackage：" + recvPackage, "", null);
                    string resp_code = jo["respcode"].ToString().ToUpper();


                    if (resp_code == "00") //成功
                    {
                        // A successful query reports the same message, CardNo and PayMemo as the
                        // success branch of Pay_Detail.
                        UnionPayParm.msg = "消费成功"; 
                        UnionPayParm.CardNo = jo["orderid"].ToString();
                        if (jo["channelno"] != null)
                        {
                            UnionPayParm.PayMemo = GetPayTypeInfo(jo["channelno"].ToString());
                        }
                        Km_Log.WriteLog("cs7.Pay_Search 消费成功！ 交易单号:" + UnionPayParm.CardNo, "", null);
                        return 1;

                    }
                    else if (resp_code == "NP")//未知
                    {
                        // Still pending: returns 0 without changing msg.
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg ="交易失败! 返回信息："+"["+ resp_code + "]" + jo["result"].ToString(); 
                        Km_Log.WriteLog("cs7.Pay_Search " + UnionPayParm.msg, "", null);
                        return -1; 
                    }

                }
                else
                {
                    UnionPayParm.msg = "交易失败! 交易结果返回异常"; 
                    Km_Log.WriteLog("cs7.Pay_Search " + UnionPayParm.msg, "", null);
                    return -1; 
                }
            }
            catch (Exception ex)
            {
               UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("cs7.Pay_Search " + UnionPayParm.msg, "", null);
                return -1; 
            }
        }  
        /// <summary>
        /// Refunds against an original order number entered by the operator, using transtype 3 and
        /// a newly generated serial.
        /// </summary>
        public override int Return_Detail(PayParameter payparm) //退货
        {
            if (UnionPay_ParmGet() != 1)
            {
                return -1;
            }
            string OrderID = string.Empty;

            UnionPayParm.RetType = "退货";
            //原交易订单号_40
            Km_UnionRetMemoBankForm_new returnform = new Km_UnionRetMemoBankForm_new(UnionPayParm, "原交易订单号_40", "");
            // The dialog supplies OrgSerialNo and signals confirmation with Returns == "1"; any
            // other value cancels.
            returnform.ShowDialog();
            OrderID = returnform.OrgSerialNo;
            if (returnform.Returns != "1")
            {
                UnionPayParm.msg = "取消退货操作";
                return -1;
            }
            string orderNo = OrderID;
            //生成流水号
            string terminal_serialno = NewPayOrderNo(1);

            // The refund amount comes from UnionPayParm.SaleMoney in the same two-decimal form as
            // a sale.
            string amt = Convert.ToDecimal(UnionPayParm.SaleMoney).ToString("0.00"); 
            //获取请求时间
            string reqtime = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo);

            string reqheader = "os=others" +
                 "&appVersion=1.0.4" + "&reqDate=" + reqtime.Substring(0,8) + "&reqTime=" + reqtime.Substring(8) +
                 "&provCode=" + provCode + "&srcAreaCode=" + provCode + "&accessType=socket";

            Dictionary<string, object> payparam = new Dictionary<string, object>();
            payparam.Add("paymode", "2");
            payparam.Add("transtype", "3");
            payparam.Add("countno", countno);
            payparam.Add("terminal_serialno", terminal_serialno);
            payparam.Add("amount", amt);
            // orderid carries the original order number, but the signature covers only transtype,
            // amount and the new serial, e.g. "312.50S".
            payparam.Add("orderid", orderNo);
            //签名信息： rsaEncrypt（transtype+ amount+ terminal_serialno）
            string macdata = rsaEncrypt("3" + amt.ToString() + terminal_serialno,pubKey);
            payparam.Add("macdata", macdata);

            reqheader += "&packetType=base64&sendPackage=" + Convert.ToBase64String(Encoding.GetEncoding("GBK").GetBytes("0004" + Json.ToJson(payparam)));

            string rs = HttpPost(url + "?" + reqheader,"");
            if (rs == "AuthByOper")
            {
                // Same handling as the sale: an uncertain send is checked with the new refund
                // serial.
                return CheckOrderOverTime(terminal_serialno, "退货/RETURN",
                          "交易发生错误，请手工确认交易结果！",
                         "");
            }
            else if (rs == "RequestError")
            { //解决''基础连接已经关闭: 发送时发生错误'两次交易时间间隔短导致请求异常问题
                return -1;
            }
            try
            {
                Dictionary<string, string> resdata = formartResult(rs.ToString());
                if (resdata["respCode"] != null)
                {
                    if (resdata["respCode"].ToString().ToUpper() != "0000")
                    {
                        UnionPayParm.msg = "交易失败，接口返回信息：" + "[" + resdata["respCode"].ToString() + "]" + resdata["respExplain"].ToString();
                        Km_Log.WriteLog("cs7.Return_Detail " + UnionPayParm.msg, "", null);
                        return -1;

                    }

                    string recvPackage = Encoding.GetEncoding("GBK").GetString(Convert.FromBase64String(resdata["recvPackage"].ToString())).Substring(4); ;
                    JObject jo = JsonConvert.DeserializeObject<JObject>(recvPackage);
                    Km_Log.WriteLog("解码后的recvPackage：" + recvPackage,"",null);
                    string resp_code = jo["respcode"].ToString().ToUpper();


                    if (resp_code == "00") //成功
                    {
                        UnionPayParm.msg = "退货成功"; 
                        if (jo["channelno"] != null)
                        {
                            UnionPayParm.PayMemo = GetPayTypeInfo(jo["channelno"].ToString());
                        }
                        Km_Log.WriteLog("cs7.Return_Detail 退货成功！","",null);
                        return 1;

                    }
                    else if (resp_code == "NP")//未知
                    {
                        // Records the refund serial with NumPayType.Return so Return_Search can
                        // query it.
                        payparm.OrderNo = terminal_serialno;
                        payparm.PayType = NumPayType.Return;
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg ="退货失败! 返回信息："+"["+ resp_code + "]" + jo["result"].ToString(); 
                        Km_Log.WriteLog("cs7.Return_Detail " + UnionPayParm.msg, "", null);
                        return -1; 
                    }

                }
                else
                {
                    UnionPayParm.msg = "交易失败! 交易结果返回异常"; 
                    Km_Log.WriteLog("cs7.Return_Detail " + UnionPayParm.msg, "", null);
                    return -1; 
                }
            }
            catch (Exception ex)
            {
              UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("cs7.Return_Detail " + UnionPayParm.msg, "", null);
                return -1; 
            }

        }

        /// <summary>
        /// Sends the same transtype 5 query as Pay_Search and needs the same preloaded fields; only
        /// the messages and log tag differ, and success here does not set CardNo.
        /// </summary>
        public override int Return_Search(PayParameter payparm) //退货
        { //同pay_search
            NewPayOrderNo(1);
          
           
            //获取请求时间
            string reqtime = DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.DateTimeFormatInfo.InvariantInfo);

            string reqheader = "os=others" +
                 "&appVersion=1.0.4" + "&reqDate=" + reqtime.Substring(0,8) + "&reqTime=" + reqtime.Substring(8) +
                 "&provCode=" + provCode + "&srcAreaCode=" + provCode + "&accessType=socket";
            Dictionary<string, object> payparam = new Dictionary<string, object>();
            payparam.Add("paymode", "2");
            payparam.Add("transtype", "5");
            payparam.Add("countno", countno);
            payparam.Add("terminal_serialno", payparm.OrderNo);
            //签名信息： rsaEncrypt（transtype+ amount+ terminal_serialno）
            string macdata = rsaEncrypt("50.00" + payparm.OrderNo,pubKey);
            payparam.Add("macdata", macdata);

            reqheader += "&packetType=base64&sendPackage=" + Convert.ToBase64String(Encoding.GetEncoding("GBK").GetBytes("0004" + Json.ToJson(payparam)));

            string rs = HttpPost(url + "?" + reqheader,"");
            if (rs == "AuthByOper" || rs == "RequestError")
            {
                return 0;
            }
            try
            {
                Dictionary<string, string> resdata = formartResult(rs.ToString());

                if (resdata["respCode"] != null)
                {
                    if (resdata["respCode"].ToString().ToUpper() != "0000")
                    {
                        UnionPayParm.msg = "交易失败，接口返回信息：" + "[" + resdata["respCode"].ToString() + "]" + resdata["respExplain"].ToString();
                        Km_Log.WriteLog("cs7.Return_Search " + UnionPayParm.msg, "", null);
                        return -1;

                    }

                    string recvPackage = Encoding.GetEncoding("GBK").GetString(Convert.FromBase64String(resdata["recvPackage"].ToString())).Substring(4); ;
                    JObject jo = JsonConvert.DeserializeObject<JObject>(recvPackage);
                    Km_Log.WriteLog("解码后的recvPackage：" + recvPackage, "", null);
                    string resp_code = jo["respcode"].ToString().ToUpper();


                    if (resp_code == "00") //成功
                    {
                        UnionPayParm.msg = "退货成功";
                        if (jo["channelno"] != null)
                        {
                            UnionPayParm.PayMemo = GetPayTypeInfo(jo["channelno"].ToString());
                        }
                        Km_Log.WriteLog("cs7.Return_Search 退货成功！", "", null);
                        return 1;

                    }
                    else if (resp_code == "NP")//未知
                    {
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "交易失败! 返回信息："+"["+ resp_code + "]" + jo["result"].ToString(); 
                        Km_Log.WriteLog("cs7.Return_Search " + UnionPayParm.msg, "", null);
                        return -1; 
                    }

                }
                else
                {
                    UnionPayParm.msg = "交易失败! 交易结果返回异常"; 
                    Km_Log.WriteLog("cs7.Return_Search " + UnionPayParm.msg, "", null);
                    return -1; 
                }
            }
            catch (Exception ex)
            {
               UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("cs7.Return_Search " + UnionPayParm.msg, "", null);
                return -1; 
            }
        }
        /// <summary>
        /// Reads the five UNIONPAY values. If any is empty, it opens the settings dialog once and
        /// reads them again, returning -1 if any is still empty.
        /// </summary>
        public int UnionPay_ParmGet()
        {
            string priKeyPath = "";
            string pubKeyPath = "";
            url = Ini.ReadString("UNIONPAY", "cs7_url", "");
            provCode = Ini.ReadString("UNIONPAY", "cs7_provCode", "");
            countno = Ini.ReadString("UNIONPAY", "cs7_countno", "");
            priKeyPath = Ini.ReadString("UNIONPAY", "cs7_priKey", "");
            pubKeyPath = Ini.ReadString("UNIONPAY", "cs7_pubKey", "");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(provCode) || string.IsNullOrEmpty(countno) || string.IsNullOrEmpty(priKeyPath) || string.IsNullOrEmpty(pubKeyPath))
            {
                // The dialog writes to the same ini file, which is why every value is read again
                // afterwards.
                Km_UnionPayMsgInfo ssfgf = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", null);
                ssfgf.ShowDialog();
                url = Ini.ReadString("UNIONPAY", "cs7_url", "");
                provCode = Ini.ReadString("UNIONPAY", "cs7_provCode", "");
                countno = Ini.ReadString("UNIONPAY", "cs7_countno", "");
                priKeyPath = Ini.ReadString("UNIONPAY", "cs7_priKey", "");
                pubKeyPath = Ini.ReadString("UNIONPAY", "cs7_pubKey", "");
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(provCode) || string.IsNullOrEmpty(countno) || string.IsNullOrEmpty(priKeyPath) || string.IsNullOrEmpty(pubKeyPath))
                {
                    UnionPayParm.msg = "取参数异常：参数不能为空！";
                    return -1;
                }
            }
            // Strips one trailing slash, e.g. "abc/" becomes "abc", so that appending "?" gives a
            // single separator.
            if (url.Length > 0 && url.Substring(url.Length - 1, 1) == "/")
            {
                url = url.Substring(0, url.Length - 1);
            }
            
            // The ini holds file paths; the key text itself is read here. A missing or unreadable
            // file throws out of this method, since there is no catch.
            priKey = System.IO.File.ReadAllText(priKeyPath);
            pubKey = System.IO.File.ReadAllText(pubKeyPath);

            return 1;
        }

        /// <summary>
        /// Shows the settings dialog for auo_param, then reloads url, provCode and countno and
        /// checks that all five values are present. Key files are not read here; UnionPay_ParmGet
        /// does that before each sale or refund.
        /// </summary>
        public override int UnionPay_ParmSet(Km_UnionPayParm auo_param) //参数设置
        {
            Km_UnionPayMsgInfo ssfgf = new Km_UnionPayMsgInfo(auo_param, IniFileStr, str_name, str_ini, "", null);
            ssfgf.ShowDialog();
           
            string priKeyPath = "";
            string pubKeyPath = "";
            url = Ini.ReadString("UNIONPAY", "cs7_url", "");
            provCode = Ini.ReadString("UNIONPAY", "cs7_provCode", "");
            countno = Ini.ReadString("UNIONPAY", "cs7_countno", "");
            priKeyPath = Ini.ReadString("UNIONPAY", "cs7_priKey", "");
            pubKeyPath = Ini.ReadString("UNIONPAY", "cs7_pubKey", "");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(provCode) || string.IsNullOrEmpty(countno) || string.IsNullOrEmpty(priKeyPath) || string.IsNullOrEmpty(pubKeyPath))
            {
                UnionPayParm.msg = "参数不能为空！";
                return -1;
            }
            return 1;
        }



        #region 加解密

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="strParam"></param>
        /// <returns></returns>
        public string rsaEncrypt(string strParam,string key)
        {

            // Loads the public key into RSACryptoServiceProvider, after KeyClear and
            // RSAPublicKeyJava2DotNet turn the key text into the XML form it accepts. It then
            // encrypts the GBK bytes of strParam and returns the cipher bytes as Base64.
            string resStr = "";
            try
            {
                Km_Log.WriteLog("加密前：" + strParam, "",null);
                
                String xmlPublicKey = PayUtils.RSAPublicKeyJava2DotNet(RsaKeyHelper.KeyClear(key));
                using (var rsa = new RSACryptoServiceProvider())
                {
                    // Encrypt with false uses PKCS#1 v1.5 padding. That padding is randomized, so
                    // equal input gives a different Base64 string on each call, and the input may
                    // be at most the key size in bytes minus 11.
                    rsa.FromXmlString(xmlPublicKey);
                    byte[] temp = Encoding.GetEncoding("GBK").GetBytes(strParam);
                    resStr = Convert.ToBase64String(rsa.Encrypt(temp, false));
                }

                Km_Log.WriteLog("加密后：" + resStr, "", null);

            }
            catch (Exception e)
            {
                // Any failure is rethrown as a new Exception whose message carries a prefix and
                // the original message.
                throw new Exception("加密异常:" + e.Message);
            }


            return resStr;
        }
        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="strParam"></param>
        /// <returns></returns>
        private string rsaDecrypt(string strParam,string key)
        {
            // Loads the private key text as PKCS#1 through RsaKeyHelper, decrypts the Base64 input
            // with the BouncyCastle RSA/ECB/PKCS1Padding cipher, and decodes the plaintext as
            // UTF-8.
            string resStr = "";
            try
            {
                Km_Log.WriteLog("解密前：" + strParam, "", null);

                var privatekey = RsaKeyHelper.loadPrivateKeyPk1(key);
                IBufferedCipher cipher = CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
                cipher.Init(false, privatekey);

                byte[] data = Convert.FromBase64String(strParam);
                byte[] decryptdata = cipher.DoFinal(data);
                resStr = Encoding.UTF8.GetString(decryptdata);

                Km_Log.WriteLog("解密后：" + resStr, "", null);
            }
            catch (Exception e)
            {
                throw new Exception("解密异常:" + e.Message);
            }

            return resStr;
        }
        #endregion

        /// <summary>
        /// 转换返回报文
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private Dictionary<string, string> formartResult(string content)
        {
            // Parses the reply as XML and copies the children of the top-level body element into a
            // name-to-text map.
            XmlDocument node = new XmlDocument();
            // A null XmlResolver stops the parser from resolving external DTDs or entities.
            node.XmlResolver = null;
            node.LoadXml(content);
            // SelectSingleNode("body") on the document matches only a root element named body; any
            // other root gives null and a NullReferenceException here.
            XmlNodeList xmlnode = node.SelectSingleNode("body").ChildNodes;
            Dictionary<string, string> resp = new Dictionary<string, string>();
            foreach (XmlNode item in xmlnode)
            {
                // For repeated element names the first occurrence wins and later ones are ignored.
                if (!string.IsNullOrEmpty(item.Name) && !resp.Keys.Contains(item.Name))
                {
                    resp.Add(item.Name,item.InnerText);
                }
               
            }

            return resp;
        }      

        /// <summary>
        /// 获取在线支付平台类型
        /// </summary>
        /// <param name="payment_type"></param>
        /// <returns></returns>
        public string GetPayTypeInfo(string payment_type)
        {
            // Maps channelno codes "1" to "6" to wallet names; any other code gives an empty
            // string. The labels for codes 3 to 6 start with a tab character.
            string payMemo = "";
            if (payment_type == "1")
            {
                payMemo = "微信";
            }
            else if (payment_type == "2")
            {
                payMemo = "支付宝";
            }
            else if (payment_type == "3")
            {
                payMemo = "\tQQ钱包";
            }
            else if (payment_type == "4")
            {
                payMemo = "\t银联钱包";
            }
            else if (payment_type == "5")
            {
                payMemo = "\t农行掌银";
            }
            else if (payment_type == "6")
            {
                payMemo = "\t数字货币";
            }

            return payMemo;
        }
        /// <summary>
        /// HttpPost
        /// </summary>
        /// <param name="_url"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        private string HttpPost(string _url, string postData)
        {
            string res;
            // The ini key boc_postusec equal to "1" selects CommonHelper.HttpByC; any other value,
            // or a missing key, uses createRequest. Both return either the reply text or a
            // sentinel string.
            if (Ini.ReadString("UNIONPAY", "boc_postusec", "") == "1")
            {
                res = Post(_url, postData);
            }
            else
            {
                res = createRequest(_url, postData);
            }
            return res;

        }

        /// <summary>
        /// 请求Post方式
        /// </summary>
        /// <param name="_url"></param>
        /// <param name="postData"></param>
        /// <returns></returns>
        private string Post(string _url, string postData)
        {
            string response;
            // 30000 is passed as the timeout argument; a false return is mapped to AuthByOper, so
            // callers treat the outcome as uncertain.
            if (!CommonHelper.HttpByC("POST", _url, "application/x-www-form-urlencoded", 30000, postData, out response))
            {
                return "AuthByOper";
            }
            else
            {
                return response;
            }
        }
        /// <summary>
        /// POST方法
        /// </summary>
        /// <param name="_url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private string createRequest(string _url, string data)
        {

            // Posts data as UTF-8 form content and returns the whole reply read as UTF-8. Callers
            // pass an empty body, so only the query string carries data.
            Km_Log.WriteLog(string.Format("请求发起 Url:{0}   \n Indata-->{1}", _url, data), "", null);
            string result = "";
            try
            {

                // Sets a process-wide property that affects every later request in the
                // application, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
               
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                //UTF8编码与HTML的相匹配  
                req.ContentLength = Encoding.UTF8.GetByteCount(data);
                //定义字符流  
                byte[] reqStream = Encoding.UTF8.GetBytes(data);
                //写入字符流  
                req.GetRequestStream().Write(reqStream, 0, reqStream.Length);
                //获取反馈响应  
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                //定义一个读取流  
                StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8, true, 1024);
                //读到所有的行  
                result = sr.ReadToEnd();
                //关闭流  
                sr.Close();
                // Closes the reader and then the response, which releases the connection.
                resp.Close();
                req.Abort();
            }
            catch (WebException we)
            {
                // Checks for the connection-closed text in both the Chinese and English framework
                // messages, because the WebException text follows the installed language.
                // Exception types other than WebException are not caught here.
                if (we.Message.ToString().Contains("基础连接已经关闭: 发送时发生错误") || we.Message.ToString().Contains("The underlying connection was closed: An unexpected error occurred on a send"))
                {
                    UnionPayParm.msg = "【" + km_payfun.PayStrParm.GmcTypeName + "】交易请求的域名[" + _url + "]连接异常!";
                    Km_Log.WriteLog("WebException:" + UnionPayParm.msg + "\n" + we.ToString(), "", null);
                    // RequestError makes the sale and refund methods report failure and the search
                    // methods report unknown.
                    return "RequestError";
                }
                else
                {
                    UnionPayParm.msg = "请求异常";
                    Km_Log.WriteLog("WebException:" + UnionPayParm.msg + "\n" + we.ToString(), "", null);
                    // Any other web error, including timeouts and HTTP error statuses raised by
                    // GetResponse, becomes AuthByOper.
                    return "AuthByOper";

                }

            }
            Km_Log.WriteLog("请求结果:"+result, "", null);
            return result;


        }
        }

}
