// Stand-in for the wfyh bank API (url + /uop/api/pos/paypro/barcode/pay/v2 sale, order/status/query/v2 query of
// a sale or a refund, refund/produnt/v2 refund). The body is AES-ECB under a key sent in X-Uop-Encrypted-Key,
// RSA-encrypted to the bank certificate; the reply body is AES under a new key sent back in that header,
// RSA-encrypted to the merchant certificate in the pfx (the gateway makes both certificates and the pfx):
// uop_code UC000000 with uop_data.trans_state 0 done / 9 in progress; UC100404 for an unknown order or a refused refund.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;

namespace PayGateway.Providers
{
    public class Wfyh : SealedProvider
    {
        private AsymmetricCipherKeyPair Bank => Sealed.Pair("wfyh.bank", 2048);
        private AsymmetricCipherKeyPair Merchant => Sealed.Pair("wfyh.merchant", 2048);

        public Wfyh() : base("WF") { }

        public override string Prefix => "/wfyh/";

        protected override string[] Settings(string url, string dir)
        {
            string pfx = Path.Combine(dir, "wfyh_app.pfx"), cer = Path.Combine(dir, "wfyh_bank.cer");
            Sealed.WritePfx(pfx, Merchant, "wfyh-app", "111111");
            File.WriteAllBytes(cer, Sealed.Certificate(Bank, "wfyh-bank").GetEncoded());
            return new[] { "url=" + url, "appid=80259464204", "mchnt_cd=802220954519152", "sub_mchnt_cd=80012363", "mchnt_mcc=5154", "bank_id=802",
                "pfxFilePath=" + pfx, "pfxPassword=111111", "pubFilePath=" + cer };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            byte[] key = Sealed.Rsa(false, Bank.Private, Convert.FromBase64String(headers["X-Uop-Encrypted-Key"] ?? ""));
            JObject req = JObject.Parse(Encoding.UTF8.GetString(FormXmlBook.Aes(false, key, Convert.FromBase64String(body))));
            if (string.IsNullOrEmpty(headers["X-Uop-App-Id"]) || string.IsNullOrEmpty((string)req["mchnt_cd"])) return Reply(answerHeaders, "UC100001", "缺少参数", null);
            RsaFamilyBook.Order order;
            switch (op)
            {
                case "uop/api/pos/paypro/barcode/pay/v2":
                    return State(answerHeaders, Book.Sale((string)req["order_id"], RsaFamilyBook.Yuan((string)req["amount"], false), (string)req["payer_authcode"]));
                case "uop/api/pos/paypro/refund/produnt/v2":
                    order = Book.Refund((string)req["ori_order_id"], (string)req["sys_seqno"], RsaFamilyBook.Yuan((string)req["refund_amt"], false), true, out string why);
                    return order == null ? Reply(answerHeaders, "UC100404", why, null) : State(answerHeaders, order);
                case "uop/api/pos/paypro/order/status/query/v2":
                    order = Book.Find((string)req["merch_order_no"]);
                    return order == null ? Reply(answerHeaders, "UC100404", "订单不存在", null) : State(answerHeaders, order);
                default:
                    return Reply(answerHeaders, "UC100405", "未知接口", null);
            }
        }

        private string State(WebHeaderCollection answerHeaders, RsaFamilyBook.Order order)
        {
            return Reply(answerHeaders, "UC000000", "成功", new JObject { { "trans_state", Book.Done(order) ? "0" : "9" }, { "merch_order_no", order.No }, { "trans_seqno", order.PlatformNo } });
        }

        private string Reply(WebHeaderCollection answerHeaders, string code, string msg, JObject data)
        {
            JObject reply = new JObject { { "uop_code", code }, { "uop_msg", msg } };
            if (data != null) reply["uop_data"] = data;
            byte[] key = Guid.NewGuid().ToByteArray();
            answerHeaders["X-Uop-Encrypted-Key"] = Convert.ToBase64String(Sealed.Rsa(true, Merchant.Public, key));
            return Convert.ToBase64String(FormXmlBook.Aes(true, key, Encoding.UTF8.GetBytes(reply.ToString(Formatting.None))));
        }
    }
}
