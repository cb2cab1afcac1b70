// Stand-in for the dhnh scan-pay API (url = gateway/dhnh/, one address): JSON with Func ABCPaySwept (sale), GetStatus,
// Refund (OrderNo = the sale's number, RefundNo = the refund's), RefundQuery; sign = lower-case MD5 of the values before
// it in their order then the key, checked with the gateway key. Code 00 done (trade_no) / refund accepted, 01 in
// progress, 03 with Msg when refused or unknown.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Dhnh : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/dhnh/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["mch_id"])) return Reply("03", "缺少参数mch_id", null);
            string signed = string.Concat(Md5Sign.Fields(req).TakeWhile(f => f.Key != "sign").Select(f => f.Value));
            if ((string)req["sign"] != Md5Sign.Md5(signed + Md5Sign.Key).ToLower()) return Reply("03", "签名错误", null);
            switch ((string)req["Func"])
            {
                case "ABCPaySwept":
                    return Status(Book.Pay(Md5Sign.Yuan((string)req["BillAmt"], true), (string)req["auth_code"], (string)req["OrderNo"]));
                case "GetStatus":
                    return Status(Book.Find((string)req["OrderNo"], false));
                case "Refund":
                    Md5Order refund = Book.Refund((string)req["OrderNo"], Md5Sign.Yuan((string)req["Refund_fee"], true), out string error, (string)req["RefundNo"]);
                    return refund == null ? Reply("03", error, null) : Reply("00", "退款已受理", new JObject { { "refund_id", refund.No } });
                case "RefundQuery":
                    return Status(Book.Find((string)req["RefundNo"], true));
                default:
                    return Reply("03", "未知交易", null);
            }
        }

        private static string Status(Md5Order order)
        {
            if (order == null) return Reply("03", "订单不存在", null);
            return Md5Book.Done(order) ? Reply("00", "成功", new JObject { { "trade_no", order.No } }) : Reply("01", "处理中", null);
        }

        private static string Reply(string code, string msg, JObject more)
        {
            JObject reply = new JObject { { "Code", code }, { "Msg", msg } };
            if (more != null) reply.Merge(more);
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
