// Stand-in for the hl1 gateway (…/mobileTrade/scanPay, scanQuery, scanRefund; JSON envelope with reqData and an MD5
// hmac with the merchant's key, which the gateway does not hold). code 000000 handled; data.tradeStatus 1 waiting,
// 2 done, 3 failed. An auth code ending in 1-5 stays waiting (and so does its refund) for that many answers; unknown orders get code 100004.
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Hl1 : IGatewayProvider
    {
        private readonly FormXmlBook Orders = new FormXmlBook("HL");

        public string Prefix => "/hl1/";

        public string Handle(string path, string body)
        {
            JObject envelope = JObject.Parse(body);
            JObject req = envelope["reqData"] as JObject;
            // Only the hmac's presence is checked here, and any non-empty value passes, while the
            // real gateway checks the MD5 hmac against the merchant's key.
            if (req == null || string.IsNullOrEmpty((string)envelope["hmac"])) return Reply("100001", "报文格式错误", null);
            foreach (string key in new[] { "merchantCode", "appConfigId", "orderId" })
                if (string.IsNullOrEmpty((string)req[key])) return Reply("100002", "缺少参数" + key, null);
            switch (path.Split('/').Last())
            {
                case "scanPay": return Pay(req);
                case "scanQuery": return Answer(Orders.Find((string)req["originOrderId"]));
                case "scanRefund": return Refund(req);
                default: return Reply("100003", "未知交易", null);
            }
        }

        private string Pay(JObject req)
        {
            string authCode = (string)req["authCode"] ?? "";
            if (!decimal.TryParse((string)req["tradeAmt"], out decimal fen) || fen <= 0 || authCode == "") return Reply("100002", "参数错误", null);
            return Answer(Orders.Pay((string)req["orderId"], fen, authCode));
        }

        private string Refund(JObject req)
        {
            FormXmlBook.Order orig = Orders.Find((string)req["originOrderId"]);
            if (orig == null) return Answer(null);
            decimal.TryParse((string)req["refundAmt"], out decimal fen);
            string why = Orders.Refund(orig, (string)req["orderId"], fen, out FormXmlBook.Order refund, true);
            return why != null ? Reply("000000", "成功", new JObject { { "tradeStatus", "3" }, { "respMsg", why } }) : Answer(refund);
        }

        private string Answer(FormXmlBook.Order order)
        {
            if (order == null) return Reply("100004", "原交易不存在", null);
            return Reply("000000", "成功", new JObject { { "tradeStatus", Orders.Pending(order) ? "1" : "2" }, { "orderId", order.Id }, { "merOrderId", order.MchNo }, { "tradeAmt", order.Amount.ToString() } });
        }

        private static string Reply(string code, string msg, JObject data)
        {
            JObject reply = new JObject { { "code", code }, { "msg", msg } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
