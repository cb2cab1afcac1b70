// Stand-in for the cls merchant API (JSON {orgId, storeId, data, sign} to url + /api/merchant/pay_scanPay,
// /order_query_org, /refund_org; the data block RSA2-signed, replies unsigned): {status 1, message, pay_status,
// data {trade_no, out_trade_no, pay_status 1 paid / 2 pending / 6 refunded, pay_status_desc}}. The sale's and the
// refund's amounts are in fen; the refund names the sale's trade_no or out_trade_no and
// is answered with the sale's out_trade_no, whose query then shows the refund. An unknown order gets status 0.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Cls : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("CL");
        private readonly Dictionary<RsaFamilyBook.Order, RsaFamilyBook.Order> Refunds = new Dictionary<RsaFamilyBook.Order, RsaFamilyBook.Order>();

        public string Prefix => "/cls/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            JObject data = req["data"] as JObject;
            if (data == null || string.IsNullOrEmpty((string)req["orgId"]) || string.IsNullOrEmpty((string)req["storeId"]) || string.IsNullOrEmpty((string)req["sign"]))
                return Reply("0", "缺少参数", null, null);
            RsaFamilyBook.Order order, refund;
            switch (path.Substring(Prefix.Length))
            {
                case "api/merchant/pay_scanPay":
                    order = Book.Sale((string)data["out_trade_no"], RsaFamilyBook.Yuan((string)data["total_amount"], true), (string)data["code"]);
                    string status = Book.Done(order) ? "1" : "2";
                    return Reply("1", "成功", status, Data(order, status));
                case "api/merchant/order_query_org":
                    order = Book.Find((string)data["out_trade_no"]);
                    if (order == null || order.IsRefund) return Reply("0", "原交易不存在", null, null);
                    bool refunded = Refunds.TryGetValue(order, out refund);
                    return Reply("1", "成功", null, Data(order, Book.Done(refunded ? refund : order) ? (refunded ? "6" : "1") : "2"));
                case "api/merchant/refund_org":
                    refund = Book.Refund((string)data["out_trade_no"], null, RsaFamilyBook.Yuan((string)data["refund_amount"], true), true, out string why);
                    if (refund == null) return Reply("0", why, null, null);
                    order = Book.Find((string)data["out_trade_no"]);
                    Refunds[order] = refund;
                    return Reply("1", "退款受理成功", null, Data(order, "2"));
                default:
                    return Reply("0", "未知交易", null, null);
            }
        }

        private static JObject Data(RsaFamilyBook.Order order, string payStatus)
        {
            string desc = payStatus == "1" ? "支付成功" : payStatus == "6" ? "已退款" : "处理中";
            return new JObject { { "trade_no", order.PlatformNo }, { "out_trade_no", order.No }, { "pay_status", payStatus }, { "pay_status_desc", desc } };
        }

        private static string Reply(string status, string message, string payStatus, JObject data)
        {
            JObject reply = new JObject { { "status", status }, { "message", message } };
            if (payStatus != null) reply["pay_status"] = payStatus;
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
