// Stand-in for the bjzf gateway (one address, txnCode PYH02 sale, QRH01 query, RFH01 refund, QRH03 refund query).
// The request's data is RSA-encrypted to the platform key, the reply's data to the merchant key (both pairs the
// gateway's own): retCode 00 with transData.statusCode 1 paid / 3 paying, svcRspSt 00 refunded; retCode 02 while a
// refund is pending; retCode 01 with retErrMsg for an unknown order or a refused refund.
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;

namespace PayGateway.Providers
{
    public class Bjzf : SealedProvider
    {
        private AsymmetricCipherKeyPair Platform => Sealed.Pair("bjzf.platform");
        private AsymmetricCipherKeyPair Merchant => Sealed.Pair("bjzf.merchant");

        public Bjzf() : base("BJ") { }

        public override string Prefix => "/bjzf/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "bjzf_url=" + url, "bjzf_mchtNo=898000000000001", "bjzf_platNo=P0001", "bjzf_termNo=T0000001", "bjzf_gps=23.129110,113.264385",
                "bjzf_address=Guangzhou", "bjzf_pubKey=" + Sealed.PublicKey(Platform), "bjzf_priKey=" + Sealed.PrivateKey(Merchant) };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            JObject req = JObject.Parse(body);
            if (string.IsNullOrEmpty((string)req["mchtNo"]) || string.IsNullOrEmpty((string)req["sign"])) return Failed("缺少参数");
            JObject data = (JObject)JObject.Parse(Sealed.Unrsa64(Platform.Private, (string)req["data"]))["transData"];
            RsaFamilyBook.Order order;
            switch ((string)req["txnCode"])
            {
                case "PYH02":
                    return Paid(Book.Sale((string)data["orderNo"], (decimal)data["amt"], (string)data["qrCode"]));
                case "QRH01":
                    order = Book.Find((string)data["orderNo"]);
                    return order == null || order.IsRefund ? Failed("订单不存在") : Paid(order);
                case "RFH01":
                    order = Book.Refund((string)data["orderNo"], (string)data["numberId"], (decimal)data["amt"], true, out string why);
                    return order == null ? Failed(why) : Refunded(order);
                case "QRH03":
                    order = Book.Find((string)data["numberId"]);
                    return order == null || !order.IsRefund ? Failed("退款订单不存在") : Refunded(order);
                default:
                    return Failed("未知交易");
            }
        }

        private string Paid(RsaFamilyBook.Order order)
        {
            return Reply(new JObject { { "statusCode", Book.Done(order) ? "1" : "3" }, { "orderNo", order.No }, { "amt", order.Amount } });
        }

        private string Refunded(RsaFamilyBook.Order order)
        {
            if (!Book.Done(order)) return new JObject { { "retCode", "02" }, { "retErrMsg", "退款处理中" } }.ToString(Formatting.None);
            return Reply(new JObject { { "svcRspSt", "00" }, { "refundJrnNo", order.PlatformNo }, { "numberId", order.No } });
        }

        private string Reply(JObject transData)
        {
            string data = Sealed.Rsa64(Merchant.Public, new JObject { { "transData", transData } }.ToString(Formatting.None));
            return new JObject { { "retCode", "00" }, { "retErrMsg", "" }, { "data", data } }.ToString(Formatting.None);
        }

        private static string Failed(string why)
        {
            return new JObject { { "retCode", "01" }, { "retErrMsg", why } }.ToString(Formatting.None);
        }
    }
}
