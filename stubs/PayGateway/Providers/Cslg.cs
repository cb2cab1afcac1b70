// Stand-in for the cslg campus-card platform (url + /v2.0/synjones.cop.auth.access_token, then
// /v2.0/synjones.cop.payment.base with the header method = synjones.cloudcard.payment.member.query,
// .scene.consume, .orders.query or .orders.refund and the token it gave out). request is 3DES under the appSecret
// the gateway gave out. Replies are plain JSON: respCode 0000 done / 0001 in progress, obj.transactionId;
// queries obj.bizStatus 90 done / 10 in progress (99 with respCode 7002 for an unknown order); 7003 refused refund.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace PayGateway.Providers
{
    public class Cslg : SealedProvider
    {
        private AsymmetricCipherKeyPair Merchant => Sealed.Pair("cslg.merchant");
        private readonly string AppSecret = Guid.NewGuid().ToString("N").Substring(0, 24);
        private readonly HashSet<string> Tokens = new HashSet<string>();

        public Cslg() : base("CL") { }

        public override string Prefix => "/cslg/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "url=" + url, "appid=CLAPP01", "paycustId=110000000001", "mchAcctId=1000252", "comments=00000001", "appSecret=" + AppSecret, "prikey=" + Sealed.PrivateKey(Merchant) };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            JObject req = JObject.Parse(body);
            JObject biz;
            try { biz = JObject.Parse(Des3(Uri.UnescapeDataString(((string)req["request"] ?? "").Replace('+', ' ')))); }
            catch (Exception) { return Reply("1001", "报文解密失败", null); }
            if (op == "v2.0/synjones.cop.auth.access_token")
            {
                string token = "TK" + Guid.NewGuid().ToString("N");
                // Tokens are kept for the life of the process and never removed, so the expires_in
                // of 7200 sent back is never enforced here.
                Tokens.Add(token);
                return Reply("0000", "成功", new JObject { { "access_token", token }, { "expires_in", 7200 } });
            }
            if (op != "v2.0/synjones.cop.payment.base" || !Tokens.Contains(headers["token"] ?? "")) return Reply("1002", "令牌无效", null);
            RsaFamilyBook.Order order;
            switch (headers["method"])
            {
                case "synjones.cloudcard.payment.member.query":
                    string code = (string)biz["authCode"] ?? "";
                    return code == "" ? Reply("2001", "用户不存在", null) : Reply("0000", "成功", new JObject { { "payAcctId", "A" + code.Substring(Math.Max(0, code.Length - 8)) }, { "acctIdx", "1" } });
                case "synjones.cloudcard.payment.scene.consume":
                    order = Book.Sale((string)biz["outTradeNo"], RsaFamilyBook.Yuan((string)biz["tranAmt"], true), (string)biz["authCode"]);
                    return Reply(Book.Done(order) ? "0000" : "0001", "", new JObject { { "transactionId", order.PlatformNo }, { "outTradeNo", order.No } });
                case "synjones.cloudcard.payment.orders.refund":
                    order = Book.Refund((string)biz["oriTransactionId"], (string)biz["outTradeNo"], RsaFamilyBook.Yuan((string)biz["tranAmt"], true), true, out string why);
                    if (order == null) return Reply("7003", why, null);
                    return Reply(Book.Done(order) ? "0000" : "0001", "", new JObject { { "transactionId", order.PlatformNo }, { "outTradeNo", order.No } });
                case "synjones.cloudcard.payment.orders.query":
                    order = Book.Find((string)biz["outTradeNo"]);
                    if (order == null) return Reply("7002", "订单不存在", new JObject { { "bizStatus", "99" } });
                    return Reply("0000", "", new JObject { { "bizStatus", Book.Done(order) ? "90" : "10" }, { "transactionId", order.PlatformNo } });
                default:
                    return Reply("1003", "未知方法", null);
            }
        }

        private string Des3(string base64)
        {
            byte[] kb = Encoding.UTF8.GetBytes(AppSecret), key = new byte[24];
            Array.Copy(kb, key, Math.Min(kb.Length, 24));
            IBufferedCipher cipher = CipherUtilities.GetCipher("DESede/ECB/PKCS7Padding");
            cipher.Init(false, new KeyParameter(key));
            return Encoding.UTF8.GetString(cipher.DoFinal(Convert.FromBase64String(base64)));
        }

        private static string Reply(string respCode, string respInfo, JObject obj)
        {
            JObject reply = new JObject { { "respCode", respCode }, { "respInfo", respInfo } };
            if (obj != null) reply["obj"] = obj;
            return reply.ToString(Formatting.None);
        }
    }
}
