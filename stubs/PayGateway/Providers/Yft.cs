// Stand-in for the yft gateway (url + /get_public_key, /scanPay, /query, /refund; POST with ?param= the RSA-encrypted
// {data, sign} to the platform key the gateway hands out): code 0000 and data RSA-encrypted to the merchant key
// (the gateway's own pair), data.tradeState 2 done / 1 in progress, orderNo the gateway's number; code 1001 for an
// unknown order, 1002 for a refused refund.
using System;
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;

namespace PayGateway.Providers
{
    public class Yft : SealedProvider
    {
        private AsymmetricCipherKeyPair Platform => Sealed.Pair("yft.platform");
        private AsymmetricCipherKeyPair Merchant => Sealed.Pair("yft.merchant");

        public Yft() : base("YF") { }

        public override string Prefix => "/yft/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "yft_url=" + url.TrimEnd('/'), "yft_merchantCode=M10001", "yft_priKey=" + Sealed.PrivateKey(Merchant), "yft_pubKey=" };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            if (op == "get_public_key") return new JObject { { "code", "0000" }, { "msg", "" }, { "data", Sealed.PublicKey(Platform) } }.ToString(Formatting.None);
            if (!query.StartsWith("param=")) return Failed("1000", "缺少参数param");
            JObject req = JObject.Parse(Sealed.Unrsa64(Platform.Private, query.Substring(6)));
            JObject data = JObject.Parse((string)req["data"]);
            if (string.IsNullOrEmpty((string)req["sign"]) || string.IsNullOrEmpty((string)data["merchantCode"])) return Failed("1000", "缺少参数");
            RsaFamilyBook.Order order;
            switch (op)
            {
                case "scanPay":
                    return Answer(Book.Sale((string)data["outTradeNo"], RsaFamilyBook.Yuan((string)data["price"], false), (string)data["authCode"]));
                case "query":
                    order = Book.Find((string)data["outTradeNo"] ?? (string)data["orderNo"]);
                    return order == null ? Failed("1001", "订单不存在") : Answer(order);
                case "refund":
                    order = Book.Refund((string)data["orderNo"], null, RsaFamilyBook.Yuan((string)data["price"], false), true, out string why);
                    return order == null ? Failed("1002", why) : Answer(order);
                default:
                    return Failed("1404", "未知交易");
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            JObject data = new JObject { { "tradeState", Book.Done(order) ? "2" : "1" }, { "orderNo", order.PlatformNo }, { "outTradeNo", order.No }, { "price", order.Amount } };
            return new JObject { { "code", "0000" }, { "msg", "" }, { "data", Sealed.Rsa64(Merchant.Public, data.ToString(Formatting.None)) } }.ToString(Formatting.None);
        }

        private static string Failed(string code, string msg)
        {
            return new JObject { { "code", code }, { "msg", msg } }.ToString(Formatting.None);
        }
    }
}
