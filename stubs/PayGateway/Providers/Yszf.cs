// Stand-in for the yszf gateway (JSON to pay_url + /standard/scanPay, /standard/tradeQuery and return_url +
// /ledger/mposrefund, /ledger/mposfindrefund; RSA2-signed requests, replies unsigned). Sale and query answer
// {sysRetcode, sysRetmsg, data {finRetcode 00 / 98 pending, outTrace}}, refund and refund query {sysRetCode,
// sysRetMsg, bizData {tradeRetCode 00 / 98, outTrace}}. Orders are found by the request's orgTrace or by outTrace;
// an unknown order gets finRetcode / tradeRetCode 12.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Yszf : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("YS");

        public string Prefix => "/yszf/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            JObject data = (req["data"] ?? req["bizData"]) as JObject;
            bool isRefund = path.Contains("/ledger/");
            if (data == null || string.IsNullOrEmpty((string)req["orgMercode"]) || string.IsNullOrEmpty((string)req["sign"]))
                return Reply(isRefund, "000099", "缺少参数", null);
            string orgTrace = (string)req["orgTrace"];
            RsaFamilyBook.Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "standard/scanPay":
                    return Answer(Book.Sale(orgTrace, RsaFamilyBook.Yuan((string)data["tradeAmt"], true), (string)data["authCode"]));
                case "ledger/mposrefund":
                    order = Book.Refund((string)data["oriOutTrace"], orgTrace, RsaFamilyBook.Yuan((string)data["transAmt"], true), true, out string why);
                    return order == null ? Failed(true, why) : Answer(order);
                case "standard/tradeQuery":
                case "ledger/mposfindrefund":
                    order = Book.Find((string)data["oriOrgTrace"]);
                    return order == null || order.IsRefund != isRefund ? Failed(isRefund, "原交易不存在") : Answer(order);
                default:
                    return Reply(isRefund, "000404", "未知交易", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            string code = Book.Done(order) ? "00" : "98";
            if (order.IsRefund)
                return Reply(true, "000000", "成功", new JObject { { "tradeRetCode", code }, { "tradeRetMsg", "成功" }, { "outTrace", order.PlatformNo } });
            return Reply(false, "000000", "成功", new JObject { { "finRetcode", code }, { "appendRetmsg", "成功" }, { "outTrace", order.PlatformNo } });
        }

        private static string Failed(bool isRefund, string why)
        {
            if (isRefund) return Reply(true, "000000", "成功", new JObject { { "tradeRetCode", "12" }, { "tradeRetMsg", why } });
            return Reply(false, "000000", "成功", new JObject { { "finRetcode", "12" }, { "appendRetmsg", why } });
        }

        private static string Reply(bool isRefund, string code, string msg, JObject data)
        {
            JObject reply = isRefund ? new JObject { { "sysRetCode", code }, { "sysRetMsg", msg } } : new JObject { { "sysRetcode", code }, { "sysRetmsg", msg } };
            if (data != null) reply[isRefund ? "bizData" : "data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
