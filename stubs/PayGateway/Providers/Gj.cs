// Stand-in for the gj aggregate-payment gateway (/payapi/pay/barcode, query_order, refund_order, query_refund;
// form body with service, apikey, MD5 sign with the merchant's key, which the gateway does not hold; JSON answers).
// status 10000 handled (paystatus 1 paid, 0 waiting, 2 failed), 10001 refund in progress, 4000 refused. An auth code
// ending in 1-5 stays waiting (and so does its refund) for that many answers; a refund of an unknown or unpaid order gets status 4000.
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Gj : IGatewayProvider
    {
        private readonly FormXmlBook Orders = new FormXmlBook("GJ");

        public string Prefix => "/gj/";

        public string Handle(string path, string body)
        {
            // Values are kept exactly as sent, with no URL decoding, unlike a standard form
            // parser, so a percent-encoded value reaches the handlers still encoded.
            System.Collections.Generic.Dictionary<string, string> req = FormXmlBook.Form(body);
            // The sign is only checked for presence and is never verified here, unlike the real
            // gateway, which checks the MD5 sign made with the merchant's key.
            foreach (string key in new[] { "service", "apikey", "nonce_str", "sign" })
                if (FormXmlBook.Get(req, key) == "") return Refused("缺少参数" + key);
            switch (path.Split('/').Last())
            {
                case "barcode": return Pay(req);
                case "query_order": return Query(Orders.Find(FormXmlBook.Get(req, "orderid")) ?? Orders.Find(FormXmlBook.Get(req, "mch_orderid")));
                case "refund_order": return Refund(req);
                case "query_refund": return RefundQuery(Orders.Find(FormXmlBook.Get(req, "mch_refund_no")));
                default: return Refused("未知接口");
            }
        }

        private string Pay(System.Collections.Generic.Dictionary<string, string> req)
        {
            string authCode = FormXmlBook.Get(req, "dynamic_id");
            if (!decimal.TryParse(FormXmlBook.Get(req, "money"), out decimal money) || money <= 0 || authCode == "") return Refused("参数错误");
            return Query(Orders.Pay(FormXmlBook.Get(req, "mch_orderid"), money, authCode));
        }

        private string Query(FormXmlBook.Order order)
        {
            if (order == null || order.Orig != null) return Refused("订单不存在");
            return Reply(new JObject { { "status", "10000" }, { "message", "成功" }, { "paystatus", Orders.Pending(order) ? "0" : "1" },
                { "orderid", order.Id }, { "mch_orderid", order.MchNo }, { "money", order.Amount.ToString("0.00") } });
        }

        private string Refund(System.Collections.Generic.Dictionary<string, string> req)
        {
            FormXmlBook.Order orig = Orders.Find(FormXmlBook.Get(req, "orderid"));
            if (orig == null) return Refused("原订单不存在");
            decimal.TryParse(FormXmlBook.Get(req, "refundmoney"), out decimal money);
            string why = Orders.Refund(orig, FormXmlBook.Get(req, "mch_refund_no"), money, out FormXmlBook.Order refund, true);
            if (why != null) return Refused(why);
            if (Orders.Pending(refund)) return Reply(new JObject { { "status", "10001" }, { "message", "退款处理中" }, { "mch_refund_no", refund.MchNo } });
            return Reply(new JObject { { "status", "10000" }, { "message", "退款成功" }, { "orderid", refund.Id }, { "mch_refund_no", refund.MchNo }, { "refundmoney", money.ToString("0.00") } });
        }

        private string RefundQuery(FormXmlBook.Order refund)
        {
            if (refund == null || refund.Orig == null) return Refused("退款单不存在");
            if (Orders.Pending(refund)) return Reply(new JObject { { "status", "10001" }, { "message", "退款处理中" } });
            return Reply(new JObject { { "status", "10000" }, { "message", "成功" }, { "lists", new JArray { new JObject { { "orderid", refund.Id }, { "refundmoney", refund.Amount.ToString("0.00") } } } } });
        }

        private static string Refused(string message)
        {
            return Reply(new JObject { { "status", "4000" }, { "message", message } });
        }

        private static string Reply(JObject reply)
        {
            return reply.ToString(Formatting.None);
        }
    }
}
