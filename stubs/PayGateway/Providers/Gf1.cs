// Stand-in for the gf1 open platform (gf1_url = gateway/gf1): POST /{appId}/e_PayTicket/{micropay|queryOrder|refund|
// refundQuery}/1.0.0. The body is Base64 SM4-CBC (iv = key) of {Header, Body}; header encryptKey = the SM4 key SM2-
// encrypted (C1C3C2) to the platform key gf1_pub_key, signature = SM2 (DER) of the plain JSON by the merchant key. The
// answer is sealed the same way to the merchant key (both pairs the gateway's own). Body: micropay need_query Y or
// result_code 0 + pay_result 0 + transaction_id; queryOrder trade_state SUCCESS/USERPAYING; refund result_code 0 or
// 2 (in progress, out_trade_no); refundQuery lists[0].refund_status SUCCESS/PROCESSING; result_code 1 + errorMsg else.
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;

namespace PayGateway.Providers
{
    public class Gf1 : SealedProvider
    {
        private AsymmetricCipherKeyPair Platform => Sm.Pair("gf1.platform");
        private AsymmetricCipherKeyPair Merchant => Sm.Pair("gf1.merchant");

        public Gf1() : base("GF") { }

        public override string Prefix => "/gf1/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "gf1_url=" + url.TrimEnd('/'), "gf1_pub_key=" + Sm.PubDerHex(Platform), "gf1_appId=APP0001", "gf1_instId=INST0001", "gf1_mchid=M0001",
                "gf1_sm2pub=" + Sm.PubHex(Merchant), "gf1_sm2pri=" + Sm.PriHex(Merchant), "gf1_locate=440300114.06455,22.54846", "gf1_deviceno=D0001" };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            byte[] key = Sm.Decrypt(Sm.Pri(Platform), Convert.FromBase64String(headers["encryptKey"] ?? ""), SM2Engine.Mode.C1C3C2);
            byte[] plain = Sm.Sm4(false, key, Convert.FromBase64String(body), key);
            JObject req = Sm.Parse(Encoding.UTF8.GetString(plain));
            JObject data = (JObject)req["Body"];
            string[] parts = op.Split('/');
            if (!Sm.Verify(Sm.Pub(Merchant), plain, Convert.FromBase64String(headers["signature"] ?? ""), true))
                return Reply(Failed("验签失败"), answerHeaders);
            if (parts.Length != 4 || parts[0] != (string)req["Header"]?["appId"] || string.IsNullOrEmpty((string)data["mch_id"]))
                return Reply(Failed("应用编号或商户号不符"), answerHeaders);
            RsaFamilyBook.Order order;
            switch (parts[2])
            {
                case "micropay":
                    order = Book.Sale((string)data["out_trade_no"], RsaFamilyBook.Yuan((string)data["total_fee"], true), (string)data["auth_code"]);
                    return Reply(Book.Done(order) ? new JObject { { "need_query", "N" }, { "result_code", "0" }, { "pay_result", "0" }, { "transaction_id", order.PlatformNo } }
                        : new JObject { { "need_query", "Y" }, { "result_code", "0" }, { "pay_result", "1" } }, answerHeaders);
                case "queryOrder":
                    order = Book.Find((string)data["out_trade_no"]);
                    if (order == null || order.IsRefund) return Reply(Failed("订单不存在"), answerHeaders);
                    return Reply(new JObject { { "result_code", "0" }, { "trade_state", Book.Done(order) ? "SUCCESS" : "USERPAYING" }, { "transaction_id", order.PlatformNo } }, answerHeaders);
                case "refund":
                    order = Book.Refund((string)data["transaction_id"], (string)data["out_refund_no"], RsaFamilyBook.Yuan((string)data["refund_fee"], true), true, out string why);
                    if (order == null) return Reply(Failed(why), answerHeaders);
                    return Reply(Book.Done(order) ? new JObject { { "result_code", "0" }, { "out_refund_no", order.No } }
                        : new JObject { { "result_code", "2" }, { "out_trade_no", Book.Find((string)data["transaction_id"]).No } }, answerHeaders);
                case "refundQuery":
                    order = Book.Find((string)data["out_refund_no"]);
                    if (order == null || !order.IsRefund) return Reply(Failed("退款单不存在"), answerHeaders);
                    JObject item = new JObject { { "out_refund_no", order.No }, { "refund_status", Book.Done(order) ? "SUCCESS" : "PROCESSING" } };
                    return Reply(new JObject { { "result_code", "0" }, { "lists", new JArray(item) } }, answerHeaders);
                default:
                    return Reply(Failed("未知交易"), answerHeaders);
            }
        }

        private static JObject Failed(string msg)
        {
            return new JObject { { "result_code", "1" }, { "errorMsg", msg } };
        }

        private string Reply(JObject data, WebHeaderCollection answerHeaders)
        {
            JObject reply = new JObject { { "Header", new JObject { { "errorCode", "00000" }, { "errorMsg", "成功" } } }, { "Body", data } };
            byte[] key = Sm.NewSm4Key();
            answerHeaders["encryptKey"] = Convert.ToBase64String(Sm.Encrypt(Sm.Pub(Merchant), key, SM2Engine.Mode.C1C3C2));
            return Convert.ToBase64String(Sm.Sm4(true, key, Encoding.UTF8.GetBytes(reply.ToString(Formatting.None)), key));
        }
    }
}
