// Stand-in for the fzys gateway (one address, <xml> body with service unified.trade.micropay, unified.trade.query,
// unified.trade.refund; MD5 sign with the merchant's key, which the gateway does not hold).
// status 0 handled; result_code 0 done; need_query Y while the payer confirms (trade_state USERPAYING, then SUCCESS).
// An auth code ending in 1-5 stays waiting for that many answers; unknown orders get result_code 1, ORDERNOTEXIST.
using System.Collections.Generic;

namespace PayGateway.Providers
{
    public class Fzys : IGatewayProvider
    {
        private readonly FormXmlBook Orders = new FormXmlBook("FZ");

        public string Prefix => "/fzys/";

        public string Handle(string path, string body)
        {
            Dictionary<string, string> req = FormXmlBook.ReadXml(body);
            // The sign is only checked for presence and is never verified in this stub, whereas
            // the real gateway checks the MD5 sign against the merchant's key and rejects a
            // mismatch.
            foreach (string key in new[] { "service", "mch_id", "nonce_str", "sign" })
                if (FormXmlBook.Get(req, key) == "") return FormXmlBook.WriteXml("xml", "status", "400", "message", "缺少参数" + key);
            switch (req["service"])
            {
                case "unified.trade.micropay": return Pay(req);
                case "unified.trade.query": return Query(Orders.Find(FormXmlBook.Get(req, "transaction_id")) ?? Orders.Find(FormXmlBook.Get(req, "out_trade_no")));
                case "unified.trade.refund": return Refund(req);
                default: return FormXmlBook.WriteXml("xml", "status", "400", "message", "未知服务");
            }
        }

        private string Pay(Dictionary<string, string> req)
        {
            string authCode = FormXmlBook.Get(req, "auth_code");
            if (!decimal.TryParse(FormXmlBook.Get(req, "total_fee"), out decimal fen) || fen <= 0 || authCode == "") return Failed("INVALID_PARAMETER", "参数错误");
            FormXmlBook.Order order = Orders.Pay(FormXmlBook.Get(req, "out_trade_no"), fen, authCode);
            return FormXmlBook.WriteXml("xml", "status", "0", "message", "OK", "result_code", "0", "need_query", Orders.Pending(order) ? "Y" : "N",
                "out_trade_no", order.MchNo, "transaction_id", order.Id, "total_fee", fen.ToString(), "trade_type", "pay.micropay");
        }

        private string Query(FormXmlBook.Order order)
        {
            if (order == null || order.Orig != null) return Failed("ORDERNOTEXIST", "订单不存在");
            bool pending = Orders.Pending(order);
            return FormXmlBook.WriteXml("xml", "status", "0", "result_code", "0", "trade_state", pending ? "USERPAYING" : "SUCCESS",
                "trade_state_desc", pending ? "用户支付中" : "支付成功", "out_trade_no", order.MchNo, "transaction_id", order.Id, "total_fee", order.Amount.ToString());
        }

        private string Refund(Dictionary<string, string> req)
        {
            FormXmlBook.Order orig = Orders.Find(FormXmlBook.Get(req, "transaction_id"));
            if (orig == null) return Failed("ORDERNOTEXIST", "订单不存在");
            decimal.TryParse(FormXmlBook.Get(req, "refund_fee"), out decimal fen);
            string why = Orders.Refund(orig, FormXmlBook.Get(req, "out_refund_no"), fen, out FormXmlBook.Order refund);
            if (why != null) return Failed("REFUND_REFUSED", why);
            return FormXmlBook.WriteXml("xml", "status", "0", "result_code", "0", "transaction_id", orig.Id, "out_refund_no", refund.MchNo, "refund_id", refund.Id, "refund_fee", fen.ToString());
        }

        private static string Failed(string errCode, string errMsg)
        {
            return FormXmlBook.WriteXml("xml", "status", "0", "result_code", "1", "err_code", errCode, "err_msg", errMsg);
        }
    }
}
