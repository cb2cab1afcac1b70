/*
 * Sends HTTP requests for the three public HttpXxxByC wrappers through one private Send, which
 * turns every outcome into a bool plus a result string: the reply body on success, TimeoutText on
 * a timeout, or the exception message otherwise, with each failure also written to Km_Log.
 * GetLatLon builds on HttpByC, and GetAuthCodeType builds on GetPayTypeByAuthCode. The other
 * helpers stand alone: Unix timestamps, the machine's first non-loopback IPv4 address, random
 * strings from one shared locked Random, and JSON serialisation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talmenex.Entity;
using Vallanor.Common;

namespace talmenex.Helper
{
    /// <summary>
    /// 公共方法：HTTP 请求、时间戳、本机IP、付款码类型、随机数
    /// </summary>
    public class CommonHelper
    {
        /// <summary>
        /// 请求超时时 result 的内容（调用方按 PC_ERR_TIMEOUT 或 操作超时 判断）
        /// </summary>
        public const string TimeoutText = "PC_ERR_TIMEOUT:操作超时";

        /// <summary>
        /// HTTP 请求，成功返回 true 与应答内容；失败返回 false 与错误信息
        /// </summary>
        public static bool HttpByC(string method, string url, string contentType, int timeout, string postData, out string result)
        {
            return HttpExtByC(method, url, contentType, timeout, null, postData, out result);
        }

        /// <summary>
        /// HTTP 请求，附加请求头
        /// </summary>
        public static bool HttpExtByC(string method, string url, string contentType, int timeout, Dictionary<string, object> headers, string postData, out string result)
        {
            // The text body is encoded as UTF-8 with no byte order mark, and a null body becomes
            // an empty array, so Send can always read body.Length.
            return Send(method, url, contentType, timeout, headers, Encoding.UTF8.GetBytes(postData ?? ""), out result);
        }

        /// <summary>
        /// HTTP 请求，请求体为字节；应答按 ISO-8859-1 一字节一字符（调用方用同一编码取回应答字节）
        /// </summary>
        public static bool HttpExt2ByC(string method, string url, string contentType, int timeout, byte[] postData, out string result)
        {
            // ISO-8859-1 maps each byte 0-255 to the char with the same code, so calling GetBytes
            // with this encoding on result returns the exact reply bytes. For example, byte 0xE4
            // becomes char U+00E4 and then 0xE4 again.
            return Send(method, url, contentType, timeout, null, postData ?? new byte[0], out result, Encoding.GetEncoding("ISO-8859-1"));
        }

        /// <summary>
        /// When replyEncoding is null, the reply is read as UTF-8 with byte order mark detection.
        /// Any other encoding is used as given, with detection switched off.
        /// </summary>
        private static bool Send(string method, string url, string contentType, int timeout, Dictionary<string, object> headers, byte[] body, out string result, Encoding replyEncoding = null)
        {
            try
            {
                // This sets the process-wide ServicePointManager protocols, so it affects every
                // later connection in the process, not only this request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                if (!string.IsNullOrEmpty(contentType)) request.ContentType = contentType;
                if (headers != null)
                {
                    foreach (KeyValuePair<string, object> h in headers) request.Headers[h.Key] = Convert.ToString(h.Value);
                }
                // Any method other than GET (compared through ToUpper) sends the body with an
                // exact ContentLength, even when the body is empty. A GET sends no body.
                if (method.ToUpper() != "GET")
                {
                    request.ContentLength = body.Length;
                    using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                // GetResponse throws WebException for error status codes as well. Such replies
                // therefore end in a catch, and result holds the exception message rather than the
                // reply body.
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), replyEncoding ?? Encoding.UTF8, replyEncoding == null))
                {
                    result = reader.ReadToEnd();
                }
                return true;
            }
            catch (WebException ex)
            {
                result = ex.Status == WebExceptionStatus.Timeout ? TimeoutText : ex.Message;
                Km_Log.WriteLog("HTTP请求异常:" + url + " " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                Km_Log.WriteLog("HTTP请求异常:" + url + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 时间戳：bflag 为 true 时10位（秒），false 时13位（毫秒）
        /// </summary>
        public static string ConvertDateTimeInt(DateTime time, bool bflag = true)
        {
            // ToUniversalTime treats a DateTime of kind Unspecified as local time, so the result
            // depends on the machine's time zone unless the caller passes a Utc value.
            TimeSpan ts = time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The casts truncate toward zero. For example, 1.9 seconds after the epoch gives "1",
            // or "1900" when bflag is false.
            return bflag ? ((long)ts.TotalSeconds).ToString() : ((long)ts.TotalMilliseconds).ToString();
        }

        /// <summary>
        /// 本机IPv4地址
        /// </summary>
        public static string GetIPAddress()
        {
            try
            {
                foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip)) return ip.ToString();
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("获取本机IP异常:" + ex.Message);
            }
            return "127.0.0.1";
        }

        /// <summary>
        /// 按付款码前两位判断支付类型：10-19 微信，25-30 支付宝，62 银联，01 数字人民币
        /// </summary>
        public static PayType GetPayTypeByAuthCode(string authCode)
        {
            int head;
            // Null, a one-char code or a non-numeric start gives Other before any range check.
            // "01" parses to 1, so it reaches the Digital check below.
            if (authCode == null || authCode.Length < 2 || !int.TryParse(authCode.Substring(0, 2), out head)) return PayType.Other;
            // The ranges are inclusive: "18…" gives WeChat, "25…" and "30…" give AliPay, and "62…"
            // gives UnionPay. Codes such as "20…" or "31…" fall through to Other.
            if (head >= 10 && head <= 19) return PayType.WeChat;
            if (head >= 25 && head <= 30) return PayType.AliPay;
            if (head == 62) return PayType.UnionPay;
            if (head == 1) return PayType.Digital;
            return PayType.Other;
        }

        /// <summary>
        /// 付款码类型名称：微信、支付宝、银联、数字人民币、其他
        /// </summary>
        public static string GetAuthCodeType(string authCode)
        {
            switch (GetPayTypeByAuthCode(authCode))
            {
                case PayType.WeChat: return "微信";
                case PayType.AliPay: return "支付宝";
                case PayType.UnionPay: return "银联";
                case PayType.Digital: return "数字人民币";
                default: return "其他";
            }
        }

        /// <summary>
        /// 按IP查询经纬度（[UNIONPAY] geoip_url 设置的查询地址，{0} 为IP，应答 JSON 含 lon、lat），返回 [经度, 纬度]；未设置或失败返回 null
        /// </summary>
        public static List<string> GetLatLon(string ip)
        {
            // The query address is read from kmjxc.ini in Km_Log.AppDir on every call. An empty or
            // missing value returns null without sending a request.
            string url = new Km_IniFile(Km_Log.AppDir + "\\kmjxc.ini").ReadString("UNIONPAY", "geoip_url", "");
            string result;
            // The request is a GET with a 5000 ms timeout. If it fails, the method returns null,
            // and Send has already logged the failure.
            if (url == "" || !HttpByC("GET", string.Format(url, ip), "application/json", 5000, "", out result)) return null;
            try
            {
                JObject o = JObject.Parse(result);
                // A reply lacking lon or lat gives null rather than a partial list.
                if (o["lon"] == null || o["lat"] == null) return null;
                return new List<string> { o["lon"].ToString(), o["lat"].ToString() };
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("获取经纬度异常:" + ex.Message + " " + result);
                return null;
            }
        }

        /// <summary>
        /// One instance is shared by all calls, so strings made in quick succession are not drawn
        /// from equal seeds. Random is not thread-safe, which is why GenRandomNumber locks it.
        /// </summary>
        private static readonly Random Rand = new Random();

        /// <summary>
        /// 随机串：onlyNumber 为 true 时只含数字，否则数字与字母
        /// </summary>
        public static string GenRandomNumber(int length, bool onlyNumber)
        {
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            // The first ten chars are the digits, so a range of 10 limits picks to 0-9, while 62
            // covers every digit and letter. A length of zero or less gives an empty string.
            int range = onlyNumber ? 10 : chars.Length;
            StringBuilder sb = new StringBuilder();
            lock (Rand)
            {
                for (int i = 0; i < length; i++) sb.Append(chars[Rand.Next(range)]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// 对象转 JSON 字符串
        /// </summary>
        public static string ConvertJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }
    }
}
