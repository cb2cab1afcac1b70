// Stand-in for the jllz partner platform (JSON to url + /online/partner/v2/code/pay, /code/pay/query, /refund, the
// RSA2 sign in the query string; replies unsigned): {result 00 done / 07 pending, message}. Orders are the merchant's
// outOrderNo; the refund names the sale's oriOutOrderNo; an unknown order gets result 01.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Jllz : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("JL");

        public string Prefix => "/jllz/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            if (string.IsNullOrEmpty((string)req["mrchNo"]) || string.IsNullOrEmpty((string)req["devSn"]))
                return Reply("99", "缺少参数");
            RsaFamilyBook.Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "online/partner/v2/code/pay":
                    order = Book.Sale((string)req["outOrderNo"], RsaFamilyBook.Yuan((string)req["amount"], false), (string)req["authCode"]);
                    break;
                case "online/partner/v2/code/pay/query":
                    order = Book.Find((string)req["oriOutOrderNo"]);
                    if (order == null || order.IsRefund) return Reply("01", "原交易不存在");
                    break;
                case "online/partner/v2/refund":
                    order = Book.Refund((string)req["oriOutOrderNo"], (string)req["outOrderNo"], RsaFamilyBook.Yuan((string)req["refundAmount"], false), false, out string why);
                    if (order == null) return Reply("01", why);
                    break;
                default:
                    return Reply("98", "未知交易");
            }
            return Book.Done(order) ? Reply("00", "交易成功") : Reply("07", "交易处理中");
        }

        private static string Reply(string result, string message)
        {
            return new JObject { { "result", result }, { "message", message } }.ToString(Formatting.None);
        }
    }
}
