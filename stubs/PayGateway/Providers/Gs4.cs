// Stand-in for the gs4 bank gateway (/api/jft/api/pay/qrcode/V2, query/order/V1, refund/accept/V1, refund/query/V1;
// form body whose biz_content is JSON, SHA256withRSA sign with the merchant's private key, which the gateway cannot
// check) and for the merchant's own two services the provider calls around each charge and refund
// (/icbc/getProfitInfo: the split rate of the branch; /icbc/payResultNotify: the result of an order it was asked
// about). response_biz_content.return_code 0 handled; orderStatus 02 paid, 01 waiting; subRefunds[0].rs /
// refundStatus 03 refunded, 02 refunding. An auth code ending in 1-5 stays waiting (and so does its refund) for that many answers; unknown orders get
// return_code 40004.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Gs4 : IGatewayProvider
    {
        private readonly FormXmlBook Orders = new FormXmlBook("GS");
        // 门店分账费率（子订单接口）与已取过费率、待通知结果的订单
        private readonly Dictionary<string, string> Rates = new Dictionary<string, string> { { "", "0.38" } };
        private readonly HashSet<string> Announced = new HashSet<string>();

        public string Prefix => "/gs4/";

        public string Handle(string path, string body)
        {
            if (path.Contains("/icbc/")) return Merchant(path.Split('/').Last(), JObject.Parse(body));
            int at = body.IndexOf("&biz_content=");
            Dictionary<string, string> form = FormXmlBook.Form(at < 0 ? body : body.Substring(0, at));
            // The sign is only required to be non-empty; this stub never checks the SHA256withRSA
            // signature, which the real gateway verifies with the merchant's public key.
            foreach (string key in new[] { "app_id", "msg_id", "sign", "timestamp" })
                if (FormXmlBook.Get(form, key) == "") return Reply(new JObject { { "return_code", 400 }, { "return_msg", "缺少参数" + key } });
            // The biz_content text after the marker is parsed as raw JSON with no URL decoding, so
            // a percent-encoded biz_content fails to parse here, though a server that decodes the
            // form would accept it.
            JObject biz = at < 0 ? new JObject() : JObject.Parse(body.Substring(at + "&biz_content=".Length));
            switch (path.Substring(Prefix.Length))
            {
                case "api/jft/api/pay/qrcode/V2": return Pay(biz);
                case "api/jft/api/pay/query/order/V1": return Query(Orders.Find((string)biz["outOrderId"]));
                case "api/jft/api/pay/refund/accept/V1": return Refund(biz);
                case "api/jft/api/pay/refund/query/V1": return RefundQuery(Orders.Find((string)biz["refundId"]));
                default: return Reply(new JObject { { "return_code", 404 }, { "return_msg", "未知接口" } });
            }
        }

        private string Merchant(string op, JObject req)
        {
            string orderNo = (string)req["orderNo"] ?? "";
            if (orderNo == "" || string.IsNullOrEmpty((string)req["branchId"])) return new JObject { { "code", 400 }, { "msg", "缺少参数" } }.ToString(Formatting.None);
            if (op == "getProfitInfo")
            {
                Announced.Add(orderNo);
                return new JObject { { "code", 200 }, { "result", new JObject { { "rate", Rates.TryGetValue((string)req["branchId"], out string rate) ? rate : Rates[""] } } } }.ToString(Formatting.None);
            }
            return new JObject { { "code", Announced.Remove(orderNo) ? 200 : 404 } }.ToString(Formatting.None);
        }

        private string Pay(JObject biz)
        {
            string authCode = (string)biz["qrCode"] ?? "";
            if (!decimal.TryParse((string)biz["payAmount"], out decimal yuan) || yuan <= 0 || authCode == "") return Reply(new JObject { { "return_code", 400 }, { "return_msg", "参数错误" } });
            return Query(Orders.Pay((string)biz["outOrderId"], yuan, authCode));
        }

        private string Query(FormXmlBook.Order order)
        {
            if (order == null || order.Orig != null) return Reply(new JObject { { "return_code", 40004 }, { "return_msg", "订单不存在" } });
            return Reply(new JObject { { "return_code", 0 }, { "return_msg", "success" }, { "orderStatus", Orders.Pending(order) ? "01" : "02" },
                { "orderId", order.Id }, { "outOrderId", order.MchNo }, { "payAmount", order.Amount.ToString() } });
        }

        private string Refund(JObject biz)
        {
            FormXmlBook.Order orig = Orders.Find((string)biz["orderId"]);
            if (orig == null) return Reply(new JObject { { "return_code", 40004 }, { "return_msg", "原订单不存在" } });
            decimal.TryParse((string)biz["refundAmount"], out decimal yuan);
            string why = Orders.Refund(orig, (string)biz["refundId"], yuan, out FormXmlBook.Order refund, true);
            if (why != null) return Reply(new JObject { { "return_code", 40005 }, { "return_msg", why } });
            return Reply(new JObject { { "return_code", 0 }, { "return_msg", "success" }, { "ri", refund.Id }, { "refundId", refund.MchNo }, { "subRefunds", new JArray { new JObject { { "rs", Orders.Pending(refund) ? "02" : "03" }, { "ra", yuan.ToString() } } } } });
        }

        private string RefundQuery(FormXmlBook.Order refund)
        {
            if (refund == null || refund.Orig == null) return Reply(new JObject { { "return_code", 40004 }, { "return_msg", "退款单不存在" } });
            return Reply(new JObject { { "return_code", 0 }, { "return_msg", "success" }, { "refundStatus", Orders.Pending(refund) ? "02" : "03" }, { "refundId", refund.MchNo }, { "ri", refund.Id } });
        }

        private static string Reply(JObject biz)
        {
            return new JObject { { "response_biz_content", biz } }.ToString(Formatting.None);
        }
    }
}
