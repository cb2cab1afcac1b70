/*
 * Connects the point-of-sale to a bank's aggregate payment gateway for scan-to-pay, payment status
 * queries and refunds. Merchant settings come from the UNIONPAY section of kmjxc.ini. Each
 * operation builds a parameter dictionary, signs it with the merchant private key, posts it as
 * JSON through SendHttpRequest and reads rspCode and retryFlag from the reply. The return values
 * are 1 for success, 0 for an undecided result the caller should query again, and -1 for failure
 * with UnionPayParm.msg set. Pay_Search does not call CheckUserSetting, so it relies on an earlier
 * Pay_Detail on the same instance for its settings and for the original order data kept in
 * payparm.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using talmenex.Helper;
using Vallanor.Common;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Web;
using System.Collections.Generic;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPaygzyh : Km_UnionPayClass
    {
        public static string UnionType = "GZYH:贵州银行聚合支付接口5*Km_UnionPaygzyh";
        private readonly string IniFileStr = string.Concat(Application.StartupPath, "\\kmjxc.ini");

        /// <summary>
        /// Connection and signing settings stay empty until CheckUserSetting loads them, and that
        /// method reloads them on every call.
        /// </summary>
        private string urlmain = "";
        private string merId = "";
        private string termId = "";
        private string priKey = "";
        private string pubKey = "";
        private string longitude = "";
        private string latitude = "";
        private string address = "";

        public Km_UnionPaygzyh()
        {
            // The three arrays are parallel: index i gives the label, the INI key under UNIONPAY
            // and the hint text for the same setting, and the settings dialog in CheckUserSetting
            // receives all three together.
            str_name = new[] { "接口地址", "商户号", "终端号", "商户私钥", "平台公钥", "当地经度", "当地纬度", "门店地址" };
            str_ini = new[] { "gzyh_url", "gzyh_merId", "gzyh_termId", "gzyh_key", "gzyh_pub", "gzyh_Longitude", "gzyh_Latitude", "gzyh_address" };
            str_Desc = new[] { "请输入支付方提供的调用地址，如：https://postest.bgzchina.com:8900", "请输入支付方提供的商户号", "请输入支付方提供的终端号", "请输入支付方提供的商户签名私钥", "请输入支付方提供的平台公钥", "自动获取当地经度，如获取失败请手工填写当地经度", "自动获取当地纬度，如获取失败请手工填写当地纬度", "请填写门店的地址" };
            funType = "5";
        }
        
        /// <summary>
        /// Returns false after showing the settings dialog even when the user fills in every field
        /// there, so the calling operation fails and must be started again.
        /// </summary>
        bool CheckUserSetting()
        {
            var ini = new Km_IniFile(IniFileStr);
            urlmain = ini.ReadString("UNIONPAY", "gzyh_url", "");
            merId = ini.ReadString("UNIONPAY", "gzyh_merId", "");
            termId = ini.ReadString("UNIONPAY", "gzyh_termId", "");
            priKey = ini.ReadString("UNIONPAY", "gzyh_key", "");
            pubKey = ini.ReadString("UNIONPAY", "gzyh_pub", "");

            longitude = ini.ReadString("UNIONPAY", "gzyh_Longitude", "");
            latitude = ini.ReadString("UNIONPAY", "gzyh_Latitude", "");
            address = ini.ReadString("UNIONPAY", "gzyh_address", "");

            // Missing coordinates are looked up from Client_ip and written back to the INI, so
            // later calls skip the lookup. A result is used only when it has exactly two entries
            // (longitude, then latitude); otherwise both stay empty.
            if (string.IsNullOrEmpty(longitude) || string.IsNullOrEmpty(latitude))
            {
                List<string> re = Helper.CommonHelper.GetLatLon(Client_ip);
                if (re != null && re.Count == 2)
                {
                    longitude = re[0];
                    latitude = re[1];

                    ini.WriteString("UNIONPAY", "gzyh_Longitude", longitude);
                    ini.WriteString("UNIONPAY", "gzyh_Latitude", latitude);
                }
            }
            // An empty address gets a fixed default, which is also saved, so the address test in
            // the check below cannot fail.
            if (address == "")
            {
                address = "贵州省贵阳市";
                ini.WriteString("UNIONPAY", "gzyh_address", address);
            }
            // Longitude and latitude are not among the required values, so a request can go out
            // with them empty when the lookup failed.
            if (String.IsNullOrEmpty(urlmain) || String.IsNullOrEmpty(merId) || String.IsNullOrEmpty(termId) || String.IsNullOrEmpty(priKey) || String.IsNullOrEmpty(pubKey) || String.IsNullOrEmpty(address))
            {
                var strName = str_name;
                var strIni = str_ini;
                var frmset = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, strName, strIni, "", str_Desc);
                frmset.ShowDialog();
                return false;
            }
            return true;
        }
        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }            
            // The trimmed text returned by the dialog is sent as authCode; an empty result means
            // the cashier cancelled.
            var fWayInfo = new Km_UnionPaywayInfo("N");
            fWayInfo.ShowDialog();
            var payType = fWayInfo.Returns.Trim();
            if (payType == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(payType);
            // A single generated number serves as both termTraceNum and serialNo, and it also
            // becomes payparm.OrderNo for later queries.
            var ordNo = NewPayOrderNo(0);
            // The store address is converted to GBK bytes and then to Base64 before it is sent.
            var chineseAddr = Convert.ToBase64String(Encoding.GetEncoding("GBK").GetBytes(address));
            var param = new Dictionary<string, object>();
            param["transCode"] = "202001";
            param["termId"] = termId;
            param["merId"] = merId;
            param["transTime"] = DateTime.Now.ToString("HHmmss");
            param["transDate"] = DateTime.Now.ToString("yyyyMMdd");
            param["tranAmt"] = UnionPayParm.SaleMoney.ToString("0.00");
            param["currency"] = "CNY";
            param["authCode"] = payType;
            param["signType"] = "other";
            param["termTraceNum"] = ordNo;
            param["geogLongitude"] = longitude;
            param["geogLatitude"] = latitude;
            param["chineseAddr"] = chineseAddr;
            param["serialNo"] = ordNo;
            // The signature is computed while chineseAddr still holds plain Base64. URL-encoding
            // that field only happens on the next line, so swapping the two lines would change
            // what the signature covers.
            param["signature"] = HttpUtility.UrlEncode(RSAHelperB.CreateSignRSA2(param, priKey, ""));
            param["chineseAddr"] = HttpUtility.UrlEncode(param["chineseAddr"].ToString());
            // The order number, date and time are stored in payparm so Pay_Search can send them as
            // oriSerialNo, oriTransDate and oriTransTime.
            payparm.OrderNo = ordNo;
            payparm.ext1 = param["transDate"].ToString();
            payparm.ext2 = param["transTime"].ToString();
            payparm.PayType = NumPayType.Pay;
            string response;
            // A timeout, detected through the sentinel text set by SendHttpRequest, returns 0 so
            // the caller can query the outcome. Any other transport error is a definite failure
            // (-1).
            if (!SendHttpRequest(urlmain, Json.ToJson(param), out response))
            {   
                if (response == "请求超时")
                {
                    return 0;                   
                }
                UnionPayParm.msg = "支付异常:" + response;
                Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg, "");
                return -1;
            }
            // rspCode must be present in the reply, while retryFlag may be absent, which is why it
            // is read with the null-conditional operator.
            var returnParam = JsonConvert.DeserializeObject<JObject>(response);
            var rspCode = returnParam["rspCode"].ToString();
            var status = returnParam["retryFlag"]?.ToString();
            // Success needs rspCode "0000" and a retryFlag other than "1". For example, rspCode
            // "0000" with retryFlag "1" skips this block and returns 0 below, and rspCode "1001"
            // with no retryFlag returns -1.
            if (rspCode == "0000")
            {
                if (status == null || status != "1")
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = returnParam["merOrderNo"].ToString();

                    Km_Log.WriteLog("Pay_Detail 支付成功！");
                    return 1;
                }
            }
            
            if (!string.IsNullOrEmpty(status) && status == "1")
            {
                return 0;
            }
            UnionPayParm.msg = "支付失败" + returnParam["rspMsg"].ToString();
            Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg, "");
            return -1;
        }
        /// <summary>
        /// The query reuses the original serial number, date and time saved by Pay_Detail, and it
        /// gets a fresh termTraceNum on every call. Any transport failure, including a timeout,
        /// returns 0, so the payment stays undecided rather than failed.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["transCode"] = "202002";
            param["termId"] = termId;
            param["merId"] = merId;
            param["transTime"] = DateTime.Now.ToString("HHmmss");
            param["transDate"] = DateTime.Now.ToString("yyyyMMdd");
            param["tranAmt"] = UnionPayParm.SaleMoney.ToString("0.00");
            param["oriSerialNo"] = payparm.OrderNo;
            param["oriTransDate"] = payparm.ext1;
            param["oriTransTime"] = payparm.ext2;
            param["signType"] = "other";
            param["termTraceNum"] = NewPayOrderNo(0);
            param["signature"] = HttpUtility.UrlEncode(RSAHelperB.CreateSignRSA2(param, priKey, ""));
            string response;
            if (!SendHttpRequest(urlmain, Json.ToJson(param), out response))
            {
                return 0;
            }
            var returnParam = JsonConvert.DeserializeObject<JObject>(response);
            var rspCode = returnParam["rspCode"].ToString();
            var status = returnParam["retryFlag"]?.ToString();
            if (rspCode == "0000")
            {
                if (status == null || status != "1")
                {
                    // Once the query itself succeeded, oriTransState decides the result: "2" is
                    // paid, "1" is still pending (0), and any other value is a failure.
                    var oriStatus = returnParam["oriTransState"].ToString();
                    if (oriStatus == "2")
                    {
                        UnionPayParm.msg = "支付成功";
                        UnionPayParm.CardNo = returnParam["merOrderNo"].ToString();
                        Km_Log.WriteLog("Pay_Search 支付成功！");
                        return 1;
                    }
                    if (oriStatus == "1")
                        return 0;

                    UnionPayParm.msg = "支付失败" + returnParam["oriTransMsg"]?.ToString();
                    Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg, "");
                    return -1;
                }
            }
            // As in Pay_Detail, retryFlag "1" means undecided (0) whatever rspCode says.
            if (!string.IsNullOrEmpty(status) && status == "1")
            {
                return 0;
            }
            UnionPayParm.msg = "支付失败" + returnParam["rspMsg"].ToString();
            Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg, "");
            return -1;
        }
        /// <summary>
        /// Refunds need the original order number and date typed in by the cashier. RetType is set
        /// only while that dialog is open and cleared right after it closes.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {            
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            var ordNo = NewPayOrderNo(0);
            UnionPayParm.RetType = "退货";
            var fInput = new Km_UnionRetMemoBankForm_new(UnionPayParm, "原交易订单号_50/原交易日期_8/", "");
            fInput.ShowDialog();
            UnionPayParm.RetType = "";
            if (fInput.Returns == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }
            var orgsn = fInput.OrgSerialNo;
            // The value read back as OrgAuthId is sent as oriTransDate.
            var orgAuthId = fInput.OrgAuthId;
            var param = new Dictionary<string, object>();
            param["transCode"] = "202005";
            param["termId"] = termId;
            param["merId"] = merId;
            param["transTime"] = DateTime.Now.ToString("HHmmss");
            param["transDate"] = DateTime.Now.ToString("yyyyMMdd");
            param["tranAmt"] = UnionPayParm.SaleMoney.ToString("0.00");
            // tranAmt comes from the current SaleMoney, so the refund amount is whatever the
            // caller put there.
            param["merOrderNo"] = orgsn;
            param["oriTransDate"] = orgAuthId;
            param["signType"] = "other";
            param["serialNo"] = ordNo;
            param["termTraceNum"] = ordNo;
            param["signature"] = HttpUtility.UrlEncode(RSAHelperB.CreateSignRSA2(param, priKey, ""));

            string response;
            // Unlike payment, a refund has no undecided state: any transport failure, including a
            // timeout, returns -1 with the error text as the message.
            if (!SendHttpRequest(urlmain, Json.ToJson(param), out response))
            {
                UnionPayParm.msg = response;
                Km_Log.WriteLog("Return_Detail 退款异常！ " + UnionPayParm.msg, "");
                return -1;
            }
            var returnParam = JsonConvert.DeserializeObject<JObject>(response);
            var rspCode = returnParam["rspCode"].ToString();
            if (rspCode == "0000")
            {
                UnionPayParm.msg = "退款成功";
                // On success CardNo takes the termTraceNum from the reply, not a merOrderNo.
                UnionPayParm.CardNo = returnParam["termTraceNum"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！");
                return 1;
            }
            UnionPayParm.msg = "退款失败" + returnParam["rspMsg"].ToString();
            Km_Log.WriteLog("Return_Detail 退款失败！ " + UnionPayParm.msg, "");
            return -1;
        }
        /// <summary>
        /// Returns true with the response body, or false with an error text in result. Only
        /// WebException is caught, so other exceptions reach the caller.
        /// </summary>
        private bool SendHttpRequest(string url, string json, out string result)
        {
            try
            {
                Km_Log.WriteLog("请求地址" + url + " 请求内容：" + json);

                // These settings are process-wide, so setting them here also affects other HTTP
                // requests made by the same process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                ServicePointManager.Expect100Continue = true;
                var req = (HttpWebRequest)WebRequest.Create(url);
                // The timeout is 10000 ms (10 seconds), and reaching it raises a WebException with
                // status Timeout.
                req.Timeout = 10000;
                req.ContentType = "application/json;charset=UTF-8";
                req.Accept = "application/json";
                req.Method = "POST";
                req.KeepAlive = false;

                var reqStream = req.GetRequestStream();
                byte[] requestBytes = Encoding.UTF8.GetBytes(json);

                reqStream.Write(requestBytes, 0, requestBytes.Length);
                reqStream.Close();

                var rep = req.GetResponse();

                var stream = new StreamReader(rep.GetResponseStream(), Encoding.UTF8);
                result = stream.ReadToEnd();
                rep.Close(); //释放连接，否则同一进程内两次请求后连接用尽
                Km_Log.WriteLog("返回数据：" + result);
                return true;
            }
            catch (WebException ex)
            {
                Km_Log.WriteLog("请求发生异常:" + ex.Message);
                result = ex.Message;
                // "请求超时" is the exact text Pay_Detail compares against to treat a timeout as
                // undecided instead of failed.
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    result = "请求超时";
                }
                return false;
            }
        }

        
    }
}
