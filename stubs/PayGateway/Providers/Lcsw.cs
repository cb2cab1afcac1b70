// Stand-in for the lcsw gateway (…/pay/open/barcodepay, query, refund; JSON, key_sign MD5 with the merchant's key,
// which the gateway does not hold). return_code 01 = handled; result_code 01 paid, 03 pending, 02 failed.
// An auth code ending in 1-5 stays pending for that many answers; unknown orders get result_code 02.
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    /// <summary>
    /// Serves barcodepay, query and refund from an in-memory order book instead of a real acquirer.
    /// key_sign only has to be non-empty and is never checked against any key, unlike the real
    /// gateway, which verifies it. A payment is answered with the same status reply as a query.
    /// </summary>
    public class Lcsw : IGatewayProvider
    {
        private readonly FormXmlBook Orders;

        public Lcsw()
        {
            Orders = new FormXmlBook(Prefix.Trim('/').ToUpper());
        }

        public virtual string Prefix => "/lcsw/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            foreach (string key in new[] { "merchant_no", "terminal_id", "terminal_trace", "key_sign" })
                if (string.IsNullOrEmpty((string)req[key])) return Reply("02", "缺少参数" + key, null);
            switch (path.Split('/').Last())
            {
                case "barcodepay": return Pay(req);
                case "query": return Query(Orders.Find((string)req["pay_trace"]));
                case "refund": return Refund(req);
                default: return Reply("02", "未知交易", null);
            }
        }

        private string Pay(JObject req)
        {
            string authCode = (string)req["auth_no"] ?? "";
            if (!decimal.TryParse((string)req["total_fee"], out decimal fen) || fen <= 0 || authCode == "")
                return Reply("01", "参数错误", new JObject { { "result_code", "02" } });
            return Query(Orders.Pay((string)req["terminal_trace"], fen, authCode));
        }

        private string Query(FormXmlBook.Order order)
        {
            if (order == null || order.Orig != null) return Reply("01", "订单不存在", new JObject { { "result_code", "02" } });
            bool pending = Orders.Pending(order);
            return Reply("01", pending ? "需要用户输入支付密码" : "支付成功", new JObject {
                { "result_code", pending ? "03" : "01" }, { "trade_state", pending ? "USERPAYING" : "SUCCESS" },
                { "pay_type", new[] { "010", "020", "110" }[FormXmlBook.Wallet(order.AuthCode)] },
                { "terminal_trace", order.MchNo }, { "total_fee", order.Amount.ToString() }, { "out_trade_no", order.Id } });
        }

        private string Refund(JObject req)
        {
            FormXmlBook.Order orig = Orders.Find((string)req["out_trade_no"]);
            if (orig == null) return Reply("01", "原订单不存在", new JObject { { "result_code", "02" } });
            decimal.TryParse((string)req["refund_fee"], out decimal fen);
            string why = Orders.Refund(orig, (string)req["terminal_trace"], fen, out FormXmlBook.Order refund);
            if (why != null) return Reply("01", why, new JObject { { "result_code", "02" } });
            return Reply("01", "退款成功", new JObject { { "result_code", "01" }, { "out_trade_no", orig.Id }, { "out_refund_no", refund.Id }, { "refund_fee", fen.ToString() } });
        }

        private static string Reply(string returnCode, string msg, JObject fields)
        {
            JObject reply = new JObject { { "return_code", returnCode }, { "return_msg", msg } };
            if (fields != null) reply.Merge(fields);
            return reply.ToString(Formatting.None);
        }
    }
}
