// Shared by the stand-ins for the plain JSON and MD5-signed scan-code gateways (zfts, xft, jcsf, hndh, hnyz, jp, lt,
// hx2, syb, sg, yh, dhnh, yd6, bsts): an order book per provider and the MD5 signature with the gateway's own key.
// An auth code whose last digit d is 1-5 leaves the sale pending for d answers (the sale's own answer counts), then
// paid; a refund of such a sale is pending for as many answers. A refund needs a paid sale and an amount not above
// what is left of it. Orders are found by any of their numbers (the gateway's and the merchant's).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Md5Order
    {
        public string No;
        public string ChannelNo;
        public decimal Amount;
        public decimal Refunded;
        public int Delay;
        public int PendingLeft;
        public bool IsRefund;
        public string AuthCode = "";
        public Md5Order Original;
        public string[] MerchantNos;
    }

    public class Md5Book
    {
        public const string Unknown = "原交易不存在";
        private readonly Dictionary<string, Md5Order> ByNo = new Dictionary<string, Md5Order>();
        private int Seq = 0;

        /// <summary>
        /// New sale of yuan for the auth code; merchantNos are the merchant's numbers of it.
        /// </summary>
        public Md5Order Pay(decimal yuan, string authCode, params string[] merchantNos)
        {
            char last = string.IsNullOrEmpty(authCode) ? '0' : authCode[authCode.Length - 1];
            Md5Order order = New(false, yuan, merchantNos);
            order.AuthCode = authCode ?? "";
            order.Delay = order.PendingLeft = last >= '1' && last <= '5' ? last - '0' : 0;
            return order;
        }

        /// <summary>
        /// Refund of yuan from the sale numbered origNo; null with the reason (Unknown for an unknown sale) when refused.
        /// </summary>
        public Md5Order Refund(string origNo, decimal yuan, out string error, params string[] merchantNos)
        {
            Md5Order orig = Find(origNo, false);
            error = orig == null ? Unknown : orig.PendingLeft > 0 ? "原交易未支付" : yuan <= 0 || orig.Refunded + yuan > orig.Amount ? "退款金额超过原交易可退金额" : null;
            if (error != null) return null;
            orig.Refunded += yuan;
            Md5Order refund = New(true, yuan, merchantNos);
            refund.Original = orig;
            refund.AuthCode = orig.AuthCode;
            refund.Delay = refund.PendingLeft = orig.Delay;
            return refund;
        }

        /// <summary>
        /// The sale (or refund) known under number no, else null.
        /// </summary>
        public Md5Order Find(string no, bool isRefund)
        {
            return no != null && ByNo.TryGetValue(no, out Md5Order order) && order.IsRefund == isRefund ? order : null;
        }

        /// <summary>
        /// One answer about the order: false while it is pending, then true.
        /// </summary>
        public static bool Done(Md5Order order)
        {
            if (order.PendingLeft <= 0) return true;
            order.PendingLeft--;
            return false;
        }

        /// <summary>
        /// Wallet of an auth code by its first two digits: 1 WeChat (10-15), 2 Alipay (25-30), 3 UnionPay (62), else 0.
        /// </summary>
        public static int Wallet(string authCode)
        {
            int head = authCode != null && authCode.Length >= 2 && int.TryParse(authCode.Substring(0, 2), out int h) ? h : 0;
            return head >= 10 && head <= 15 ? 1 : head >= 25 && head <= 30 ? 2 : head == 62 ? 3 : 0;
        }

        private Md5Order New(bool isRefund, decimal yuan, string[] merchantNos)
        {
            Seq++;
            string stamp = DateTime.Now.ToString("yyyyMMdd") + Seq.ToString("000000");
            Md5Order order = new Md5Order { IsRefund = isRefund, Amount = yuan, No = (isRefund ? "R" : "P") + stamp, ChannelNo = "C" + stamp, MerchantNos = merchantNos };
            foreach (string no in merchantNos.Concat(new[] { order.No, order.ChannelNo }).Where(n => !string.IsNullOrEmpty(n))) ByNo[no] = order;
            return order;
        }
    }

    public static class Md5Sign
    {
        /// <summary>
        /// The gateway's MD5 key: runs and tests write it into the provider's key setting.
        /// </summary>
        public const string Key = "0123456789abcdef0123456789abcdef";

        public static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("X2")));
        }

        /// <summary>
        /// MD5 of the fields sorted by name as k=v&amp;… (empty values left out unless keepEmpty), then &amp;keyName=Key.
        /// </summary>
        public static string Sorted(IEnumerable<KeyValuePair<string, string>> fields, string keyName = "key", bool keepEmpty = false)
        {
            return Md5(string.Concat(fields.Where(f => keepEmpty || f.Value != "").OrderBy(f => f.Key, StringComparer.Ordinal)
                .Select(f => f.Key + "=" + f.Value + "&")) + keyName + "=" + Key);
        }

        /// <summary>
        /// True when the request's signature (any case) is the sorted MD5 of its other fields.
        /// </summary>
        public static bool Check(JObject req, string signName = "sign", string keyName = "key")
        {
            return string.Equals((string)req[signName], Sorted(Fields(req).Where(f => f.Key != signName), keyName), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// JSON body with strings kept as sent.
        /// </summary>
        public static JObject Parse(string body)
        {
            return JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) ?? new JObject();
        }

        /// <summary>
        /// Fields of a JSON object in order, values as text.
        /// </summary>
        public static List<KeyValuePair<string, string>> Fields(JObject req)
        {
            return req.Properties().Select(p => new KeyValuePair<string, string>(p.Name, p.Value is JValue v ? Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture) ?? "" : p.Value.ToString(Formatting.None))).ToList();
        }

        /// <summary>
        /// Fields of a form or query string k=v&amp;k=v in order, not decoded.
        /// </summary>
        public static JObject Form(string text)
        {
            JObject req = new JObject();
            foreach (string p in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                req[p.Split('=')[0]] = p.Contains("=") ? p.Substring(p.IndexOf('=') + 1) : "";
            return req;
        }

        /// <summary>
        /// Amount in yuan from a text in fen (or yuan).
        /// </summary>
        public static decimal Yuan(string text, bool fen)
        {
            return decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? (fen ? d / 100 : d) : 0;
        }
    }
}
