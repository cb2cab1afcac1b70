// Stand-in for the glyh2 scan-code gateway (glyh2_url = gateway/glyh2): JSON POST /market/210.oneCodePassive (sale),
// /market/210.txnQuery (origTxnOrderId: a sale or a refund), /market/210.refoundPay (origRespTxnSsn = the sale's
// respTxnSsn). reqBody = SM2 C1C2C3 hex to the encryption key, signAture = SM2 r||s hex over the sorted k=v fields by
// the signing key; both pairs are the gateway's own (settings glyh2_*Key_en / glyh2_*Key_sg). respCode 0000 with respBody
// (SM2 to the encryption key): respTxnSsn, or origRespCode 0000/0002 (in progress) and origRespTxnSsn; respCode 0002
// while a sale or refund is in progress; 1004 + respMsg for an unknown order or a refused refund, 1005 bad signature.
// Each reply is signed as the requests are (signAture, by the signing key).
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Utilities.Encoders;

namespace PayGateway.Providers
{
    public class Glyh2 : SealedProvider
    {
        private AsymmetricCipherKeyPair En => Sm.Pair("glyh2.en");
        private AsymmetricCipherKeyPair Sg => Sm.Pair("glyh2.sg");

        public Glyh2() : base("GL") { }

        public override string Prefix => "/glyh2/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "glyh2_url=" + url.TrimEnd('/'), "glyh2_merId=8202008180000001", "glyh2_merName=XIJIE", "glyh2_certid=8202203150000001",
                "glyh2_pubKey_en=" + Sm.PubHex(En), "glyh2_priKey_en=" + Sm.PriHex(En), "glyh2_pubKey_sg=" + Sm.PubHex(Sg), "glyh2_priKey_sg=" + Sm.PriHex(Sg) };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            JObject req = Sm.Parse(body);
            string sign = (string)req["signAture"] ?? "";
            if (sign.Length != 128 || !Sm.Verify(Sm.Pub(Sg), Encoding.UTF8.GetBytes(Sm.Sorted(req, "signAture")), Hex.Decode(sign), false))
                return Reply("1005", "验签失败", null);
            JObject data = Sm.Parse(Encoding.UTF8.GetString(Sm.Decrypt(Sm.Pri(En), Hex.Decode((string)req["reqBody"]), SM2Engine.Mode.C1C2C3)));
            if (string.IsNullOrEmpty((string)data["merId"])) return Reply("1003", "商户号为空", null);
            RsaFamilyBook.Order order;
            switch (op)
            {
                case "market/210.oneCodePassive":
                    order = Book.Sale((string)data["txnOrderId"], RsaFamilyBook.Yuan((string)data["txnAmt"], true), (string)data["txnAuthCode"]);
                    return Book.Done(order) ? Reply("0000", "交易成功", new JObject { { "respTxnSsn", order.PlatformNo } }) : Reply("0002", "交易处理中", null);
                case "market/210.txnQuery":
                    order = Book.Find((string)data["origTxnOrderId"]);
                    if (order == null) return Reply("1004", "原交易不存在", null);
                    bool done = Book.Done(order);
                    return Reply("0000", "查询成功", new JObject { { "origRespCode", done ? "0000" : "0002" }, { "origRespMsg", done ? "交易成功" : "交易处理中" }, { "origRespTxnSsn", order.PlatformNo } });
                case "market/210.refoundPay":
                    order = Book.Refund((string)data["origRespTxnSsn"], (string)data["txnOrderId"], RsaFamilyBook.Yuan((string)data["txnAmt"], true), true, out string why);
                    if (order == null) return Reply("1004", why, null);
                    return Book.Done(order) ? Reply("0000", "退款成功", new JObject { { "respTxnSsn", order.PlatformNo } }) : Reply("0002", "退款处理中", null);
                default:
                    return Reply("1404", "未知交易", null);
            }
        }

        private string Reply(string code, string msg, JObject data)
        {
            JObject reply = new JObject { { "respCode", "GL" + code }, { "respMsg", msg } };
            if (data != null) reply["respBody"] = Hex.ToHexString(Sm.Encrypt(Sm.Pub(En), Encoding.UTF8.GetBytes(data.ToString(Formatting.None)), SM2Engine.Mode.C1C2C3));
            reply["signAture"] = Hex.ToHexString(Sm.Sign(Sm.Pri(Sg), Encoding.UTF8.GetBytes(Sm.Sorted(reply, "signAture"))));
            return reply.ToString(Formatting.None);
        }
    }
}
