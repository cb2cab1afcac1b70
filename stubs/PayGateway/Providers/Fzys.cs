// Stand-in for the fzys gateway (one address, <xml> body with service unified.trade.micropay, unified.trade.query,
// unified.trade.refund; MD5 sign with the merchant's key, which the gateway does not hold).
// status 0 handled; result_code 0 done; need_query Y while the payer confirms (trade_state USERPAYING, then SUCCESS).
// An auth code ending in 1-5 stays waiting for that many answers; unknown orders get result_code 1, ORDERNOTEXIST.
using System.Collections.Generic;

namespace PayGateway.Providers
{
    public class Fzys : IGatewayProvider
    {
        private readonly Issue10Book Orders = new Issue10Book("FZ");

        public string Prefix => "/fzys/";

        public string Handle(string path, string body)
        {
            Dictionary<string, string> req = Issue10Book.ReadXml(body);
            foreach (string key in new[] { "service", "mch_id", "nonce_str", "sign" })
                if (Issue10Book.Get(req, key) == "") return Issue10Book.WriteXml("xml", "status", "400", "message", "缺少参数" + key);
            switch (req["service"])
            {
                case "unified.trade.micropay": return Pay(req);
                case "unified.trade.query": return Query(Orders.Find(Issue10Book.Get(req, "transaction_id")) ?? Orders.Find(Issue10Book.Get(req, "out_trade_no")));
                case "unified.trade.refund": return Refund(req);
                default: return Issue10Book.WriteXml("xml", "status", "400", "message", "未知服务");
            }
        }

        private string Pay(Dictionary<string, string> req)
        {
            string authCode = Issue10Book.Get(req, "auth_code");
            if (!decimal.TryParse(Issue10Book.Get(req, "total_fee"), out decimal fen) || fen <= 0 || authCode == "") return Failed("INVALID_PARAMETER", "参数错误");
            Issue10Book.Order order = Orders.Pay(Issue10Book.Get(req, "out_trade_no"), fen, authCode);
            return Issue10Book.WriteXml("xml", "status", "0", "message", "OK", "result_code", "0", "need_query", Orders.Pending(order) ? "Y" : "N",
                "out_trade_no", order.MchNo, "transaction_id", order.Id, "total_fee", fen.ToString(), "trade_type", "pay.micropay");
        }

        private string Query(Issue10Book.Order order)
        {
            if (order == null || order.Orig != null) return Failed("ORDERNOTEXIST", "订单不存在");
            bool pending = Orders.Pending(order);
            return Issue10Book.WriteXml("xml", "status", "0", "result_code", "0", "trade_state", pending ? "USERPAYING" : "SUCCESS",
                "trade_state_desc", pending ? "用户支付中" : "支付成功", "out_trade_no", order.MchNo, "transaction_id", order.Id, "total_fee", order.Amount.ToString());
        }

        private string Refund(Dictionary<string, string> req)
        {
            Issue10Book.Order orig = Orders.Find(Issue10Book.Get(req, "transaction_id"));
            if (orig == null) return Failed("ORDERNOTEXIST", "订单不存在");
            decimal.TryParse(Issue10Book.Get(req, "refund_fee"), out decimal fen);
            string why = Orders.Refund(orig, Issue10Book.Get(req, "out_refund_no"), fen, out Issue10Book.Order refund);
            if (why != null) return Failed("REFUND_REFUSED", why);
            return Issue10Book.WriteXml("xml", "status", "0", "result_code", "0", "transaction_id", orig.Id, "out_refund_no", refund.MchNo, "refund_id", refund.Id, "refund_fee", fen.ToString());
        }

        private static string Failed(string errCode, string errMsg)
        {
            return Issue10Book.WriteXml("xml", "status", "0", "result_code", "1", "err_code", errCode, "err_msg", errMsg);
        }
    }
}
