// Stand-in for the czyh aggregate-payment gateway (url = gateway/czyh): JSON POST /trade.pay, /trade.single_serial_query
// (orig_customer_serial_no: a sale or a refund), /trade.refund (orig_trad_serial_no = the sale's trad_serial_no).
// cert_sign = SM2 r||s over the sorted k=v fields, checked with the merchant key pair the gateway made (settings prikey).
// error_code 0TE110001000 with pay_status 1 done / 0 in progress and trad_serial_no; another error_code for a bad
// signature, an unknown order or a refused refund.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.Encoders;

namespace PayGateway.Providers
{
    public class Czyh : SealedProvider
    {
        private AsymmetricCipherKeyPair Merchant => Sm.Pair("czyh.merchant");

        public Czyh() : base("CZ") { }

        public override string Prefix => "/czyh/";

        protected override string[] Settings(string url, string dir)
        {
            return new[] { "url=" + url.TrimEnd('/'), "branch_code=B0001", "terminal_code=T0001", "prikey=" + Sm.PriHex(Merchant) };
        }

        protected override string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders)
        {
            JObject req = Sm.Parse(body);
            if (string.IsNullOrEmpty((string)req["branch_code"]) || string.IsNullOrEmpty((string)req["terminal_code"])) return Reply("0TE110002002", "缺少商户号或终端号", null);
            string sign = (string)req["cert_sign"] ?? "";
            if (sign.Length != 128 || !Sm.Verify(Sm.Pub(Merchant), Encoding.UTF8.GetBytes(Sm.Sorted(req, "cert_sign")), Hex.Decode(sign), false))
                return Reply("0TE110002003", "验签失败", null);
            RsaFamilyBook.Order order;
            switch (op)
            {
                case "trade.pay":
                    order = Book.Sale((string)req["customer_serial_no"], RsaFamilyBook.Yuan((string)req["trade_amount"], false), (string)req["auth_code"]);
                    return Reply("0TE110001000", "交易成功", order);
                case "trade.single_serial_query":
                    order = Book.Find((string)req["orig_customer_serial_no"]);
                    return order == null ? Reply("0TE110002001", "原交易不存在", null) : Reply("0TE110001000", "查询成功", order);
                case "trade.refund":
                    order = Book.Refund((string)req["orig_trad_serial_no"], (string)req["customer_serial_no"], RsaFamilyBook.Yuan((string)req["refund_amount"], false), true, out string why);
                    return order == null ? Reply("0TE110002001", why, null) : Reply("0TE110001000", "退款成功", order);
                default:
                    return Reply("0TE110002404", "未知交易", null);
            }
        }

        private string Reply(string code, string info, RsaFamilyBook.Order order)
        {
            JObject reply = new JObject { { "error_code", code }, { "error_info", info } };
            if (order != null)
            {
                reply["trad_serial_no"] = order.PlatformNo;
                reply["pay_status"] = Book.Done(order) ? "1" : "0";
            }
            return reply.ToString(Formatting.None);
        }
    }
}
