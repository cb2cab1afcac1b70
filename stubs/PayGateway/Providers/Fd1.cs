// Stand-in for the fd1 barcode gateway (JSON {requestBody, Signature} to fd1_url + /barcode/passiveScan,
// /barcode/transQuery, /barcode/returnGoods; RSA2-signed requests, replies unsigned): {respBody: "<JSON text>"} with
// Code 000000 done / 111111 pending, msg, orderNo, refundOrderNo. An unknown order gets Code 222222.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Fd1 : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("FD");

        public string Prefix => "/fd1/";

        public string Handle(string path, string body)
        {
            JObject outer = JObject.Parse(body);
            JObject req = outer["requestBody"] as JObject;
            // Only the presence of Signature.sign is checked and the signature is never verified,
            // unlike the real gateway, which checks the RSA2 signature.
            if (req == null || string.IsNullOrEmpty((string)req["mchtNo"]) || string.IsNullOrEmpty((string)outer["Signature"]?["sign"]))
                return Reply("999999", "缺少参数", null);
            RsaFamilyBook.Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "barcode/passiveScan":
                    return Answer(Book.Sale((string)req["outTranNo"], RsaFamilyBook.Yuan((string)req["transAmt"], true), (string)req["qrNo"]));
                case "barcode/transQuery":
                    order = Book.Find((string)req["outTranNo"]);
                    return order == null ? Reply("222222", "原交易不存在", null) : Answer(order);
                case "barcode/returnGoods":
                    order = Book.Refund((string)req["orgOutTranNo"], (string)req["outTranNo"], RsaFamilyBook.Yuan((string)req["transAmt"], true), false, out string why);
                    return order == null ? Reply("222222", why, null) : Answer(order);
                default:
                    return Reply("999404", "未知交易", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            if (!Book.Done(order)) return Reply("111111", "交易处理中", null);
            return Reply("000000", "交易成功", new JObject { { order.IsRefund ? "refundOrderNo" : "orderNo", order.PlatformNo }, { "outTranNo", order.No } });
        }

        private static string Reply(string code, string msg, JObject fields)
        {
            JObject respBody = new JObject { { "Code", code }, { "msg", msg } };
            if (fields != null) respBody.Merge(fields);
            return new JObject { { "respBody", respBody.ToString(Formatting.None) } }.ToString(Formatting.None);
        }
    }
}
