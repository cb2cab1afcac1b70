// Stand-in for the hndh pay API (url = gateway/hndh): /api/pay/microPay, /api/pay/query (order_id: sale,
// refund_order_id: refund), /api/pay/refund (shop_order_id = the sale's number); JSON, sorted MD5 "&key=" signature
// checked with the gateway key. result_code success/fail(error_msg); sale pay_status success/paying, order_id = the
// gateway's order number; query order_status 01 paid / 00 paying, refund_status 05 done / 04 refunding.
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Hndh : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/hndh/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["shop_id"])) return Fail("缺少参数shop_id");
            if (!Md5Sign.Check(req)) return Fail("签名错误");
            switch (path.Substring(Prefix.Length))
            {
                case "api/pay/microPay":
                    Md5Order sale = Book.Pay(Md5Sign.Yuan((string)req["money"], false), (string)req["auth_code"], (string)req["order_id"]);
                    return Reply(new JObject { { "pay_status", Md5Book.Done(sale) ? "success" : "paying" }, { "order_id", sale.No } });
                case "api/pay/query":
                    bool isRefund = req["refund_order_id"] != null;
                    Md5Order order = Book.Find((string)(isRefund ? req["refund_order_id"] : req["order_id"]), isRefund);
                    if (order == null) return Fail("订单不存在");
                    bool done = Md5Book.Done(order);
                    return isRefund ? Reply(new JObject { { "refund_status", done ? "05" : "04" }, { "refund_order_id", order.No }, { "result_msg", done ? "退款成功" : "退款中" } })
                        : Reply(new JObject { { "order_status", done ? "01" : "00" }, { "transaction_id", order.ChannelNo }, { "result_msg", done ? "支付成功" : "支付中" } });
                case "api/pay/refund":
                    Md5Order refund = Book.Refund((string)req["shop_order_id"], Md5Sign.Yuan((string)req["money"], false), out string error, (string)req["refund_order_id"]);
                    if (refund == null) return Fail(error);
                    return Md5Book.Done(refund) ? Reply(new JObject { { "refund_order_id", refund.No } }) : Reply(new JObject { { "refund_order_id", refund.No } }, "processing");
                default:
                    return Fail("未知交易");
            }
        }

        private static string Fail(string why)
        {
            return new JObject { { "result_code", "fail" }, { "error_msg", why } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static string Reply(JObject reply, string resultCode = "success")
        {
            reply.AddFirst(new JProperty("result_code", resultCode));
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
