// Stand-in for the syb barcode-pay API (url = gateway/syb): /barcodepay, /query, /refund (out_trade_no = the sale's
// number), /queryrefund (out_refund_no = the refund's terminal_trace); JSON, key_sign = MD5 of the fields before it in
// their order "k=v&" then "access_token=" key, checked with the gateway key. return_code 01; result_code 01 done, 03 in
// progress (queries: trade_state SUCCESS/USERPAYING/REFUNDING), 02 failed (unknown order).
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Syb : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/syb/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["merchant_no"]) || string.IsNullOrEmpty((string)req["terminal_id"])) return Reply("02", "缺少参数merchant_no/terminal_id", null);
            string signed = string.Concat(Md5Sign.Fields(req).TakeWhile(f => f.Key != "key_sign").Where(f => f.Value != "").Select(f => f.Key + "=" + f.Value + "&"));
            if ((string)req["key_sign"] != Md5Sign.Md5(signed + "access_token=" + Md5Sign.Key)) return Reply("02", "签名错误", null);
            switch (path.Substring(Prefix.Length))
            {
                case "barcodepay":
                    Md5Order sale = Book.Pay(Md5Sign.Yuan((string)req["total_fee"], true), (string)req["auth_no"], (string)req["terminal_trace"]);
                    return Reply("01", "支付成功", new JObject { { "result_code", Md5Book.Done(sale) ? "01" : "03" }, { "out_trade_no", sale.No }, { "channel_order_no", sale.ChannelNo } });
                case "query":
                    return Query(Book.Find((string)req["out_trade_no"], false), "USERPAYING");
                case "refund":
                    Md5Order refund = Book.Refund((string)req["out_trade_no"], Md5Sign.Yuan((string)req["refund_fee"], true), out string error, (string)req["terminal_trace"]);
                    if (refund == null) return Reply("01", error, new JObject { { "result_code", "02" } });
                    return Reply("01", "退款成功", new JObject { { "result_code", Md5Book.Done(refund) ? "01" : "03" }, { "out_refund_no", refund.No } });
                case "queryrefund":
                    return Query(Book.Find((string)req["out_refund_no"], true), "REFUNDING");
                default:
                    return Reply("02", "未知交易", null);
            }
        }

        private static string Query(Md5Order order, string paying)
        {
            if (order == null) return Reply("01", "订单不存在", new JObject { { "result_code", "02" } });
            return Reply("01", "查询成功", new JObject { { "result_code", "01" }, { "trade_state", Md5Book.Done(order) ? "SUCCESS" : paying }, { "channel_order_no", order.ChannelNo } });
        }

        private static string Reply(string returnCode, string returnMsg, JObject result)
        {
            JObject reply = new JObject { { "return_code", returnCode }, { "return_msg", returnMsg } };
            if (result != null) reply.Merge(result);
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
