// Stand-in for the yzf2 eco gateway (JSON to one gateway.do, method in the body, biz_content a JSON text; RSA2-signed
// requests, replies unsigned): {code 10000, msg, data}. trade.pay / trade.query answer data {order_status
// ORDER_SUCCESS / WAIT_PAY, out_order_no, pay_channel}, trade.refund / refund.query data {refund_status REFUND_SUCCESS /
// REFUND_INIT, out_request_no, trans_no}. An unknown order gets code 40004.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Yzf2 : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("YZ");

        public string Prefix => "/yzf2/";

        public string Handle(string path, string body)
        {
            JObject outer = JObject.Parse(body);
            if (string.IsNullOrEmpty((string)outer["b_app_id"]) || string.IsNullOrEmpty((string)outer["sign"]) || outer["biz_content"] == null)
                return Reply("40001", "缺少参数", null);
            JObject req = JObject.Parse((string)outer["biz_content"]);
            RsaFamilyBook.Order order;
            switch ((string)outer["method"])
            {
                case "ant.antfin.eco.cloudpay.trade.pay":
                    return Answer(Book.Sale((string)req["out_order_no"], RsaFamilyBook.Yuan((string)req["total_amount"], false), (string)req["auth_code"]));
                case "ant.antfin.eco.cloudpay.trade.query":
                    order = Book.Find((string)req["out_order_no"]);
                    return order == null || order.IsRefund ? Reply("40004", "原交易不存在", null) : Answer(order);
                case "ant.antfin.eco.cloudpay.trade.refund":
                    order = Book.Refund((string)req["out_order_no"], (string)req["out_request_no"], RsaFamilyBook.Yuan((string)req["refund_amount"], false), true, out string why);
                    return order == null ? Reply("40004", why, null) : Answer(order);
                case "ant.antfin.eco.cloudpay.trade.refund.query":
                    order = Book.Find((string)req["out_request_no"]);
                    return order == null || !order.IsRefund ? Reply("40004", "原交易不存在", null) : Answer(order);
                default:
                    return Reply("40404", "未知接口", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            bool done = Book.Done(order);
            if (order.IsRefund)
                return Reply("10000", "Success", new JObject { { "refund_status", done ? "REFUND_SUCCESS" : "REFUND_INIT" }, { "out_request_no", order.No }, { "trans_no", order.PlatformNo } });
            string head = order.AuthCode.Length >= 2 ? order.AuthCode.Substring(0, 2) : "";
            string channel = string.CompareOrdinal(head, "25") >= 0 && string.CompareOrdinal(head, "30") <= 0 ? "alipay" : "wechat";
            return Reply("10000", "Success", new JObject { { "order_status", done ? "ORDER_SUCCESS" : "WAIT_PAY" }, { "out_order_no", order.No }, { "trade_no", order.PlatformNo }, { "pay_channel", channel } });
        }

        private static string Reply(string code, string msg, JObject data)
        {
            JObject reply = new JObject { { "code", code }, { "msg", msg } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
