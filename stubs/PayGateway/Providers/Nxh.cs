// Stand-in for the nxh bank gateway (/openpayapi/v1.0/terminalInfo/acquire, /openpayapi/v2.0/openMicroPay, openQuery,
// openRefund, openRefundQuery; JSON, MD5 sign with the merchant's key and an MD5withRSA refund sign with the
// merchant's private key, neither of which the gateway holds). return_code 00000 handled; data.order_state
// SUCCESS / PAYING / FAILD, refund_state REFUNDED / PROCESSING. A charge needs its terminal reported first. An auth code ending
// in 1-5 stays paying (its refund processing) for that many answers; unknown orders get return_code 40004.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Nxh : IGatewayProvider
    {
        private readonly FormXmlBook Orders = new FormXmlBook("NX");
        private readonly HashSet<string> Terminals = new HashSet<string>();

        public string Prefix => "/nxh/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            // sign only has to be non-empty here, because this stub holds neither the MD5 key nor
            // the merchant's private key. The nxh gateway verifies both signatures, so a request
            // passing here may still fail there.
            foreach (string key in new[] { "isv_no", "bank_mer_no", "bank_shop_no", "nonce_str", "sign" })
                if (string.IsNullOrEmpty((string)req[key])) return Reply("40001", "缺少参数" + key, null);
            switch (path.Split('/').Last())
            {
                case "acquire":
                    if (string.IsNullOrEmpty((string)req["terminal_id"]) || string.IsNullOrEmpty((string)req["device_no"])) return Reply("40001", "缺少终端信息", null);
                    Terminals.Add(req["bank_mer_no"] + "/" + req["terminal_id"]);
                    return Reply("00000", "成功", null);
                case "openMicroPay": return Pay(req);
                case "openQuery": return Query(Orders.Find((string)req["mer_order_no"]));
                case "openRefund": return Refund(req);
                case "openRefundQuery": return RefundQuery(Orders.Find((string)req["mer_refund_no"]));
                default: return Reply("40000", "未知接口", null);
            }
        }

        private string Pay(JObject req)
        {
            if (!Terminals.Contains(req["bank_mer_no"] + "/" + req.SelectToken("terminal_info.terminal_id"))) return Reply("40002", "终端未上报", null);
            string authCode = (string)req["auth_code"] ?? "";
            if (!decimal.TryParse((string)req["amount"], out decimal fen) || fen <= 0 || authCode == "") return Reply("40001", "参数错误", null);
            return Query(Orders.Pay((string)req["mer_order_no"], fen, authCode));
        }

        private string Query(FormXmlBook.Order order)
        {
            if (order == null || order.Orig != null) return Reply("40004", "订单不存在", null);
            return Reply("00000", "成功", new JObject { { "order_state", Orders.Pending(order) ? "PAYING" : "SUCCESS" }, { "mer_order_no", order.MchNo }, { "source_order_no", order.Id }, { "amount", order.Amount.ToString() } });
        }

        private string Refund(JObject req)
        {
            FormXmlBook.Order orig = Orders.Find((string)req["source_order_no"]);
            if (orig == null) return Reply("40004", "原交易不存在", null);
            decimal.TryParse((string)req["amount"], out decimal fen);
            string why = Orders.Refund(orig, (string)req["mer_refund_no"], fen, out FormXmlBook.Order refund, true);
            return why != null ? Reply("40005", why, null) : RefundQuery(refund);
        }

        private string RefundQuery(FormXmlBook.Order refund)
        {
            if (refund == null || refund.Orig == null) return Reply("40004", "退款单不存在", null);
            return Reply("00000", "成功", new JObject { { "refund_state", Orders.Pending(refund) ? "PROCESSING" : "REFUNDED" }, { "mer_refund_no", refund.MchNo }, { "bank_refund_no", refund.Id }, { "amount", refund.Amount.ToString() } });
        }

        private static string Reply(string code, string msg, JObject data)
        {
            JObject reply = new JObject { { "return_code", code }, { "return_msg", msg } };
            if (data != null) reply["data"] = data;
            return reply.ToString(Formatting.None);
        }
    }
}
