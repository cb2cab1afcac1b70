// Stand-in for the sg pay server (sg_url = gateway/sg): form posts /payserver/Unifiedorder (amount in fen),
// /payserver/MemQuerystate, /payserver/Refunds (ordernum = the sale's, amount in yuan); sign = Base64 of the lower-case
// MD5 of the fields before it sorted "k=v&" (empty ones too) then "key=" key, checked with the gateway key. state 1 with
// data (a JSON string: order_status SUCCESS/USERPAYING) or outordernum; state 0 with msg when refused or unknown.
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Sg : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/sg/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Form(body);
            if (string.IsNullOrEmpty((string)req["memberid"])) return Reply("0", "缺少参数memberid", null);
            string md5 = Md5Sign.Sorted(Md5Sign.Fields(req).TakeWhile(f => f.Key != "sign"), "key", true).ToLower();
            if ((string)req["sign"] != Convert.ToBase64String(Encoding.UTF8.GetBytes(md5))) return Reply("0", "签名错误", null);
            switch (path.Substring(Prefix.Length))
            {
                case "payserver/Unifiedorder":
                    return Status(Book.Pay(Md5Sign.Yuan((string)req["amount"], true), (string)req["code"], (string)req["ordernum"]));
                case "payserver/MemQuerystate":
                    return Status(Book.Find((string)req["ordernum"], false));
                case "payserver/Refunds":
                    Md5Order refund = Book.Refund((string)req["ordernum"], Md5Sign.Yuan((string)req["amount"], false), out string error);
                    return refund == null ? Reply("0", error, null) : Reply("1", "退款成功", new JObject { { "outordernum", refund.No } });
                default:
                    return Reply("0", "未知交易", null);
            }
        }

        private static string Status(Md5Order order)
        {
            if (order == null) return Reply("0", "订单不存在", new JObject { { "data", "" } });
            string data = new JObject { { "order_status", Md5Book.Done(order) ? "SUCCESS" : "USERPAYING" }, { "ordernum", order.MerchantNos[0] }, { "outordernum", order.No } }.ToString(Newtonsoft.Json.Formatting.None);
            return Reply("1", "成功", new JObject { { "data", data } });
        }

        private static string Reply(string state, string msg, JObject more)
        {
            JObject reply = new JObject { { "state", state }, { "msg", msg } };
            if (more != null) reply.Merge(more);
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
