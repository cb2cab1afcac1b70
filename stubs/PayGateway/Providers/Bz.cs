// Stand-in for the bz smart-payment gateway (JSON to bz_url, method trade.pay / trade.query / trade.refund in the body,
// data a JSON text; RSA2-signed requests, replies unsigned): {code 0, msg, data {sub_code SUCCESS, sub_msg,
// order_status SUCCESS / WAIT, mch_order_no, pay_way}}. An unknown order gets sub_code ORDER_NOT_EXIST.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Bz : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("BZ");

        public string Prefix => "/bz/";

        public string Handle(string path, string body)
        {
            JObject outer = JObject.Parse(body);
            if (string.IsNullOrEmpty((string)outer["pay_key"]) || string.IsNullOrEmpty((string)outer["sign"]) || outer["data"] == null)
                return Reply("1", "缺少参数", null);
            JObject req = JObject.Parse((string)outer["data"]);
            RsaFamilyBook.Order order;
            switch ((string)outer["method"])
            {
                case "trade.pay":
                    return Answer(Book.Sale((string)req["mch_order_no"], RsaFamilyBook.Yuan((string)req["order_amount"], false), (string)req["auth_code"]));
                case "trade.query":
                    order = Book.Find((string)req["mch_order_no"]);
                    return order == null || order.IsRefund ? NotExist("原交易不存在") : Answer(order);
                case "trade.refund":
                    order = Book.Refund((string)req["mch_refund_order_no"], (string)req["mch_order_no"], RsaFamilyBook.Yuan((string)req["refund_amount"], false), false, out string why);
                    return order == null ? NotExist(why) : Answer(order);
                default:
                    return Reply("1", "未知接口", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            bool done = Book.Done(order);
            string head = order.IsRefund || order.AuthCode.Length < 2 ? "" : order.AuthCode.Substring(0, 2);
            string payWay = head == "62" ? "UNIONPAY" : string.CompareOrdinal(head, "25") >= 0 && string.CompareOrdinal(head, "30") <= 0 ? "ALIPAY" : "WECHAT";
            return Reply("0", "成功", new JObject { { "sub_code", "SUCCESS" }, { "sub_msg", "成功" }, { "order_status", done ? "SUCCESS" : "WAIT" }, { "mch_order_no", order.No }, { "trade_no", order.PlatformNo }, { "pay_way", payWay } });
        }

        private static string NotExist(string why)
        {
            return Reply("0", "成功", new JObject { { "sub_code", "ORDER_NOT_EXIST" }, { "sub_msg", why } });
        }

        private static string Reply(string code, string msg, JObject data)
        {
            JObject reply = new JObject { { "code", code }, { "msg", msg } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
