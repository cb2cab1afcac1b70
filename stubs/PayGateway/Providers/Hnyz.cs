// Stand-in for the hnyz aggregate-pay API (url = gateway/hnyz): /api/pay/unifiedOrder (authCode in channelExtra),
// /api/pay/query, /api/refund/refundOrder (mchOrderNo = the sale's, mchRefundNo = the refund's), /api/refund/query;
// JSON, sorted MD5 "&key=" signature checked with the gateway key. code 0 with data (sale orderState, queries and
// refund state: 2 done, 1 in progress); code 11 with msg for an unknown order. jp speaks the same API (Jp.cs).
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Hnyz : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public virtual string Prefix => "/hnyz/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["mchNo"]) || string.IsNullOrEmpty((string)req["appId"])) return Reply(10, "缺少参数mchNo/appId", null);
            if (!Md5Sign.Check(req)) return Reply(12, "签名错误", null);
            switch (path.Substring(Prefix.Length))
            {
                case "api/pay/unifiedOrder":
                    string authCode = (string)Md5Sign.Parse((string)req["channelExtra"] ?? "{}")["authCode"];
                    Md5Order sale = Book.Pay(Md5Sign.Yuan((string)req["amount"], true), authCode, (string)req["mchOrderNo"]);
                    return Reply(0, "SUCCESS", new JObject { { "orderState", Md5Book.Done(sale) ? 2 : 1 }, { "payOrderId", sale.No }, { "mchOrderNo", (string)req["mchOrderNo"] } });
                case "api/pay/query":
                    Md5Order order = Book.Find((string)req["mchOrderNo"], false);
                    return order == null ? Reply(11, "订单不存在", null) : Reply(0, "SUCCESS", new JObject { { "state", Md5Book.Done(order) ? 2 : 1 }, { "payOrderId", order.No }, { "mchOrderNo", (string)req["mchOrderNo"] } });
                case "api/refund/refundOrder":
                    Md5Order refund = Book.Refund((string)req["mchOrderNo"], Md5Sign.Yuan((string)req["refundAmount"], true), out string error, (string)req["mchRefundNo"]);
                    return refund == null ? Reply(11, error, null) : Refund(refund, (string)req["mchRefundNo"]);
                case "api/refund/query":
                    Md5Order known = Book.Find((string)req["mchRefundNo"], true);
                    return known == null ? Reply(11, "订单不存在", null) : Refund(known, (string)req["mchRefundNo"]);
                default:
                    return Reply(404, "未知交易", null);
            }
        }

        private static string Refund(Md5Order refund, string mchRefundNo)
        {
            return Reply(0, "SUCCESS", new JObject { { "state", Md5Book.Done(refund) ? 2 : 1 }, { "refundOrderId", refund.No }, { "mchRefundNo", mchRefundNo } });
        }

        private static string Reply(int code, string msg, JObject data)
        {
            JObject reply = new JObject { { "code", code }, { "msg", msg } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
