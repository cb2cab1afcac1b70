// Stand-in for the lt open API (lt_url = gateway/lt): POST /open/pay, /open/pay/query, /open/refund (outTransactionId =
// the sale's), /open/refund/query with the fields in the query string; sorted MD5 "&key=" over every field (empty ones
// too) checked with the gateway key. code SUCCESS with orderStatus SUCCESS/NOTPAY, outTransactionId, refundNo;
// code FAILED with subCode USER_PAYING/REFUNDING while in progress, else subCode and subMsg (ORDER_NOT_EXIST).
using System.Net;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Lt : IGatewayHttpProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/lt/";

        public string Handle(string path, string body)
        {
            return ""; // the fields come in the query string: the gateway calls the overload below
        }

        public string Handle(HttpListenerRequest request, string body, WebHeaderCollection answerHeaders)
        {
            string path = request.Url.AbsolutePath;
            JObject req = Md5Sign.Form(request.Url.Query.TrimStart('?'));
            if (string.IsNullOrEmpty((string)req["appId"]) || string.IsNullOrEmpty((string)req["merchantCode"])) return Fail("MISSING_PARAM", "缺少参数appId/merchantCode");
            string sign = (string)req["sign"];
            req.Remove("sign");
            if (!string.Equals(sign, Md5Sign.Sorted(Md5Sign.Fields(req), "key", true), System.StringComparison.OrdinalIgnoreCase)) return Fail("SIGN_ERROR", "签名错误");
            switch (path.Substring(Prefix.Length))
            {
                case "open/pay":
                    Md5Order sale = Book.Pay(Md5Sign.Yuan((string)req["totalAmount"], false), (string)req["authCode"], (string)req["outTradeNo"]);
                    return Md5Book.Done(sale) ? Paid(sale) : Fail("USER_PAYING", "用户支付中");
                case "open/pay/query":
                    Md5Order order = Book.Find((string)req["outTradeNo"], false);
                    if (order == null) return Fail("ORDER_NOT_EXIST", "订单不存在");
                    return Md5Book.Done(order) ? Paid(order) : new JObject { { "code", "SUCCESS" }, { "msg", "成功" }, { "orderStatus", "NOTPAY" } }.ToString(Newtonsoft.Json.Formatting.None);
                case "open/refund":
                    Md5Order refund = Book.Refund((string)req["outTransactionId"], Md5Sign.Yuan((string)req["refundAmount"], false), out string error, (string)req["refundNo"]);
                    return refund == null ? Fail("ORDER_NOT_EXIST", error) : Refunded(refund, (string)req["refundNo"]);
                case "open/refund/query":
                    Md5Order known = Book.Find((string)req["refundNo"], true);
                    return known == null ? Fail("ORDER_NOT_EXIST", "退款单不存在") : Refunded(known, (string)req["refundNo"]);
                default:
                    return Fail("NOT_FOUND", "未知交易");
            }
        }

        private static string Paid(Md5Order order)
        {
            return new JObject { { "code", "SUCCESS" }, { "msg", "成功" }, { "orderStatus", "SUCCESS" }, { "outTransactionId", order.No } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static string Refunded(Md5Order refund, string refundNo)
        {
            if (!Md5Book.Done(refund)) return Fail("REFUNDING", "退款处理中");
            return new JObject { { "code", "SUCCESS" }, { "msg", "成功" }, { "refundNo", refundNo }, { "refundTransactionId", refund.No } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static string Fail(string subCode, string subMsg)
        {
            return new JObject { { "code", "FAILED" }, { "msg", "业务失败" }, { "subCode", subCode }, { "subMsg", subMsg } }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
