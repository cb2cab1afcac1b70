// Stand-in for the st1 gateway (/STPayV2_Pay, STPayV2_Query, STPayV2_Refund, STPayV2_RefundQuery; JSON). The
// merchant key is the gateway's own (st1_Key, printed at start): AesData is AES-ECB with MD5(first 4 chars of the
// key) — the auth code in a charge, PacketTime otherwise — and every answer carries PacketTime and its AesData.
// Code true handled; OrderStatus / RefundStatus 0 done, 1 waiting. An auth code ending in 1-5 stays waiting (and so does its refund) for
// that many answers; an unknown order or a wrong key gets Code false.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class St1 : IGatewayProvider
    {
        public static readonly string Key = FormXmlBook.NewKey("st1_Key");
        private static readonly byte[] AesKey = AesKeyOf(Key);
        private readonly FormXmlBook Orders = new FormXmlBook("ST");

        public string Prefix => "/st1/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            if (string.IsNullOrEmpty((string)req["MchId"]) || string.IsNullOrEmpty((string)req["ClintNo"])) return Refused("缺少参数");
            string plain;
            try { plain = Encoding.UTF8.GetString(FormXmlBook.Aes(false, AesKey, Convert.FromBase64String((string)req["AesData"] ?? ""))); }
            catch (Exception) { return Refused("签名验证失败"); }
            string op = path.Split('/').Last();
            if (op != "STPayV2_Pay" && plain != (string)req["PacketTime"]) return Refused("签名验证失败");
            switch (op)
            {
                case "STPayV2_Pay": return Pay(req, plain);
                case "STPayV2_Query": return Query(Orders.Find((string)req["ClintNo"]));
                case "STPayV2_Refund": return Refund(req);
                case "STPayV2_RefundQuery": return RefundQuery(Orders.Find((string)req["ClintNo"]));
                default: return Refused("未知接口");
            }
        }

        private string Pay(JObject req, string authCode)
        {
            decimal yuan = (decimal?)req["Amount"] ?? 0;
            if (yuan <= 0 || authCode == "") return Refused("参数错误");
            return Query(Orders.Pay((string)req["ClintNo"], yuan, authCode));
        }

        private string Query(FormXmlBook.Order order)
        {
            if (order == null || order.Orig != null) return Refused("订单不存在");
            return Reply(new JObject { { "OrderStatus", Orders.Pending(order) ? 1 : 0 }, { "TradeOrder", order.Id }, { "ClintNo", order.MchNo }, { "Amount", order.Amount } });
        }

        private string Refund(JObject req)
        {
            FormXmlBook.Order orig = Orders.Find((string)req["TradeOrder"]);
            if (orig == null) return Refused("原交易不存在");
            string why = Orders.Refund(orig, (string)req["ClintNo"], (decimal?)req["RefuntAmount"] ?? 0, out FormXmlBook.Order refund, true);
            return why != null ? Reply(new JObject { { "RefundStatus", 2 }, { "ResultMsg", why } }) : RefundQuery(refund);
        }

        private string RefundQuery(FormXmlBook.Order refund)
        {
            if (refund == null || refund.Orig == null) return Refused("退款单不存在");
            return Reply(new JObject { { "RefundStatus", Orders.Pending(refund) ? 1 : 0 }, { "RefundNo", refund.Id }, { "TradeOrder", refund.Orig.Id }, { "RefundAmount", refund.Amount } });
        }

        private static string Refused(string msg)
        {
            return new JObject { { "Code", false }, { "Msg", msg } }.ToString(Formatting.None);
        }

        private static string Reply(JObject fields)
        {
            string packetTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            JObject reply = new JObject { { "Code", true }, { "Msg", "成功" }, { "PacketTime", packetTime },
                { "AesData", Convert.ToBase64String(FormXmlBook.Aes(true, AesKey, Encoding.UTF8.GetBytes(packetTime))) } };
            reply.Merge(fields);
            return reply.ToString(Formatting.None);
        }

        private static byte[] AesKeyOf(string key)
        {
            using (MD5 md5 = MD5.Create())
                return Encoding.UTF8.GetBytes(BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(key.Substring(0, 4)))).Replace("-", "").ToLower());
        }
    }
}
