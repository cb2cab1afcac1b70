// Stand-in for the jcsf pay API (url = gateway/jcsf): /pay/api/1.0/b2cUnifiedOrder, queryOrder, refund (refundOrderNo =
// the sale's mchOrderNo, mchOrderNo = the refund's), refundQuery; JSON, sorted MD5 "&key=" signature (lower case)
// checked with the gateway key. code 200 done; 2002 with data.transStat USERPAYING/REFUNDING in progress; 4004 without
// data for an unknown order; query data.transStat SUCCESS.
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Jcsf : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/jcsf/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["mchNo"]) || string.IsNullOrEmpty((string)req["appId"])) return Reply("4001", "缺少参数mchNo/appId", null);
            if (!Md5Sign.Check(req)) return Reply("4002", "签名错误", null);
            switch (path.Substring(Prefix.Length))
            {
                case "pay/api/1.0/b2cUnifiedOrder":
                    return Answer(Book.Pay(Md5Sign.Yuan((string)req["amount"], true), (string)req["authCode"], (string)req["mchOrderNo"]), "USERPAYING");
                case "pay/api/1.0/queryOrder":
                    return Query(Book.Find((string)req["mchOrderNo"], false), "USERPAYING");
                case "pay/api/1.0/refund":
                    Md5Order refund = Book.Refund((string)req["refundOrderNo"], Md5Sign.Yuan((string)req["refundAmt"], true), out string error, (string)req["mchOrderNo"]);
                    return refund == null ? Reply("4004", error, null) : Answer(refund, "REFUNDING");
                case "pay/api/1.0/refundQuery":
                    return Query(Book.Find((string)req["mchOrderNo"], true), "REFUNDING");
                default:
                    return Reply("4040", "未知交易", null);
            }
        }

        private static string Answer(Md5Order order, string paying)
        {
            return Md5Book.Done(order) ? Reply("200", "成功", new JObject { { "transStat", "SUCCESS" } }) : Reply("2002", "交易处理中", new JObject { { "transStat", paying } });
        }

        private static string Query(Md5Order order, string paying)
        {
            if (order == null) return Reply("4004", "订单不存在", null);
            return Reply("200", "成功", new JObject { { "transStat", Md5Book.Done(order) ? "SUCCESS" : paying } });
        }

        private static string Reply(string code, string msg, JObject data)
        {
            JObject reply = new JObject { { "code", code }, { "msg", msg } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
