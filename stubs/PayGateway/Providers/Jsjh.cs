// Stand-in for the jsjh aggregate-payment gateway (/interface/shenglianshe/00130x, plain JSON, no signing).
// 001301 sale, 001303 sale query, 001304 refund, 001305 refund query. An auth code whose last digit d is 1-5
// leaves the order pending for d answers (the sale's own answer counts), then paid; other digits pay at once.
// A refund needs a paid order and a fee not above what is left of its amount; unknown orders get respCode 25.
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Jsjh : IGatewayProvider
    {
        private class Order
        {
            public string TraceNo;
            public string OutTradeNo;
            public decimal Amount;
            public decimal Refunded;
            public int PendingLeft;
            public bool IsRefund;
        }

        private readonly Dictionary<string, Order> ByTrace = new Dictionary<string, Order>();
        private readonly Dictionary<string, Order> ByOutTradeNo = new Dictionary<string, Order>();
        private int Seq = 0;

        public string Prefix => "/interface/shenglianshe/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            // Each of these fields, the access token included, is only checked for being non-empty
            // and is never matched against issued values, while the real gateway validates the
            // token it issued.
            foreach (string key in new[] { "accesstoken", "mchntCd", "deviceId", "staffId", "shopId" })
                if (string.IsNullOrEmpty((string)req[key])) return Reply(false, "999999", "缺少参数" + key, null);
            switch (path.Substring(Prefix.Length))
            {
                case "001301": return Sale(req);
                case "001303": return Query(req, false);
                case "001304": return Refund(req);
                case "001305": return Query(req, true);
                default: return Reply(false, "404404", "未知交易", null);
            }
        }

        private string Sale(JObject req)
        {
            string authCode = (string)req["authCode"] ?? "";
            if (!decimal.TryParse((string)req["transAmount"], out decimal fen) || fen <= 0 || authCode == "")
                return Reply(true, "000000", "", Trans("30", "参数错误", null));
            char last = authCode[authCode.Length - 1];
            Order order = NewOrder(fen, false);
            order.PendingLeft = last >= '1' && last <= '5' ? last - '0' : 0;
            return Answer(order);
        }

        private string Refund(JObject req)
        {
            if (!ByOutTradeNo.TryGetValue((string)req["origOutTradeNo"] ?? "", out Order orig) || orig.IsRefund)
                return Reply(true, "000000", "", Trans("25", "原交易不存在", null));
            if (!decimal.TryParse((string)req["refundFee"], out decimal fen) || fen <= 0)
                return Reply(true, "000000", "", Trans("30", "参数错误", null));
            Order refund = NewOrder(fen, true);
            if (orig.PendingLeft > 0) return Failed(refund, "原交易未支付");
            if (orig.Refunded + fen > orig.Amount) return Failed(refund, "退款金额超过原交易可退金额");
            orig.Refunded += fen;
            return Answer(refund);
        }

        private string Query(JObject req, bool isRefund)
        {
            if (!ByTrace.TryGetValue((string)req["traceNo"] ?? "", out Order order) || order.IsRefund != isRefund)
                return Reply(true, "000000", "", Trans("25", "原交易不存在", null));
            return Answer(order);
        }

        private Order NewOrder(decimal fen, bool isRefund)
        {
            Seq++;
            Order order = new Order { Amount = fen, IsRefund = isRefund, TraceNo = "T" + Seq.ToString("000000"), OutTradeNo = (isRefund ? "R" : "P") + System.DateTime.Now.ToString("yyyyMMdd") + Seq.ToString("000000") };
            ByTrace[order.TraceNo] = order;
            ByOutTradeNo[order.OutTradeNo] = order;
            return order;
        }

        private string Answer(Order order)
        {
            if (order.PendingLeft > 0)
            {
                order.PendingLeft--;
                return Reply(true, "000000", "", Trans("00", "成功", new JObject { { "transStatus", "01" }, { "transStatusDesc", "交易处理中" }, { "traceNo", order.TraceNo }, { "outTradeNo", "" } }));
            }
            return Reply(true, "000000", "", Trans("00", "成功", new JObject { { "transStatus", "02" }, { "transStatusDesc", "交易成功" }, { "traceNo", order.TraceNo }, { "outTradeNo", order.OutTradeNo } }));
        }

        private string Failed(Order order, string why)
        {
            ByTrace.Remove(order.TraceNo);
            ByOutTradeNo.Remove(order.OutTradeNo);
            return Reply(true, "000000", "", Trans("00", "成功", new JObject { { "transStatus", "05" }, { "transStatusDesc", why }, { "traceNo", order.TraceNo }, { "outTradeNo", "" } }));
        }

        private static JObject Trans(string respCode, string respMsg, JObject transInfo)
        {
            JObject response = new JObject { { "respCode", respCode }, { "respMsg", respMsg } };
            if (transInfo != null) response["transInfo"] = transInfo;
            return response;
        }

        private static string Reply(bool success, string code, string message, JObject response)
        {
            JObject reply = new JObject { { "success", success }, { "code", code }, { "message", message } };
            if (response != null) reply["response"] = response;
            return reply.ToString(Formatting.None);
        }
    }
}
