// Stand-in for the ccts MIS-POS front (url = gateway/ccts), binary bodies:
// POST /mispos/signIn: 2-byte length, TPDU, HEAD, JSON {request BID 2001, merchantInfo, terminalInfo}; the answer is
// the same header, JSON {response {resultCode 0, resultMessage}} and the gateway's SM2 public key x||y (64 bytes).
// POST /mispos/key/itp: SM4-ECB(JSON) || SM2 C1C2C3 (no 04) of the SM4 key to that key || HMAC-SM3 (key = the public key
// as hex text) || the terminal's public key. The gateway checks the MAC and the JSON's sign (SM2 r||s by the terminal's
// key) and answers as hex text, sealed the same way to the terminal's key. trCode 01 sale, 02 query (out_trade_no),
// 06 refund (out_trade_no = the sale's): code SUCCESS (trade_status SUCCESS/USERPAYING), USERPAYING with status while
// a sale is in progress, ORDERNOTEXIST / REFUNDFAIL otherwise. After the gateway restarts, clear [UNIONPAY] traceNo.
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace PayGateway.Providers
{
    public class Ccts : IGatewayBinaryProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("CC");
        private AsymmetricCipherKeyPair Platform => Sm.Pair("ccts.platform");

        public string Prefix => "/ccts/mispos/";

        public string Handle(string path, string body)
        {
            return "";
        }

        public byte[] Handle(string path, byte[] body)
        {
            if (path == Prefix + "signIn") return SignIn(body);
            if (path != Prefix + "key/itp" || body.Length < 208 + 16) return Encoding.UTF8.GetBytes(new JObject { { "code", "FAIL" }, { "msg", "未知交易" } }.ToString(Formatting.None));
            byte[] terminal = body.Skip(body.Length - 64).ToArray();
            byte[] mac = body.Skip(body.Length - 96).Take(32).ToArray();
            byte[] key;
            try { key = Sm.Decrypt(Sm.Pri(Platform), body.Skip(body.Length - 208).Take(112).ToArray(), SM2Engine.Mode.C1C2C3, false); }
            catch (Exception) { return Encoding.UTF8.GetBytes(new JObject { { "code", "KEYERROR" }, { "msg", "密钥已失效，请重新签到" } }.ToString(Formatting.None)); }
            byte[] json = Sm.Sm4(false, key, body.Take(body.Length - 208).ToArray());
            ECPublicKeyParameters terminalKey = Sm.PubOf(terminal);
            JObject req = Sm.Parse(Encoding.UTF8.GetString(json));
            string sign = (string)req["sign"] ?? "";
            req.Remove("sign");
            if (!Sm.HmacSm3(Encoding.UTF8.GetBytes(Sm.PubHex(Platform)), json).SequenceEqual(mac) || sign.Length != 128
                || !Sm.Verify(terminalKey, Encoding.UTF8.GetBytes(req.ToString(Formatting.None)), Org.BouncyCastle.Utilities.Encoders.Hex.Decode(sign), false))
                return Seal(terminalKey, new JObject { { "code", "SIGNERROR" }, { "msg", "验签失败" } });
            if (string.IsNullOrEmpty((string)req["mchnt_cd"])) return Seal(terminalKey, new JObject { { "code", "PARAMERROR" }, { "msg", "商户号为空" } });
            RsaFamilyBook.Order order;
            switch ((string)req["trCode"])
            {
                case "01":
                    order = Book.Sale(null, RsaFamilyBook.Yuan((string)req["total_amount"], false), (string)req["auth_code"]);
                    return Seal(terminalKey, Book.Done(order) ? Answer(order, true)
                        : new JObject { { "code", "USERPAYING" }, { "msg", "用户支付中" }, { "status", "01" }, { "out_trade_no", order.PlatformNo }, { "trade_status", "USERPAYING" } });
                case "02":
                    order = Book.Find((string)req["out_trade_no"]);
                    return Seal(terminalKey, order == null ? new JObject { { "code", "ORDERNOTEXIST" }, { "msg", "订单不存在" } } : Answer(order, Book.Done(order)));
                case "06":
                    order = Book.Refund((string)req["out_trade_no"], null, RsaFamilyBook.Yuan((string)req["refund_amount"], false), false, out string why);
                    return Seal(terminalKey, order == null ? new JObject { { "code", "REFUNDFAIL" }, { "msg", why } } : Answer(order, true));
                default:
                    return Seal(terminalKey, new JObject { { "code", "FAIL" }, { "msg", "未知交易码" } });
            }
        }

        private static JObject Answer(RsaFamilyBook.Order order, bool done)
        {
            return new JObject { { "code", "SUCCESS" }, { "msg", done ? "交易成功" : "处理中" }, { "out_trade_no", order.PlatformNo }, { "trade_status", done ? "SUCCESS" : "USERPAYING" } };
        }

        private byte[] SignIn(byte[] body)
        {
            JObject req = Sm.Parse(Encoding.UTF8.GetString(body, 13, body.Length - 13));
            bool known = !string.IsNullOrEmpty((string)req["merchantInfo"]?["merchantNo"]) && !string.IsNullOrEmpty((string)req["terminalInfo"]?["terminalNo"]);
            JObject reply = new JObject { { "response", new JObject { { "resultCode", known ? "0" : "1" }, { "resultMessage", known ? "签到成功" : "商户或终端未登记" } } }, { "terminalInfo", req["terminalInfo"] } };
            byte[] json = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            byte[] pub = Sm.Pub(Platform).Q.GetEncoded(false).Skip(1).ToArray();
            int length = 11 + json.Length + pub.Length;
            return new[] { (byte)(length >> 8), (byte)length }.Concat(body.Skip(2).Take(11)).Concat(json).Concat(pub).ToArray();
        }

        /// <summary>
        /// 应答：SM4 密文 + SM4 密钥的 SM2 密文（不带04）+ MAC，十六进制文本
        /// </summary>
        private static byte[] Seal(ECPublicKeyParameters terminalKey, JObject reply)
        {
            byte[] json = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            byte[] key = Sm.NewSm4Key();
            string mac = Sm.HexOf(Sm.HmacSm3(Encoding.UTF8.GetBytes(Sm.HexOf(terminalKey.Q.GetEncoded(false)).Substring(2)), json));
            return Encoding.ASCII.GetBytes(Sm.HexOf(Sm.Sm4(true, key, json)) + Sm.HexOf(Sm.Encrypt(terminalKey, key, SM2Engine.Mode.C1C2C3, true)) + mac);
        }
    }
}
