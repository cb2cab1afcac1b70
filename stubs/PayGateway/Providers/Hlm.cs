// Stand-in for the hlm gateway (JSON {data: "<JSON text>", sign, sign_type, source_num} to /api/mcsproxypay/v1/bizscan/,
// /query/, /refund/ and /api/mcsproxy/v1/device/bind/; RSA2-signed requests, replies unsigned): {resp_code 000000 /
// 000001 pending, resp_desc, data {party_order_id, trans_stat S/P}}; bind answers data.device_id. Queries name the
// merchant order_id and order_type P/R; an unknown order gets resp_code 100004.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Hlm : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("HM");

        public string Prefix => "/hlm/";

        public string Handle(string path, string body)
        {
            JObject outer = JObject.Parse(body);
            // The sign is only checked for being present and is never verified, so any non-empty
            // value passes, while the real gateway checks the RSA2 signature of the request.
            if (string.IsNullOrEmpty((string)outer["source_num"]) || string.IsNullOrEmpty((string)outer["sign"]) || outer["data"] == null)
                return Reply("100001", "缺少参数", null);
            JObject req = JObject.Parse((string)outer["data"]);
            RsaFamilyBook.Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "api/mcsproxy/v1/device/bind/":
                    if (string.IsNullOrEmpty((string)req["shop_id"])) return Reply("100001", "缺少门店", null);
                    return Reply("000000", "绑定成功", new JObject { { "device_id", (string)req["device_id"] } });
                case "api/mcsproxypay/v1/bizscan/":
                    return Answer(Book.Sale((string)req["order_id"], RsaFamilyBook.Yuan((string)req["trans_amt"], false), (string)req["auth_code"]), false);
                case "api/mcsproxypay/v1/refund/":
                    order = Book.Refund((string)req["party_order_id"], (string)req["order_id"], RsaFamilyBook.Yuan((string)req["refund_amt"], false), true, out string why);
                    return order == null ? Reply("100004", why, null) : Answer(order, false);
                case "api/mcsproxypay/v1/query/":
                    order = Book.Find((string)req["order_id"]);
                    return order == null || order.IsRefund != ((string)req["order_type"] == "R") ? Reply("100004", "原交易不存在", null) : Answer(order, true);
                default:
                    return Reply("100404", "未知交易", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order, bool query)
        {
            bool done = Book.Done(order);
            JObject data = new JObject { { "order_id", order.No }, { "party_order_id", order.PlatformNo }, { "trans_stat", done ? "S" : "P" } };
            return Reply(done || query ? "000000" : "000001", done ? "交易成功" : "交易处理中", data);
        }

        private static string Reply(string code, string desc, JObject data)
        {
            JObject reply = new JObject { { "resp_code", code }, { "resp_desc", desc } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
