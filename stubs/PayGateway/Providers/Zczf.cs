// Stand-in for the zczf gateway (JSON to url + /zc.ZcPay/scanqrpay sale, /zc.Tranx/query, /zc.Tranx/refund; RSA-signed
// requests, replies unsigned): {code, msg, data {trxid, trxstatus}}, trxstatus 0000 done, 2008 pending; an unknown
// order gets code 3008 without data.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Zczf : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("ZC");

        public string Prefix => "/zczf/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            if (string.IsNullOrEmpty((string)req["appid"]) || string.IsNullOrEmpty((string)req["sign"]))
                return Reply("3001", "缺少参数", null);
            RsaFamilyBook.Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "zc.ZcPay/scanqrpay":
                    return Answer(Book.Sale((string)req["reqsn"], RsaFamilyBook.Yuan((string)req["trxamt"], true), (string)req["authcode"]));
                case "zc.Tranx/refund":
                    order = Book.Refund((string)req["oldtrxid"], (string)req["reqsn"], RsaFamilyBook.Yuan((string)req["trxamt"], true), true, out string why);
                    return order == null ? Reply("3008", why, null) : Answer(order);
                case "zc.Tranx/query":
                    order = Book.Find((string)req["trxid"]) ?? Book.Find((string)req["reqsn"]);
                    return order == null ? Reply("3008", "原交易不存在", null) : Answer(order);
                default:
                    return Reply("3404", "未知交易", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            return Reply("0000", "处理成功", new JObject { { "reqsn", order.No }, { "trxid", order.PlatformNo }, { "trxstatus", Book.Done(order) ? "0000" : "2008" } });
        }

        private static string Reply(string code, string msg, JObject data)
        {
            JObject reply = new JObject { { "code", code }, { "msg", msg } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
