// Stand-in for the yd5 gateway (one address; headers MerchantId and TranType RSA_CONSUMPTION_PAYMENT_V200 sale,
// RSA_CONSUMPTION_QUERY_V200 query, RSA_CONSUMPTION_REFUND refund, RSA_CONSUMPTION_REVERSE_QUERY refund query).
// The body is RSA-encrypted to the gateway's public key (yd5_pubkey); the reply is encrypted with the gateway's
// private key: netCode 1000, respCode 000000 done / 888888 in progress / 000001 refused or unknown order
// (queries: respCode 000000 and oldRespCode). A request it cannot read gets a plain netCode 2001 answer.
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;

namespace PayGateway.Providers
{
    public class Yd5 : SealedProvider
    {
        private AsymmetricCipherKeyPair Gateway => Sealed.Pair("yd5.gateway");

        public Yd5() : base("YD") { }

        public override string Prefix => "/yd5/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "yd5_Url=" + url + "tran", "yd5_merId=104110000000001", "yd5_termId=10000001", "yd5_pubkey=" + Sealed.PublicKey(Gateway), "yd5_Position=113.264385,23.129110" };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            JObject req;
            try { req = JObject.Parse(Sealed.Unrsa64(Gateway.Private, body)); }
            catch (System.Exception) { return new JObject { { "netCode", "2001" }, { "netMsg", "报文解密失败" } }.ToString(Formatting.None); }
            if (string.IsNullOrEmpty(headers["MerchantId"]) || headers["MerchantId"] != (string)req["merId"]) return new JObject { { "netCode", "2002" }, { "netMsg", "商户号不符" } }.ToString(Formatting.None);
            RsaFamilyBook.Order order;
            switch (headers["TranType"])
            {
                case "RSA_CONSUMPTION_PAYMENT_V200":
                    order = Book.Sale((string)req["merOrderNo"], RsaFamilyBook.Yuan((string)req["tranAmt"], true), (string)req["authCode"]);
                    return Reply(new JObject { { "respCode", Book.Done(order) ? "000000" : "888888" }, { "respMsg", "" }, { "merOrderNo", order.No } });
                case "RSA_CONSUMPTION_REFUND":
                    order = Book.Refund((string)req["oldMerOrderNo"], (string)req["merOrderNo"], RsaFamilyBook.Yuan((string)req["refundAmt"], true), true, out string why);
                    if (order == null) return Reply(new JObject { { "respCode", "000001" }, { "respMsg", why } });
                    return Reply(new JObject { { "respCode", Book.Done(order) ? "000000" : "888888" }, { "respMsg", "" }, { "merOrderNo", order.No } });
                case "RSA_CONSUMPTION_QUERY_V200":
                case "RSA_CONSUMPTION_REVERSE_QUERY":
                    order = Book.Find((string)req["oldMerOrderNo"]);
                    if (order == null || order.IsRefund != headers["TranType"].EndsWith("REVERSE_QUERY")) return Reply(new JObject { { "respCode", "000001" }, { "respMsg", "原交易不存在" } });
                    return Reply(new JObject { { "respCode", "000000" }, { "oldRespCode", Book.Done(order) ? "000000" : "888888" }, { "oldRespMsg", "" }, { "oldMerOrderNo", order.No } });
                default:
                    return new JObject { { "netCode", "2003" }, { "netMsg", "未知交易类型" } }.ToString(Formatting.None);
            }
        }

        private string Reply(JObject reply)
        {
            reply.AddFirst(new JProperty("netCode", "1000"));
            return System.Convert.ToBase64String(Sealed.Rsa(true, Gateway.Private, System.Text.Encoding.UTF8.GetBytes(reply.ToString(Formatting.None))));
        }
    }
}
