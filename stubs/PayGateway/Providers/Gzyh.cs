// Stand-in for the gzyh bank aggregate payment (JSON to gzyh_url, transCode 202001 sale, 202002 query, 202005
// refund; RSA2-signed requests, replies unsigned): {rspCode, rspMsg, retryFlag, merOrderNo, oriTransState, termTraceNum}.
// A pending sale answers retryFlag 1, its query oriTransState 1 (2 when paid). The refund names the sale's merOrderNo
// and date (oriTransDate); an unknown order gets rspCode 2001.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Gzyh : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("GZ");

        public string Prefix => "/gzyh/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            // The signature only has to be non-empty; this stub never verifies the RSA2 signature,
            // unlike the real gateway.
            if (string.IsNullOrEmpty((string)req["merId"]) || string.IsNullOrEmpty((string)req["termId"]) || string.IsNullOrEmpty((string)req["signature"]))
                return Reply("1001", "缺少参数", null);
            RsaFamilyBook.Order order;
            switch ((string)req["transCode"])
            {
                case "202001":
                    order = Book.Sale((string)req["serialNo"], RsaFamilyBook.Yuan((string)req["tranAmt"], false), (string)req["authCode"]);
                    return Book.Done(order) ? Reply("0000", "交易成功", new JObject { { "retryFlag", "0" }, { "merOrderNo", order.PlatformNo } })
                        : Reply("0000", "交易处理中", new JObject { { "retryFlag", "1" } });
                case "202002":
                    order = Book.Find((string)req["oriSerialNo"]);
                    if (order == null || order.IsRefund || order.Date != (string)req["oriTransDate"]) return Reply("2001", "原交易不存在", null);
                    return Reply("0000", "查询成功", new JObject { { "oriTransState", Book.Done(order) ? "2" : "1" }, { "merOrderNo", order.PlatformNo } });
                case "202005":
                    order = Book.Find((string)req["merOrderNo"]);
                    string why = "原交易不存在";
                    if (order != null && order.Date == (string)req["oriTransDate"])
                        order = Book.Refund((string)req["merOrderNo"], (string)req["serialNo"], RsaFamilyBook.Yuan((string)req["tranAmt"], false), false, out why);
                    else order = null;
                    return order == null ? Reply("2001", why, null) : Reply("0000", "退款成功", new JObject { { "termTraceNum", (string)req["termTraceNum"] }, { "merOrderNo", order.PlatformNo } });
                default:
                    return Reply("1404", "未知交易", null);
            }
        }

        private static string Reply(string code, string msg, JObject fields)
        {
            JObject reply = new JObject { { "rspCode", code }, { "rspMsg", msg } };
            if (fields != null) reply.Merge(fields);
            return reply.ToString(Formatting.None);
        }
    }
}
