// Stand-in for the yd6 POS-style pay API (url = gateway/yd6): /{ver}/payment, /{ver}/query (oldMerOrderNo), /refund
// (oldMerOrderNo = the sale's number), /reverseQuery (oldMerOrderNo = the refund's merOrderNo); JSON, sorted MD5
// "&merKey=" signature checked with the gateway key. netCode 1000; respCode (queries: oldRespCode) 000000 done,
// 888888 in progress, 100004 for an unknown order; payType WEIX/ZFBA/UPAY from the auth code, bankOrderNo, payVounum.
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Yd6 : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/yd6/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["merId"]) || string.IsNullOrEmpty((string)req["termId"])) return Net("1001", "缺少参数merId/termId");
            if (!Md5Sign.Check(req, "sign", "merKey")) return Net("1002", "签名错误");
            string op = path.Substring(Prefix.Length);
            switch (op.Substring(op.LastIndexOf('/') + 1))
            {
                case "payment":
                    Md5Order sale = Book.Pay(Md5Sign.Yuan((string)req["tranAmt"], true), (string)req["authCode"], (string)req["merOrderNo"]);
                    return Reply(sale, "");
                case "query":
                    return Reply(Book.Find((string)req["oldMerOrderNo"], false), "old");
                case "refund":
                    Md5Order refund = Book.Refund((string)req["oldMerOrderNo"] ?? (string)req["oldBankOrderNo"], Md5Sign.Yuan((string)req["refundAmt"], true), out string error, (string)req["merOrderNo"]);
                    return refund == null ? Reply(null, "", error) : Reply(refund, "");
                case "reverseQuery":
                    return Reply(Book.Find((string)req["oldMerOrderNo"], true), "old");
                default:
                    return Net("1404", "未知交易");
            }
        }

        /// <summary>
        /// Answer about an order; prefix "old" for the queries (oldRespCode, oldPayType …).
        /// </summary>
        private static string Reply(Md5Order order, string prefix, string why = "原交易不存在")
        {
            JObject reply = new JObject { { "netCode", "1000" }, { "netMsg", "成功" }, { "respCode", "000000" }, { "respMsg", "成功" } };
            if (order == null) return Set(reply, prefix, "100004", why);
            Md5Order sale = order.Original ?? order;
            reply[Name(prefix, "payType")] = new[] { "OTHR", "WEIX", "ZFBA", "UPAY" }[Md5Book.Wallet(sale.AuthCode)];
            reply[Name(prefix, "payVounum")] = sale.ChannelNo;
            reply[Name(prefix, order.IsRefund ? "refundOrderNo" : "bankOrderNo")] = order.No;
            return Md5Book.Done(order) ? Set(reply, prefix, "000000", "成功") : Set(reply, prefix, "888888", "交易处理中");
        }

        private static string Set(JObject reply, string prefix, string code, string msg)
        {
            reply[Name(prefix, "respCode")] = code;
            reply[Name(prefix, "respMsg")] = msg;
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }

        private static string Name(string prefix, string field)
        {
            return prefix == "" ? field : prefix + char.ToUpper(field[0]) + field.Substring(1);
        }

        private static string Net(string code, string msg)
        {
            return new JObject { { "netCode", code }, { "netMsg", msg } }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
