/*
 * Adapts CommonHelper.HttpByC to a ref error string. Success returns the body; failure returns an
 * empty string and puts the error text, possibly TimeoutText, in errMsg.
 */
namespace talmenex.Helper
{
    /// <summary>
    /// HTTP 请求：返回应答内容，失败时 errMsg 为错误信息
    /// </summary>
    public class Km_HttpHelper
    {
        public static string HttpByC(string method, string url, string contentType, int timeout, string postData, ref string errMsg)
        {
            string result;
            if (CommonHelper.HttpByC(method, url, contentType, timeout, postData, out result)) return result;
            errMsg = result;
            return "";
        }
    }
}
