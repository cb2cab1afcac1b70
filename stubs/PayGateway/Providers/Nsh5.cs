// Stand-in for the nsh5 bank API (nsh5_url + /api/v2/pas/unifiedOrder sale, tradeQry query of a sale or a refund,
// refundApply refund). data is AES-ECB under the key the gateway gave out (nsh5_aeskey), signed with the pfx the
// gateway made; the reply's data is AES under the same key: respCode 0000 done / 0011 in progress (queries: txnState
// 00 / 10), 0025 for an unknown order or a refused refund.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    /// <summary>
    /// Only the presence of sign is checked, never its value. The nsh5 bank verifies the signature,
    /// unlike this stub, so a request accepted here can still be refused there.
    /// </summary>
    public class Nsh5 : SealedProvider
    {
        private readonly byte[] Key = Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N").Substring(0, 16));

        public Nsh5() : base("NS") { }

        public override string Prefix => "/nsh5/";

        protected override string[] Settings(string url, string dir)
        {
            string pfx = Path.Combine(dir, "nsh5_private.pfx");
            Sealed.WritePfx(pfx, Sealed.NewPair(), "nsh5-merchant", "111111");
            return new[] { "nsh5_url=" + url.TrimEnd('/'), "nsh5_mchtId=M00001", "nsh5_termId=00000001", "nsh5_appId=APP0001", "nsh5_aeskey=" + Encoding.ASCII.GetString(Key),
                "nsh5_priKeyF=" + pfx, "nsh5_priPwd=111111" };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            JObject outer = JObject.Parse(body);
            JObject req = JObject.Parse(Encoding.UTF8.GetString(FormXmlBook.Aes(false, Key, Convert.FromBase64String((string)outer["data"]))));
            if (string.IsNullOrEmpty((string)outer["sign"]) || (string)req["appId"] != (string)outer["appId"]) return Reply("0030", "验签失败");
            RsaFamilyBook.Order order;
            switch (op)
            {
                case "api/v2/pas/unifiedOrder":
                    order = Book.Sale((string)req["txnOrderId"], RsaFamilyBook.Yuan((string)req["txnOrderAmt"], true), (string)req["txnAuthCode"]);
                    return Reply(Book.Done(order) ? "0000" : "0011", "", "voucherId", order.PlatformNo);
                case "api/v2/pas/refundApply":
                    order = Book.Refund((string)req["origVoucherId"], (string)req["txnOrderId"], RsaFamilyBook.Yuan((string)req["txnOrderAmt"], true), true, out string why);
                    return order == null ? Reply("0025", why) : Reply(Book.Done(order) ? "0000" : "0011", "", "respTxnSsn", order.PlatformNo);
                case "api/v2/pas/tradeQry":
                    order = Book.Find((string)req["origTxnOrderId"]);
                    return order == null ? Reply("0025", "原交易不存在") : Reply("0000", "", "txnState", Book.Done(order) ? "00" : "10", "origVoucherId", order.PlatformNo);
                default:
                    return Reply("0040", "未知接口");
            }
        }

        private string Reply(string respCode, string respMsg, params string[] more)
        {
            JObject data = new JObject { { "respCode", respCode }, { "respMsg", respMsg } };
            for (int i = 0; i + 1 < more.Length; i += 2) data[more[i]] = more[i + 1];
            string sealedData = Convert.ToBase64String(FormXmlBook.Aes(true, Key, Encoding.UTF8.GetBytes(data.ToString(Formatting.None))));
            return new JObject { { "respCode", respCode }, { "data", sealedData } }.ToString(Formatting.None);
        }
    }
}
