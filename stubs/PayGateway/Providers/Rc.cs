// Stand-in for the rc aggregate payment (JSON to rc_url + /pay, /query, /reject, /rejectquery over the client
// certificate; RSA2-signed requests, replies unsigned): {rsp_code 00 done / 03 pending, rsp_msg, sys_order_no}.
// The refund names the sale's sys_order_no; an unknown order gets rsp_code 25.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Rc : IGatewayProvider
    {
        private readonly RsaFamilyBook Book = new RsaFamilyBook("RC");

        public string Prefix => "/rc/";

        public string Handle(string path, string body)
        {
            JObject req = JObject.Parse(body);
            // sign only has to be present; the rc service verifies the RSA2 signature, unlike this
            // stub.
            if (string.IsNullOrEmpty((string)req["client_no"]) || string.IsNullOrEmpty((string)req["merch_id"]) || string.IsNullOrEmpty((string)req["sign"]))
                return Reply("99", "缺少参数", null);
            RsaFamilyBook.Order order;
            switch (path.Substring(Prefix.Length))
            {
                case "pay":
                    return Answer(Book.Sale((string)req["mech_order_no"], RsaFamilyBook.Yuan((string)req["order_amt"], true), (string)req["qr_auth_code"]));
                case "query":
                    order = Book.Find((string)req["mech_order_no"]);
                    return order == null || order.IsRefund ? Reply("25", "原交易不存在", null) : Answer(order);
                case "reject":
                    order = Book.Refund((string)req["sys_order_no"], (string)req["reject_no"], RsaFamilyBook.Yuan((string)req["reject_amt"], true), false, out string why);
                    return order == null ? Reply("25", why, null) : Answer(order);
                case "rejectquery":
                    order = Book.Find((string)req["reject_no"]);
                    return order == null || !order.IsRefund ? Reply("25", "原交易不存在", null) : Answer(order);
                default:
                    return Reply("98", "未知交易", null);
            }
        }

        private string Answer(RsaFamilyBook.Order order)
        {
            return Book.Done(order) ? Reply("00", "交易成功", order.PlatformNo) : Reply("03", "交易处理中", null);
        }

        private static string Reply(string code, string msg, string sysOrderNo)
        {
            JObject reply = new JObject { { "rsp_code", code }, { "rsp_msg", msg } };
            if (sysOrderNo != null) reply["sys_order_no"] = sysOrderNo;
            return reply.ToString(Formatting.None);
        }
    }
}
