// Stand-in for the hx2 trade API (hx2_url = gateway/hx2): GET /api/trade/pay, query, refund (order_id = the sale's
// number), refundquery with the fields in the query string; sorted MD5 "&key=" signature (lower case) checked with the
// gateway key. result Y done (out_trade_no, qr_code_type 2 WeChat / 3 Alipay / 4 UnionPay, refund_id), Q in progress
// (order_id), N failed with errorcode/errormsg (ORDER_NOT_EXIST for an unknown order).
using System.Net;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Hx2 : IGatewayHttpProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/hx2/";

        public string Handle(string path, string body)
        {
            return ""; // the fields come in the query string: the gateway calls the overload below
        }

        public string Handle(HttpListenerRequest request, string body, WebHeaderCollection answerHeaders)
        {
            string path = request.Url.AbsolutePath;
            JObject req = Md5Sign.Form(request.Url.Query.TrimStart('?'));
            if (string.IsNullOrEmpty((string)req["mch_id"]) || string.IsNullOrEmpty((string)req["pos_id"])) return Fail("MISSING_PARAM", "缺少参数mch_id/pos_id");
            if (!Md5Sign.Check(req)) return Fail("SIGN_ERROR", "签名错误");
            switch (path.Substring(Prefix.Length))
            {
                case "api/trade/pay":
                    return Sale(Book.Pay(Md5Sign.Yuan((string)req["amount"], false), (string)req["qr_code"], (string)req["order_id"]));
                case "api/trade/query":
                    Md5Order order = Book.Find((string)req["order_id"], false);
                    return order == null ? Fail("ORDER_NOT_EXIST", "订单不存在") : Sale(order);
                case "api/trade/refund":
                    Md5Order refund = Book.Refund((string)req["order_id"], Md5Sign.Yuan((string)req["money"], false), out string error, (string)req["refund_id"]);
                    return refund == null ? Fail("ORDER_NOT_EXIST", error) : Refund(refund, req);
                case "api/trade/refundquery":
                    Md5Order known = Book.Find((string)req["refund_id"], true);
                    return known == null ? Fail("ORDER_NOT_EXIST", "退款单不存在") : Refund(known, req);
                default:
                    return Fail("NOT_FOUND", "未知交易");
            }
        }

        private static string Sale(Md5Order order)
        {
            if (!Md5Book.Done(order)) return new JObject { { "result", "Q" }, { "order_id", order.MerchantNos[0] } }.ToString(Newtonsoft.Json.Formatting.None);
            return new JObject { { "result", "Y" }, { "out_trade_no", order.No }, { "order_id", order.MerchantNos[0] }, { "qr_code_type", new[] { "", "2", "3", "4" }[Md5Book.Wallet(order.AuthCode)] } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static string Refund(Md5Order refund, JObject req)
        {
            return new JObject { { "result", Md5Book.Done(refund) ? "Y" : "Q" }, { "order_id", refund.Original.MerchantNos[0] }, { "refund_id", (string)req["refund_id"] } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static string Fail(string code, string msg)
        {
            return new JObject { { "result", "N" }, { "errorcode", code }, { "errormsg", msg } }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
