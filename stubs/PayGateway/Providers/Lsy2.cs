// Stand-in for the lsy2 mobile acquiring platform (/mobilePlatform/appserver/{lcbpPay, paymentResultSelectNew, cancelTrans}.do;
// the provider's [UNIONPAY] lsy2_url points at http://127.0.0.1:<port>/mobilePlatform). businessContext is sealed to the
// platform key (certificate stubs/PayNative/lsy2_platform.cer) and holds {sign, body} signed with the merchant key
// (stubs/PayNative/lsy2_merchant.sm2, password 123456); replies are sealed to the merchant key (scheme in NativeScheme.cs /
// stubs/PayNative/paynative.h; the SADK.CMBC stand-in is the other side). The auth code travels base64 in remark: a last
// digit d of 1-5 leaves the payment pending (tradeStatus R) for d answers, then paid. A refund (cancelTrans) needs a paid
// order and an amount not above what is left of it; unknown orders and bad signatures answer gateReturnType E.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Lsy2 : IGatewayProvider
    {
        /// <summary>the platform's private key (its public key is in lsy2_platform.cer)</summary>
        private const ulong PlatformKey = 0x07b480e8c37c71d9UL;
        /// <summary>the merchant's public key (its private key is in lsy2_merchant.sm2)</summary>
        private const ulong MerchantPublicKey = 0x16e23f2bf004f9b1UL;

        private class Order
        {
            public string MerchantSeq;
            public string MchSeqNo;
            public long Amount;
            public long Refunded;
            public int PendingLeft;
        }

        private readonly Dictionary<string, Order> ByMerchantSeq = new Dictionary<string, Order>();
        private readonly Dictionary<string, Order> ByMchSeqNo = new Dictionary<string, Order>();

        public string Prefix => "/mobilePlatform/appserver/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            byte[] plain;
            try
            {
                plain = NativeScheme.Open(PlatformKey, Convert.FromBase64String((string)req["businessContext"] ?? ""));
            }
            catch (FormatException)
            {
                plain = null;
            }
            if (plain == null) return Error("DECRYPT_ERROR", "报文解密失败");
            JObject inner = JObject.Parse(Encoding.UTF8.GetString(plain));
            string json = (string)inner["body"] ?? "";
            byte[] sign;
            try { sign = Convert.FromBase64String((string)inner["sign"] ?? ""); }
            catch (FormatException) { sign = null; }
            if (!NativeScheme.Verify(MerchantPublicKey, Encoding.UTF8.GetBytes(json), sign)) return Error("SIGN_ERROR", "验签失败");
            JObject b = JObject.Parse(json);
            string merchantSeq = (string)b["merchantSeq"] ?? "", mchSeqNo = (string)b["mchSeqNo"] ?? "";
            Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "lcbpPay.do":
                    string code = Encoding.UTF8.GetString(Convert.FromBase64String((string)b["remark"] ?? ""));
                    if (!decimal.TryParse((string)b["amount"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal fen) || fen <= 0 || code == "" || merchantSeq == "")
                        return Error("PARAM_ERROR", "参数错误");
                    if (ByMerchantSeq.ContainsKey(merchantSeq)) return Error("ORDER_REPEAT", "订单号重复");
                    char last = code[code.Length - 1];
                    order = new Order { MerchantSeq = merchantSeq, MchSeqNo = mchSeqNo, Amount = (long)fen, PendingLeft = last >= '1' && last <= '5' ? last - '0' : 0 };
                    ByMerchantSeq[merchantSeq] = order;
                    ByMchSeqNo[mchSeqNo] = order;
                    return Answer(order);
                case "paymentResultSelectNew.do":
                    if (!ByMchSeqNo.TryGetValue(mchSeqNo, out order) && !ByMerchantSeq.TryGetValue(merchantSeq, out order))
                        return Error("ORDER_NOT_EXIST", "订单不存在");
                    return Answer(order);
                case "cancelTrans.do":
                    if (!ByMerchantSeq.TryGetValue(merchantSeq, out Order sale)) return Error("ORDER_NOT_EXIST", "原订单不存在");
                    if (!decimal.TryParse((string)b["orderAmount"], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal refund) || refund <= 0 || mchSeqNo == "")
                        return Error("PARAM_ERROR", "参数错误");
                    if (sale.PendingLeft > 0) return Error("ORDER_NOT_PAID", "原订单未支付");
                    if (sale.Refunded + (long)refund > sale.Amount) return Error("REFUND_AMT_EXCEED", "退款金额超过可退金额");
                    sale.Refunded += (long)refund;
                    order = new Order { MerchantSeq = mchSeqNo, MchSeqNo = mchSeqNo, Amount = (long)refund };
                    ByMchSeqNo[mchSeqNo] = order;
                    return Answer(order);
            }
            return Error("NOT_FOUND", "未知交易");
        }

        private static string Answer(Order order)
        {
            string status = order.PendingLeft > 0 ? "R" : "S";
            if (order.PendingLeft > 0) order.PendingLeft--;
            string body = new JObject { { "merchantSeq", order.MerchantSeq }, { "mchSeqNo", order.MchSeqNo }, { "amount", order.Amount.ToString() }, { "tradeStatus", status } }.ToString(Formatting.None);
            string sign = Convert.ToBase64String(NativeScheme.Sign(PlatformKey, Encoding.UTF8.GetBytes(body)));
            string inner = new JObject { { "sign", sign }, { "body", body } }.ToString(Formatting.None);
            string context = Convert.ToBase64String(NativeScheme.Seal(MerchantPublicKey, Encoding.UTF8.GetBytes(inner)));
            return new JObject { { "gateReturnType", "S" }, { "gateReturnCode", "0000" }, { "gateReturnMessage", "" }, { "businessContext", context } }.ToString(Formatting.None);
        }

        private static string Error(string code, string msg)
        {
            return new JObject { { "gateReturnType", "E" }, { "gateReturnCode", code }, { "gateReturnMessage", msg } }.ToString(Formatting.None);
        }
    }
}
