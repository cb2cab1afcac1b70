// Stand-in for the ls gateway (one address, JSON body with service upload_authcode, query_status, unified_refund,
// unified_query_refund; MD5 sign with the merchant's key, which the gateway does not hold; answers <leshua> XML).
// resp_code 0 handled, result_code 0 done; status 2 paid / 0 waiting, 11 refunded / 10 refunding. An auth code ending in 1-5
// stays waiting (and so does its refund) for that many answers; unknown orders get result_code 2.
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    /// <summary>
    /// Serves the four leshua services from an in-memory order book and answers with &lt;leshua&gt;
    /// XML. sign only has to be non-empty and is never verified, unlike the real gateway, which
    /// checks it. merchant_id is required but not matched against any merchant.
    /// </summary>
    public class Ls : IGatewayProvider
    {
        private readonly FormXmlBook Orders = new FormXmlBook("LS");

        public string Prefix => "/ls/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            foreach (string key in new[] { "service", "merchant_id", "nonce_str", "sign" })
                if (string.IsNullOrEmpty((string)req[key])) return FormXmlBook.WriteXml("leshua", "resp_code", "1", "resp_msg", "缺少参数" + key);
            switch ((string)req["service"])
            {
                case "upload_authcode": return Pay(req);
                case "query_status": return Query(Orders.Find((string)req["third_order_id"]));
                case "unified_refund": return Refund(req);
                case "unified_query_refund": return RefundQuery(Orders.Find((string)req["merchant_refund_id"]));
                default: return FormXmlBook.WriteXml("leshua", "resp_code", "1", "resp_msg", "未知服务");
            }
        }

        private string Pay(JObject req)
        {
            string authCode = (string)req["auth_code"] ?? "";
            if (!decimal.TryParse((string)req["amount"], out decimal fen) || fen <= 0 || authCode == "") return Failed("参数错误");
            return Query(Orders.Pay((string)req["third_order_id"], fen, authCode));
        }

        private string Query(FormXmlBook.Order order)
        {
            if (order == null || order.Orig != null) return Failed("订单不存在");
            return FormXmlBook.WriteXml("leshua", "resp_code", "0", "result_code", "0", "status", Orders.Pending(order) ? "0" : "2",
                "third_order_id", order.MchNo, "leshua_order_id", order.Id, "amount", order.Amount.ToString(), "pay_way", new[] { "WXZF", "ZFBZF", "UPSMZF" }[FormXmlBook.Wallet(order.AuthCode)]);
        }

        private string Refund(JObject req)
        {
            FormXmlBook.Order orig = Orders.Find((string)req["leshua_order_id"]);
            if (orig == null) return Failed("原订单不存在");
            decimal.TryParse((string)req["refund_amount"], out decimal fen);
            string why = Orders.Refund(orig, (string)req["merchant_refund_id"], fen, out FormXmlBook.Order refund, true);
            return why != null ? Failed(why) : RefundQuery(refund);
        }

        private string RefundQuery(FormXmlBook.Order refund)
        {
            if (refund == null || refund.Orig == null) return Failed("退款单不存在");
            return FormXmlBook.WriteXml("leshua", "resp_code", "0", "result_code", "0", "status", Orders.Pending(refund) ? "10" : "11",
                "leshua_order_id", refund.Orig.Id, "merchant_refund_id", refund.MchNo, "leshua_refund_id", refund.Id, "refund_amount", refund.Amount.ToString());
        }

        private static string Failed(string why)
        {
            return FormXmlBook.WriteXml("leshua", "resp_code", "0", "result_code", "2", "error_msg", why);
        }
    }
}
