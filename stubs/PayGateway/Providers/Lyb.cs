// Stand-in for the Lyb cashier system (url + /cashiersystem/Commonisv/pay, query, refund). sign carries the
// k=v&... parameters RSA-encrypted to the gateway's public key (the file lyb_pubkey_path names); the reply's sign is
// the result encrypted with the gateway's private key: response.code 000000 and order_state S done / R in progress;
// response.code 100404 for an unknown order or a refused refund.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;

namespace PayGateway.Providers
{
    public class Lyb : SealedProvider
    {
        private AsymmetricCipherKeyPair Gateway => Sealed.Pair("lyb.gateway", 2048);

        public Lyb() : base("LY") { }

        public override string Prefix => "/lyb/";

        protected override string[] Settings(string url, string dir)
        {
            string pem = Path.Combine(dir, "lyb_pub.pem");
            File.WriteAllText(pem, Sealed.Pem("PUBLIC KEY", Sealed.PublicKey(Gateway)));
            return new[] { "lyb_url=" + url, "lyb_merchant_id=LY10001", "lyb_merchant_name=KMSHOP", "lyb_pubkey_path=" + pem };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            string sign = Encoding.UTF8.GetString(Convert.FromBase64String((string)JObject.Parse(body)["sign"]));
            Dictionary<string, string> form = RsaFamilyBook.Form(Sealed.Unrsa64(Gateway.Private, sign));
            if (string.IsNullOrEmpty(form["merchant_name"])) return Reply("100001", "缺少参数merchant_name", null);
            RsaFamilyBook.Order order;
            switch (op)
            {
                case "cashiersystem/Commonisv/pay":
                    return State(Book.Sale(form["merchant_order_no"], RsaFamilyBook.Yuan(form["total_amount"], false), form["auth_code"]));
                case "cashiersystem/Commonisv/query":
                    order = Book.Find(form["merchant_order_no"]);
                    return order == null || order.IsRefund ? Reply("100404", "订单不存在", null) : State(order);
                case "cashiersystem/Commonisv/refund":
                    order = Book.Refund(form["merchant_order_no"], null, RsaFamilyBook.Yuan(form["refund_money"], false), false, out string why);
                    return order == null ? Reply("100404", why, null) : State(order);
                default:
                    return Reply("100405", "未知接口", null);
            }
        }

        private string State(RsaFamilyBook.Order order)
        {
            return Reply("000000", "成功", new JObject { { "order_state", Book.Done(order) ? "S" : "R" }, { "msg", "" }, { "order_no", order.PlatformNo } });
        }

        private string Reply(string code, string msg, JObject result)
        {
            JObject reply = new JObject { { "response", new JObject { { "code", code }, { "msg", msg } } } };
            if (result != null)
            {
                string sealedResult = Convert.ToBase64String(Sealed.Rsa(true, Gateway.Private, Encoding.UTF8.GetBytes(result.ToString(Formatting.None))));
                reply["sign"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(sealedResult));
            }
            return reply.ToString(Formatting.None);
        }
    }
}
