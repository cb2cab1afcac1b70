/*
 * Runs scan-code sale, sale query and refund against a partner HTTP API configured in the UNIONPAY
 * section of kmjxc.ini beside the executable. Each operation reads url, mrchNo, devSn and
 * privatekey, fills a parameter dictionary and signs it with RSAHelperB.CreateSignRSA2. The
 * signature goes URL-encoded into the query string, and DoPost posts the same dictionary as a JSON
 * body. The reply's result code maps to 1 (done), 0 (pending, to be queried later) or -1 (failed,
 * reason in UnionPayParm.msg), and exceptions are handed to CheckOrderOverTime for manual
 * confirmation. Pay_Search depends on the payparm.OrderNo that Pay_Detail stores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web;
using talmenex.Helper;
using Vallanor.Common;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayjllz : Km_UnionPayClass
    {
        /// <summary>
        /// Path of the same file that Ini reads, passed to the configuration dialog so that values
        /// it saves are seen by the Ini re-reads that follow the dialog.
        /// </summary>
        public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        private Km_IniFile Ini = new Km_IniFile(Application.StartupPath + "\\kmjxc.ini");

        public Km_UnionPayjllz()
        {
            // Labels and ini keys are paired by index: label 0 goes with key url and label 4 with
            // key privatekey. The dialog receives both arrays, so keep them the same length and
            // order. PARTNER-ID is read only by DoPost, for the request header.
            str_name = new string[] { "请求地址", "PARTNER-ID", "商户号", "设备SN号", "RSA私钥" };
            str_ini = new string[] { "url", "PARTNER-ID", "mrchNo", "devSn", "privatekey" };
            funType = "5";
        }


        #region 重载 - 扫码消费接口

        /// <summary>
        /// 扫码消费
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string mrchNo = Ini.ReadString("UNIONPAY", "mrchNo", "");
            string authCode;
            string devSn = Ini.ReadString("UNIONPAY", "devSn", "");
            string walletType;
            string posOrderNo;
            string key = Ini.ReadString("UNIONPAY", "privatekey", "");
            // The order number is made before any check; it is sent as outOrderNo and, for
            // accepted codes, stored in payparm.OrderNo for Pay_Search.
            posOrderNo = NewPayOrderNo(0);
            // Any one empty setting opens the configuration dialog before scanning.
            if (url == "" || mrchNo == "" || devSn == "" || key == "")
            {
                Km_UnionPayMsgInfo sm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "");
                sm.ShowDialog();
                // A non-empty ReTurn aborts with that text as the message; an empty one means the
                // settings were saved, so the four values are read again below.
                if (sm.ReTurn != "")
                {
                    UnionPayParm.msg = sm.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                mrchNo = Ini.ReadString("UNIONPAY", "mrchNo", "");
                devSn = Ini.ReadString("UNIONPAY", "devSn", "");
                key = Ini.ReadString("UNIONPAY", "privatekey", "");
            }


            // Scan dialog in mode "W"; an empty Returns means the cashier cancelled.
            Km_UnionPaywayInfo wf = new Km_UnionPaywayInfo("W");
            wf.ShowDialog();
            authCode = wf.Returns;
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }

            #region 支付宝25-30 微信10-19
            // The first two digits choose the wallet: a code starting "28" gives ALIPAY, "13"
            // gives WECHAT, and any other prefix such as "62" gives CUPS01.
            if (authCode.Substring(0, 2) == "25" || authCode.Substring(0, 2) == "26" || authCode.Substring(0, 2) == "27" || authCode.Substring(0, 2) == "28" || authCode.Substring(0, 2) == "29" || authCode.Substring(0, 2) == "30")
            {
                walletType = "ALIPAY";
            }
            else if (authCode.Substring(0, 2) == "10" || authCode.Substring(0, 2) == "11" || authCode.Substring(0, 2) == "12" || authCode.Substring(0, 2) == "13" || authCode.Substring(0, 2) == "14" || authCode.Substring(0, 2) == "15" || authCode.Substring(0, 2) == "16" || authCode.Substring(0, 2) == "17" || authCode.Substring(0, 2) == "18" || authCode.Substring(0, 2) == "19")
            {
                walletType = "WECHAT";
            }
            else
            {
                walletType = "CUPS01";//云闪付
            }
            #endregion

            UnionPayParm.PayMemo = GetPayWay(authCode);
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("mrchNo", mrchNo);
            param.Add("devSn", devSn);
            param.Add("walletType", walletType);
            param.Add("devIp", CommonHelper.GetIPAddress());
            param.Add("outOrderNo", posOrderNo);
            // The amount is sent as the text of SaleMoney with no unit scaling.
            param.Add("amount", UnionPayParm.SaleMoney.ToString());
            param.Add("authCode", authCode);


            // The signature covers only the entries added above, and the same dictionary becomes
            // the body, so a field added after this line would be posted unsigned.
            string sign = talmenex.Helper.RSAHelperB.CreateSignRSA2(param, key);

            Km_Log.WriteLog("UnionPay", "消费 得到签名数据：" + sign);



            // TrimEnd lets a configured url with or without a trailing slash give one slash before
            // the path; the signature is URL-encoded so characters that are special in a query
            // string survive.
            url = url.TrimEnd('/') + "/online/partner/v2/code/pay?sign=" + HttpUtility.UrlEncode(sign, Encoding.UTF8);

            Km_Log.WriteLog("UnionPay", "消费 请求地址：" + url);

            string postjson = Json.ToJson(param);
            Km_Log.WriteLog("UnionPay", "消费 请求参数：" + postjson);

            try
            {
                // DoPost also returns the body of HTTP error responses, so parsing happens in both
                // cases.
                string resp = DoPost(url, postjson, "application/json", "application/json");
                Km_Log.WriteLog("消费 银行返回:" + resp, "");
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resp);
                // A reply without "result" makes ToString throw on null, which lands in the catch
                // below and goes to manual confirmation.
                string payresult = result["result"].ToString();
                string memo = "";

                // Codes other than 00, 07, 09 and 10 fail here, before the order number is
                // recorded.
                if (payresult != "00" && payresult != "07" && payresult != "09" && payresult != "10")
                {
                    memo = result["message"].ToString();
                    UnionPayParm.msg = "消费失败！" + payresult + ";错误描述：" + memo;
                    return -1;
                }

                // Recorded for all four accepted codes so that a later Pay_Search can send it as
                // oriOutOrderNo; CardNo holds the same number.
                payparm.OrderNo = posOrderNo;
                UnionPayParm.CardNo = posOrderNo;
                payparm.PayType = NumPayType.Pay;

                if (payresult == "00")
                {
                    Km_Log.WriteLog("消费成功！", "");
                    UnionPayParm.msg = "消费成功！";
                    return 1;
                }
                else if (payresult == "07" || payresult == "09")
                {
                    // 07 and 09 mean the result is not final: 0 tells the caller to query, and msg
                    // is left unchanged.
                    return 0;
                }
                else
                {
                    // Only code 10 reaches this branch, so it ends as a failure even though its
                    // order number was recorded.
                    memo = result["message"].ToString();
                    UnionPayParm.msg = "消费失败！" + payresult + ";错误描述：" + memo;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "");
                string message = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + posOrderNo;
                // The method's result is whatever CheckOrderOverTime returns for this order number
                // and the SALE label.
                return CheckOrderOverTime(posOrderNo, "消费/SALE", message);
            }
        }


        #endregion


        #region 重载 - 订单查询接口
        /// <summary>
        /// 订单查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string mrchNo = Ini.ReadString("UNIONPAY", "mrchNo", "");
            string devSn = Ini.ReadString("UNIONPAY", "devSn", "");
            string posOrderNo;
            string key = Ini.ReadString("UNIONPAY", "privatekey", "");
            // A fresh number identifies this query request itself; the order being checked goes in
            // oriOutOrderNo.
            posOrderNo = NewPayOrderNo(0);


            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("mrchNo", mrchNo);
            param.Add("devSn", devSn);
            param.Add("outOrderNo", posOrderNo);
            // payparm.OrderNo must be the number that Pay_Detail stored; TryCount is used only in
            // the log text.
            param.Add("oriOutOrderNo", payparm.OrderNo);

            string sign = talmenex.Helper.RSAHelperB.CreateSignRSA2(param, key);
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount + "次查询 得到签名数据：" + sign);

            url = url.TrimEnd('/') + "/online/partner/v2/code/pay/query?sign=" + HttpUtility.UrlEncode(sign, Encoding.UTF8);

            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount + "次查询 请求地址：" + url);

            string postjson = Json.ToJson(param);
            Km_Log.WriteLog("UnionPay", "第" + payparm.TryCount + "次查询 请求参数：" + postjson);

            try
            {
                string resp = DoPost(url, postjson, "application/json", "application/json");
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询  银行返回=====>：" + resp, "");
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resp);
                string payresult = result["result"].ToString();
                string memo = "";
                // The code mapping is the same as in Pay_Detail, but payparm is not modified here.
                if (payresult != "00" && payresult != "07" && payresult != "09" && payresult != "10")
                {
                    memo = result["message"].ToString();
                    UnionPayParm.msg = "消费失败！" + payresult + ";错误描述：" + memo;
                    return -1;
                }

                if (payresult == "00")
                {
                    Km_Log.WriteLog("消费成功！", "");
                    UnionPayParm.msg = "消费成功！";
                    return 1;
                }
                else if (payresult == "07" || payresult == "09")
                {
                    return 0;
                }
                else
                {
                    memo = result["message"].ToString();
                    UnionPayParm.msg = "消费失败！" + payresult + ";错误描述：" + memo;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                // The loading indicator is closed before handing over to manual confirmation.
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询返回数据异常:" + ex.Message.ToString() + ";走人工确认", "");
                string message = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                // Manual confirmation is given the original sale order number, not the query
                // number.
                return CheckOrderOverTime(payparm.OrderNo, "消费/SALE", message);
            }
        }
        #endregion


        #region 重载 - 退款接口
        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {

            string url = Ini.ReadString("UNIONPAY", "url", "");
            string mrchNo = Ini.ReadString("UNIONPAY", "mrchNo", "");
            string origOutOrderNo;
            string devSn = Ini.ReadString("UNIONPAY", "devSn", "");
            string refundNo;
            string key = Ini.ReadString("UNIONPAY", "privatekey", "");
            // The refund's own number, sent as outOrderNo and kept as payparm.OrderNo when the
            // reply is accepted.
            refundNo = NewPayOrderNo(0);
            if (url == "" || mrchNo == "" || devSn == "" || key == "")
            {
                Km_UnionPayMsgInfo sm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "");
                sm.ShowDialog();
                if (sm.ReTurn != "")
                {
                    UnionPayParm.msg = sm.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                mrchNo = Ini.ReadString("UNIONPAY", "mrchNo", "");
                devSn = Ini.ReadString("UNIONPAY", "devSn", "");
                key = Ini.ReadString("UNIONPAY", "privatekey", "");
            }
            // Scan dialog in mode "W1"; its result is used as the original sale's order number
            // (oriOutOrderNo).
            Km_UnionPaywayInfo wf = new Km_UnionPaywayInfo("W1");
            wf.ShowDialog();
            origOutOrderNo = wf.Returns;
            if (origOutOrderNo == "")
            {
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("mrchNo", mrchNo);
            param.Add("devSn", devSn);
            param.Add("outOrderNo", refundNo);
            // The refund amount is the current SaleMoney, unscaled, as in the sale request.
            param.Add("refundAmount", UnionPayParm.SaleMoney.ToString());
            param.Add("oriOutOrderNo", origOutOrderNo);
            param.Add("devIp", CommonHelper.GetIPAddress());

            string sign = talmenex.Helper.RSAHelperB.CreateSignRSA2(param, key);
            Km_Log.WriteLog("UnionPay", "退款 得到签名数据：" + sign);


            url = url.TrimEnd('/') + "/online/partner/v2/refund?sign=" + HttpUtility.UrlEncode(sign, Encoding.UTF8);

            Km_Log.WriteLog("UnionPay", "退款 请求地址：" + url);

            string postjson = Json.ToJson(param);
            Km_Log.WriteLog("UnionPay", "退款 请求参数：" + postjson);

            try
            {
                string resp = DoPost(url, postjson, "application/json", "application/json");
                Km_Log.WriteLog("退款 银行返回:" + resp, "");
                var result = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resp);
                string payresult = result["result"].ToString();
                string memo = "";

                if (payresult != "00" && payresult != "07" && payresult != "09" && payresult != "10")
                {
                    memo = result["message"].ToString();
                    UnionPayParm.msg = "退款失败！" + payresult + ";错误描述：" + memo;
                    return -1;
                }

                // From here payparm and CardNo hold the refund number; Return_Search later passes
                // CardNo on.
                payparm.OrderNo = refundNo;
                UnionPayParm.CardNo = refundNo;
                payparm.PayType = NumPayType.Return;

                if (payresult == "00")
                {
                    Km_Log.WriteLog("退款成功！", "");
                    UnionPayParm.msg = "退款成功！";
                    return 1;
                }
                else if (payresult == "07")
                {
                    return 0;
                }
                else
                {
                    memo = result["message"].ToString();
                    UnionPayParm.msg = "退款失败！" + payresult + ";错误描述：" + memo;
                    return -1;
                }

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "");
                string message = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + refundNo;
                return CheckOrderOverTime(refundNo, "退货/RETURN", message);
            }
        }
        #endregion


        #region 重载 - 退款查询接口
        /// <summary>
        /// 退款查询接口
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Search(PayParameter payparm)
        {
            // No refund-query request is made: every call goes to manual confirmation using
            // UnionPayParm.CardNo.
            Km_PayLoading.EndLoading();
            Km_Log.WriteLog("接口不支持退款查询，走人工确认", "");
            string message = "银联交易结果获取异常，请人工确认交易结果!\n银联交易凭证号：";
            return CheckOrderOverTime(UnionPayParm.CardNo, "退货/RETURN", message);
        }


        #endregion



        #region POST请求
        /// <summary>
        /// Posts postData and returns the response text. postflag "1" selects
        /// Km_HttpHelper.HttpByC; any other value, including the default "0", uses HttpWebRequest.
        /// Error-status responses are returned as text, and other exceptions are rethrown to the
        /// caller's catch.
        /// </summary>
        public string DoPost(string url, string postData, string contentType, string acceptType)
        {
            string Resp;
            try
            {
                Resp = "";
                string errMsg = "";
                string Flag = Ini.ReadString("UNIONPAY", "postflag", "0");
                var partnerId = Ini.ReadString("UNIONPAY", "PARTNER-ID", "");

                //http微服务解决 因IFRAMEIK_OpenJDK差异导致的兼容问题 解决部分机器验签异常问题
                if (Flag == "1")
                {
                    // With HttpByC, a non-empty errMsg is returned in place of a body; callers
                    // then parse it as JSON, and text that is not JSON throws inside their try.
                    Resp = talmenex.Helper.Km_HttpHelper.HttpByC("POST", url, contentType, 20000, postData, ref errMsg);
                    if (errMsg != "")
                    {
                        return errMsg;
                    }
                }
                else
                {
                    // ServicePointManager settings apply to the whole process, so they also affect
                    // every later HttpWebRequest made by other code in this application.
                    ServicePointManager.CheckCertificateRevocationList = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.ContentType = contentType;
                    request.Accept = acceptType;
                    request.Method = "POST";
                    request.KeepAlive = false;
                    request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                    // The 20000 ms timeout matches the one passed to HttpByC above.
                    request.Timeout = 20000;
                    request.Proxy = null;
                    request.KeepAlive = false;
                    Km_Log.WriteLog("请求头值:" + partnerId, "");
                    // The partner id travels only as this header and is not part of the signed
                    // parameters.
                    request.Headers.Add("PARTNER-ID", partnerId);
                    ServicePointManager.CheckCertificateRevocationList = true;
                    ServicePointManager.DefaultConnectionLimit = 100;
                    ServicePointManager.Expect100Continue = false;
                    var reqstream = Encoding.UTF8.GetBytes(postData);
                    using (Stream retStream = request.GetRequestStream())
                    {
                        retStream.Write(reqstream, 0, reqstream.Length);
                        retStream.Close();
                    }
                    using (StreamReader sr = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8))
                    {
                        Resp = sr.ReadToEnd();
                    }
                    // Abort after the body is read, together with KeepAlive false, stops the
                    // connection from being kept for reuse.
                    request.Abort();
                }
            }
            catch (WebException webex)
            {
                // Error statuses from the server still carry a JSON body with result and message,
                // so it is returned for the callers to map to a code.
                Km_Log.WriteLog("DoPost请求异常:" + webex.Message + "，读取响应体！", "");

                string retString = "";
                using (StreamReader sr = new StreamReader(((HttpWebResponse)webex.Response).GetResponseStream(), Encoding.UTF8))
                {
                    retString = sr.ReadToEnd();
                }
                return retString;
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("DoPost异常:" + ex.Message, "");
                // Rethrown so that the calling operation's catch sends the order to
                // CheckOrderOverTime.
                throw ex;
            }
            return Resp;
        }

        /// <summary>
        /// Accepts the server certificate only when there are no SSL policy errors at all.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        #endregion

        public static string UnionType = "JLLZ:伽利略聚合平台5*Km_UnionPayjllz";

    }
}
