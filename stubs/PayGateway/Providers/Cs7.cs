// Stand-in for the cs7 front end (POST url?...&packetType=base64&sendPackage=base64(GBK("0004" + JSON)); transtype
// 1 sale, 3 refund, 5 query). macdata must be transtype + amount + terminal_serialno RSA-encrypted to the gateway's
// key (the file cs7_pubKey names; a query uses "5" + "0.00"). The reply is <body> XML: respCode 0000 and
// recvPackage base64(GBK("0004" + JSON)) with respcode 00 done / NP unknown yet / 25 unknown order or refused refund.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;

namespace PayGateway.Providers
{
    public class Cs7 : SealedProvider
    {
        private static readonly Encoding Gbk = Encoding.GetEncoding("GBK");
        private AsymmetricCipherKeyPair Gateway => Sealed.Pair("cs7.gateway");
        private AsymmetricCipherKeyPair Merchant => Sealed.Pair("cs7.merchant");

        public Cs7() : base("CS") { }

        public override string Prefix => "/cs7/";

        protected override string[] Settings(string url, string dir)
        {
            string pub = Path.Combine(dir, "cs7_pub.pem"), pri = Path.Combine(dir, "cs7_pri.pem");
            File.WriteAllText(pub, Sealed.Pem("PUBLIC KEY", Sealed.PublicKey(Gateway)));
            File.WriteAllText(pri, Sealed.Pem("RSA PRIVATE KEY", Sealed.PrivateKey(Merchant, true)));
            return new[] { "cs7_url=" + url + "pay", "cs7_provCode=43", "cs7_countno=001", "cs7_pubKey=" + pub, "cs7_priKey=" + pri };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            string package = Array.Find(query.Split('&'), p => p.StartsWith("sendPackage="));
            if (package == null) return Reply("E001", "缺少sendPackage", null);
            JObject req = JObject.Parse(Gbk.GetString(Convert.FromBase64String(package.Substring(12))).Substring(4));
            string type = (string)req["transtype"], serial = (string)req["terminal_serialno"];
            string mac = Gbk.GetString(Sealed.Rsa(false, Gateway.Private, Convert.FromBase64String((string)req["macdata"])));
            if (mac != type + (type == "5" ? "0.00" : (string)req["amount"]) + serial) return Reply("0000", "成功", Package("A0", "MAC校验错", null));
            RsaFamilyBook.Order order;
            switch (type)
            {
                case "1":
                    string code = (string)req["auth_code"] ?? "";
                    order = Book.Sale(serial, RsaFamilyBook.Yuan((string)req["amount"], false), code);
                    return Reply("0000", "成功", Package(Book.Done(order) ? "00" : "NP", "", order, "channelno", code.StartsWith("1") ? "1" : code.StartsWith("62") ? "4" : "2"));
                case "3":
                    order = Book.Refund((string)req["orderid"], serial, RsaFamilyBook.Yuan((string)req["amount"], false), true, out string why);
                    return Reply("0000", "成功", order == null ? Package("25", why, null) : Package(Book.Done(order) ? "00" : "NP", "", order));
                case "5":
                    order = Book.Find(serial);
                    return Reply("0000", "成功", order == null ? Package("25", "原交易不存在", null) : Package(Book.Done(order) ? "00" : "NP", "", order));
                default:
                    return Reply("0000", "成功", Package("12", "无效交易", null));
            }
        }

        private static JObject Package(string respcode, string result, RsaFamilyBook.Order order, params string[] more)
        {
            JObject package = new JObject { { "respcode", respcode }, { "result", result } };
            if (order != null) package["orderid"] = order.PlatformNo;
            for (int i = 0; i + 1 < more.Length; i += 2) package[more[i]] = more[i + 1];
            return package;
        }

        private static string Reply(string respCode, string explain, JObject package)
        {
            string recv = package == null ? "" : Convert.ToBase64String(Gbk.GetBytes("0004" + package.ToString(Formatting.None)));
            return "<body><respCode>" + respCode + "</respCode><respExplain>" + SecurityElement.Escape(explain) + "</respExplain><recvPackage>" + recv + "</recvPackage></body>";
        }
    }
}
