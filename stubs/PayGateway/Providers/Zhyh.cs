// Stand-in for the zhyh bank API (one address; tranCode uWxPaybei sale, uTxnQuery query, uTxnRefund refund).
// bizContent is RSA-encrypted to the bank key and the appSecret must be the one the gateway gave out; the reply's
// bizContent is RSA-encrypted to the merchant key (both pairs the gateway's own): respCode 0000 done / 0002 in
// progress / 0006 unknown order or refused refund; queries answer respCode 0000 with origRespCode.
using System;
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;

namespace PayGateway.Providers
{
    public class Zhyh : SealedProvider
    {
        private AsymmetricCipherKeyPair Bank => Sealed.Pair("zhyh.bank");
        private AsymmetricCipherKeyPair Merchant => Sealed.Pair("zhyh.merchant");
        private readonly string AppSecret = Guid.NewGuid().ToString("N");

        public Zhyh() : base("ZZ") { }

        public override string Prefix => "/zhyh/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "url=" + url, "merId=103410000000001", "appId=ZZAPP01", "appSecret=" + AppSecret, "deviceNo=D0001", "deviceIp=127.0.0.1",
                "privatekey=" + Sealed.PrivateKey(Merchant), "pubkey=" + Sealed.PublicKey(Bank) };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            JObject req = JObject.Parse(body);
            if ((string)req["appSecret"] != AppSecret || string.IsNullOrEmpty((string)req["sign"]))
                return new JObject { { "ErrorCode", "E0001" }, { "ErrorMsg", "应用认证失败" } }.ToString(Formatting.None);
            JObject biz = JObject.Parse(Sealed.Unrsa64(Bank.Private, (string)req["bizContent"]));
            RsaFamilyBook.Order order;
            switch ((string)req["tranCode"])
            {
                case "uWxPaybei":
                    order = Book.Sale((string)biz["txnOrderId"], RsaFamilyBook.Yuan((string)biz["txnAmt"], true), (string)biz["txnAuthCode"]);
                    return Reply(Book.Done(order) ? "0000" : "0002", "", "respTxnSsn", order.PlatformNo);
                case "uTxnRefund":
                    order = Book.Refund((string)biz["origRespTxnSsn"], (string)biz["txnOrderId"], RsaFamilyBook.Yuan((string)biz["txnAmt"], true), true, out string why);
                    return order == null ? Reply("0006", why) : Reply(Book.Done(order) ? "0000" : "0002", "", "respTxnSsn", order.PlatformNo);
                case "uTxnQuery":
                    order = Book.Find((string)biz["origTxnOrderId"]);
                    if (order == null) return Reply("0006", "原交易不存在");
                    return Reply("0000", "成功", "origRespCode", Book.Done(order) ? "0000" : "0002", "origRespMsg", "", "origRespTxnSsn", order.PlatformNo);
                default:
                    return new JObject { { "ErrorCode", "E0404" }, { "ErrorMsg", "未知交易码" } }.ToString(Formatting.None);
            }
        }

        private string Reply(string respCode, string respMsg, params string[] more)
        {
            JObject biz = new JObject { { "respCode", respCode }, { "respMsg", respMsg } };
            for (int i = 0; i + 1 < more.Length; i += 2) biz[more[i]] = more[i + 1];
            return new JObject { { "ErrorCode", "0" }, { "ErrorMsg", "" }, { "bizContent", Sealed.Rsa64(Merchant.Public, biz.ToString(Formatting.None)) } }.ToString(Formatting.None);
        }
    }
}
