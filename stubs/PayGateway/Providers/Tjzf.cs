// Stand-in for the tjzf open platform (JSON to url + /order/reverseScan sale, /query/tradeQuery, /order/refund,
// /query/refundQuery; RSA-signed requests, replies unsigned): code 0000 and respData {bizCode, bizMsg, tranSts, sxfUuid}.
// tranSts SUCCESS / PAYING, REFUNDSUC / REFUNDING; an unknown order gets respData without tranSts, bizCode 2002.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Tjzf : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("TJ");

        public string Prefix => "/tjzf/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            JObject data = req["reqData"] as JObject;
            // sign only has to be present; the tjzf platform verifies the RSA signature, unlike
            // this stub.
            if (data == null || string.IsNullOrEmpty((string)req["orgId"]) || string.IsNullOrEmpty((string)req["sign"]) || string.IsNullOrEmpty((string)data["mno"]))
                return Reply("0001", "缺少参数", null);
            string ordNo = (string)data["ordNo"];
            RsaFamilyBook.Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "order/reverseScan":
                    return Answer(Book.Sale(ordNo, RsaFamilyBook.Yuan((string)data["amt"], false), (string)data["authCode"]));
                case "order/refund":
                    order = Book.Refund((string)data["origSxfUuid"], ordNo, RsaFamilyBook.Yuan((string)data["amt"], false), true, out string why);
                    return order == null ? Reply("0000", "成功", new JObject { { "bizCode", "2002" }, { "bizMsg", why } }) : Answer(order);
                case "query/tradeQuery":
                case "query/refundQuery":
                    order = Book.Find(ordNo);
                    if (order == null || order.IsRefund != path.EndsWith("refundQuery")) return Reply("0000", "成功", new JObject { { "bizCode", "2002" }, { "bizMsg", "原交易不存在" } });
                    return Answer(order);
                default:
                    return Reply("0404", "未知交易", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            bool done = Book.Done(order);
            string status = order.IsRefund ? (done ? "REFUNDSUC" : "REFUNDING") : (done ? "SUCCESS" : "PAYING");
            return Reply("0000", "成功", new JObject { { "bizCode", "0000" }, { "bizMsg", "成功" }, { "tranSts", status }, { "ordNo", order.No }, { "sxfUuid", order.PlatformNo } });
        }

        private static string Reply(string code, string msg, JObject respData)
        {
            JObject reply = new JObject { { "code", code }, { "msg", msg } };
            if (respData != null) reply["respData"] = respData;
            return reply.ToString(Formatting.None);
        }
    }
}
