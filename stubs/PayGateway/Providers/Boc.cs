// Stand-in for the BOC branch gateway (form k=v&...&signature= to boc_url, transId 100 sale, 101 query, 102 refund;
// SHA256withRSA-signed requests, replies unsigned): {returnCode 0000, returnMsg, resultCode 0000 / P000 pending,
// resultMsg, orderState PAIED / PAYING}. Orders are the merchant's outTransNo; a refund names the sale's oriOutTransNo
// and its date; an unknown order gets resultCode 0014 (query: orderState CLOSED).
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Boc : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("BC");

        public string Prefix => "/boc";

        public string Handle(string path, string body)
        {
            Dictionary<string, string> req = RsaFamilyBook.Form(body);
            if (!req.TryGetValue("mchNo", out string mchNo) || !req.ContainsKey("accessNo") || !req.ContainsKey("signature") || !req.TryGetValue("transId", out string transId))
                return Reply("1001", "缺少参数", null);
            req.TryGetValue("oriOutTransNo", out string oriNo);
            req.TryGetValue("outTransNo", out string no);
            req.TryGetValue("transAmount", out string amount);
            req.TryGetValue("oriTransDate", out string oriDate);
            RsaFamilyBook.Order order = Book.Find(oriNo);
            switch (transId)
            {
                case "100":
                    req.TryGetValue("authCode", out string authCode);
                    order = Book.Sale(no, RsaFamilyBook.Yuan(amount, true), authCode);
                    return Reply("0000", "成功", Book.Done(order) ? Result("0000", "交易成功") : Result("P000", "交易处理中"));
                case "101":
                    if (order == null || order.Date != oriDate) return Reply("0000", "成功", new JObject { { "orderState", "CLOSED" }, { "resultMsg", "原交易不存在" } });
                    return Reply("0000", "成功", new JObject { { "orderState", Book.Done(order) ? "PAIED" : "PAYING" }, { "resultMsg", "成功" } });
                case "102":
                    string why = "原交易不存在";
                    order = order != null && order.Date == oriDate ? Book.Refund(oriNo, no, RsaFamilyBook.Yuan(amount, true), true, out why) : null;
                    if (order == null) return Reply("0000", "成功", Result("0014", why));
                    return Reply("0000", "成功", Book.Done(order) ? Result("0000", "退货成功") : Result("P000", "退货处理中"));
                default:
                    return Reply("1404", "未知交易", null);
            }
        }

        private static JObject Result(string code, string msg)
        {
            return new JObject { { "resultCode", code }, { "resultMsg", msg } };
        }

        private static string Reply(string code, string msg, JObject fields)
        {
            JObject reply = new JObject { { "returnCode", code }, { "returnMsg", msg } };
            if (fields != null) reply.Merge(fields);
            return reply.ToString(Formatting.None);
        }
    }
}
