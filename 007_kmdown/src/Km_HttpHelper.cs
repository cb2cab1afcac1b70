/*
 * Sends GET or POST requests with HttpWebRequest and returns the response body read as UTF-8. Both
 * public methods pass into Send, which sets a 15 second timeout and writes a body only when one is
 * given. On any exception Send puts the message in err, logs the URL with the exception, and
 * returns an empty string. On success err is left as the caller set it.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Vallanor.Common;

namespace km_down
{
    public static class Km_HttpHelper
    {
        /// <summary>
        /// GET 请求，返回应答内容；出错时 err 为错误信息
        /// </summary>
        public static string SendRequest(string url, ref string err)
        {
            return Send(url, "GET", null, null, ref err);
        }

        /// <summary>
        /// POST 请求，返回应答内容；出错时 err 为错误信息
        /// </summary>
        public static string SendPost(string url, ref string err, string body, string contentType)
        {
            return Send(url, "POST", body, contentType, ref err);
        }

        private static string Send(string url, string method, string body, string contentType, ref string err)
        {
            try
            {
                // ServicePointManager.SecurityProtocol is static, so this assignment applies to
                // every later request in the process, not only this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                req.Timeout = 15 * 1000;
                // GET passes a null body, so no content type or length is set. A POST with an
                // empty string still sends Content-Length 0.
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = contentType;
                    req.ContentLength = data.Length;
                    using (Stream rs = req.GetRequestStream())
                    {
                        rs.Write(data, 0, data.Length);
                    }
                }
                // A non-success status makes GetResponse throw WebException, so an HTTP error ends
                // in the catch with an empty result instead of the error body.
                using (HttpWebResponse rsp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(rsp.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
                Km_Log.WriteLog("请求失败：" + url, "Km_HttpHelper." + method, ex);
                return "";
            }
        }
    }
}
