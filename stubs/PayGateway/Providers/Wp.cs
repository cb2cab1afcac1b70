// Stand-in for the wp open platform (url-encoded JSON to url + /industrial/payment/order, query/order,
// refund/order, cancel/order, refundQuery/order). data is AES-ECB under a random key sent RSA-encrypted to the
// platform key in signature; the reply does the same to the merchant key (both pairs the gateway's own):
// code 0000 with order_status 1 paid / 2 paying, refund_status 1 refunded / 0 in progress; code 4004 for an
// unknown order or a refused refund.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;

namespace PayGateway.Providers
{
    public class Wp : SealedProvider
    {
        private AsymmetricCipherKeyPair Platform => Sealed.Pair("wp.platform");
        private AsymmetricCipherKeyPair Merchant => Sealed.Pair("wp.merchant");

        public Wp() : base("WP") { }

        public override string Prefix => "/wp/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "wp_url=" + url.TrimEnd('/'), "wp_organizno=ORG001", "wp_mercode=M0001", "wp_merno=MER0001", "wp_termcode=T0001",
                "wp_pubkey=" + Sealed.PublicKey(Platform), "wp_prikey=" + Sealed.PrivateKey(Merchant) };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            JObject req = JObject.Parse(Uri.UnescapeDataString(body.Replace('+', ' ')));
            byte[] key = Encoding.UTF8.GetBytes(Sealed.Unrsa64(Platform.Private, (string)req["signature"]));
            JObject data = JObject.Parse(Encoding.UTF8.GetString(FormXmlBook.Aes(false, key, Convert.FromBase64String((string)req["data"]))));
            if (string.IsNullOrEmpty((string)data["organiz_no"]) || (string)data["organiz_no"] != (string)req["organizNo"]) return Failed("4001", "机构号不符");
            RsaFamilyBook.Order order;
            switch (op)
            {
                case "industrial/payment/order":
                    string code = (string)data["bar_code"] ?? "";
                    order = Book.Sale((string)data["mer_order_id"], RsaFamilyBook.Yuan((string)data["order_amt"], false), code);
                    string way = code.StartsWith("62") ? "QR_UNIONPAY_BARPAY" : code.StartsWith("1") ? "QR_WECHAT_BARPAY" : "QR_ALIPAY_BARPAY";
                    return Reply(new JObject { { "order_status", Book.Done(order) ? "1" : "2" }, { "trade_no", order.PlatformNo }, { "mer_order_id", order.No }, { "payway_code", way } });
                case "industrial/refund/order":
                case "industrial/cancel/order":
                    order = Book.Refund((string)data["trade_no"], (string)data["r_mer_order_id"], RsaFamilyBook.Yuan((string)data["refund_amt"], false), true, out string why);
                    return order == null ? Failed("4004", why) : Refunded(order);
                case "industrial/query/order":
                case "industrial/refundQuery/order":
                    order = Book.Find((string)data["mer_order_id"]);
                    if (order == null || order.IsRefund != op.Contains("refund")) return Failed("4004", "订单不存在");
                    return order.IsRefund ? Refunded(order) : Reply(new JObject { { "order_status", Book.Done(order) ? "1" : "2" }, { "trade_no", order.PlatformNo }, { "mer_order_id", order.No } });
                default:
                    return Failed("4040", "未知接口");
            }
        }

        private string Refunded(RsaFamilyBook.Order order)
        {
            return Reply(new JObject { { "refund_status", Book.Done(order) ? "1" : "0" }, { "trade_no", order.PlatformNo }, { "r_mer_order_id", order.No } });
        }

        private string Reply(JObject data)
        {
            string key = Guid.NewGuid().ToString("N").Substring(0, 16);
            string sealedData = Convert.ToBase64String(FormXmlBook.Aes(true, Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(data.ToString(Formatting.None))));
            return new JObject { { "code", "0000" }, { "msg", "成功" }, { "data", sealedData }, { "signature", Sealed.Rsa64(Merchant.Public, key) } }.ToString(Formatting.None);
        }

        private static string Failed(string code, string msg)
        {
            return new JObject { { "code", code }, { "msg", msg } }.ToString(Formatting.None);
        }
    }
}
