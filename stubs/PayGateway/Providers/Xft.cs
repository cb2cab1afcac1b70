// Stand-in for the xft unified-charge API (url = gateway/xft): /transaction/unify/charge/pay, /query (by out_trade_no:
// sale or refund), /refund (by third_trade_no); JSON, sorted MD5 "&key=" signature checked with the gateway key.
// code "" accepted (else failure code and message), data.state 00 done, 02 in progress; unknown order: code 40004.
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Xft : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/xft/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["app_id"])) return Reply("40001", "缺少参数app_id", null);
            if (!Md5Sign.Check(req)) return Reply("40002", "签名错误", null);
            switch (path.Substring(Prefix.Length))
            {
                case "transaction/unify/charge/pay":
                    string authCode = (string)Md5Sign.Parse((string)req["extra"] ?? "{}")["auth_code"];
                    Md5Order sale = Book.Pay(Md5Sign.Yuan((string)req["amount"], true), authCode, (string)req["out_trade_no"]);
                    return Reply("", "", State(sale));
                case "transaction/unify/charge/query":
                    Md5Order order = Book.Find((string)req["out_trade_no"], false) ?? Book.Find((string)req["out_trade_no"], true);
                    return order == null ? Reply("40004", "订单不存在", null) : Reply("", "", State(order));
                case "transaction/unify/charge/refund":
                    Md5Order refund = Book.Refund((string)req["third_trade_no"], Md5Sign.Yuan((string)req["refund_amount"], true), out string error, (string)req["out_refund_no"]);
                    return refund == null ? Reply("40004", error, null) : Reply("", "", State(refund));
                default:
                    return Reply("40404", "未知交易", null);
            }
        }

        private static JObject State(Md5Order order)
        {
            return new JObject { { "state", Md5Book.Done(order) ? "00" : "02" }, { "third_trade_no", order.No } };
        }

        private static string Reply(string code, string message, JObject data)
        {
            return new JObject { { "code", code }, { "message", message }, { "data", data } }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
