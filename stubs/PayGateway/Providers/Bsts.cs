// Stand-in for the bsts pay API (url in cydaren.ini = gateway/bsts): /api/v1/pay, /api/v1/payQuery (orderId),
// /api/v1/refund (channelOrderId = the sale's number, refundId = the refund's), /api/v1/refundQuery; JSON, sorted MD5
// "&key=" signature checked with the gateway key. retCode PAID (channelOrderId) / PAYING (payWay), REFUNDED /
// REFUNDING, NOTEXIST with retMsg for an unknown order.
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Bsts : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/bsts/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["merchantNo"]) || string.IsNullOrEmpty((string)req["terminalNo"])) return Reply("PARAMERROR", "缺少参数merchantNo/terminalNo");
            if (!Md5Sign.Check(req)) return Reply("SIGNERROR", "签名错误");
            switch (path.Substring(Prefix.Length))
            {
                case "api/v1/pay":
                    return Sale(Book.Pay(Md5Sign.Yuan((string)req["totalAmount"], true), (string)req["payCode"], (string)req["orderId"]));
                case "api/v1/payQuery":
                    return Sale(Book.Find((string)req["orderId"], false));
                case "api/v1/refund":
                    Md5Order refund = Book.Refund((string)req["channelOrderId"], Md5Sign.Yuan((string)req["refundAmount"], true), out string error, (string)req["refundId"]);
                    return refund == null ? Reply("NOTEXIST", error) : Refunded(refund);
                case "api/v1/refundQuery":
                    return Refunded(Book.Find((string)req["refundId"], true));
                default:
                    return Reply("NOTFOUND", "未知交易");
            }
        }

        private static string Sale(Md5Order order)
        {
            if (order == null) return Reply("NOTEXIST", "订单不存在");
            if (!Md5Book.Done(order)) return Reply("PAYING", "支付中", "payWay", new[] { "OTHER", "WECHAT", "ALIPAY", "UNIONPAY" }[Md5Book.Wallet(order.AuthCode)]);
            return Reply("PAID", "支付成功", "channelOrderId", order.ChannelNo);
        }

        private static string Refunded(Md5Order refund)
        {
            if (refund == null) return Reply("NOTEXIST", "退款单不存在");
            return Md5Book.Done(refund) ? Reply("REFUNDED", "退款成功", "refundOrderId", refund.No) : Reply("REFUNDING", "退款中");
        }

        private static string Reply(string retCode, string retMsg, string key = null, string value = null)
        {
            JObject reply = new JObject { { "retCode", retCode }, { "retMsg", retMsg } };
            if (key != null) reply[key] = value;
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
