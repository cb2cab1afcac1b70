// Stand-in for the hyzf gateway (JSON to hyzf_url + /api/fy/gateway/unifiedPayment/createPay, /query/payResult,
// /unifiedPayment/refund, /query/refunPayResult; MD5withRSA-signed requests, replies unsigned): {success, msg,
// data {payStatus S done / I pending, result, tradeNo}}. The refund names the sale's tradeNo; an unknown order gets
// success false.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Hyzf : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("HY");

        public string Prefix => "/hyzf/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            // The sign is only checked for being present and is never verified, so any non-empty
            // value passes, while the real gateway checks the MD5withRSA signature of the request.
            if (string.IsNullOrEmpty((string)req["partner_id"]) || string.IsNullOrEmpty((string)req["sign"]))
                return Reply(false, "缺少参数", null);
            RsaFamilyBook.Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "api/fy/gateway/unifiedPayment/createPay":
                    return Answer(Book.Sale((string)req["request_no"], RsaFamilyBook.Yuan((string)req["amount"], false), (string)req["auth_code"]));
                case "api/fy/gateway/query/payResult":
                    order = Book.Find((string)req["request_no"]);
                    return order == null || order.IsRefund ? Reply(false, "原交易不存在", null) : Answer(order);
                case "api/fy/gateway/unifiedPayment/refund":
                    order = Book.Refund((string)req["orig_outer_trade_no"], (string)req["request_no"], RsaFamilyBook.Yuan((string)req["refund_amount"], false), true, out string why);
                    return order == null ? Reply(false, why, null) : Answer(order);
                case "api/fy/gateway/query/refunPayResult":
                    order = Book.Find((string)req["refun_request_no"]);
                    return order == null || !order.IsRefund ? Reply(false, "原交易不存在", null) : Answer(order);
                default:
                    return Reply(false, "未知交易", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            bool done = Book.Done(order);
            return Reply(true, "成功", new JObject { { "payStatus", done ? "S" : "I" }, { "result", done }, { "outerTradeNo", order.No }, { "tradeNo", order.PlatformNo } });
        }

        private static string Reply(bool success, string msg, JObject data)
        {
            JObject reply = new JObject { { "success", success }, { "msg", msg } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
