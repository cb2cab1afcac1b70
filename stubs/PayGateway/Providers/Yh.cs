// Stand-in for the yh scan-pay API (yh_url = gateway/yh): /yinHePayScan.action, /queryOrderInfo.action (by transNo),
// /refundWmpPay.action (transNo = the sale's number); JSON, signValue = MD5 of
// "amt=&merId=&orgNo=&termNo=&transNo=&txtTime=" then the key, checked with the gateway key. returnCode 0000 done
// (tradeNo / orderNum / channelOrderNum), 106 in progress, 0001 with returnMsg for an unknown order.
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Yh : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/yh/";

        public string Handle(string path, string body)
        {
            JObject req = Md5Sign.Parse(body);
            if (string.IsNullOrEmpty((string)req["orgNo"]) || string.IsNullOrEmpty((string)req["merId"])) return Reply("0002", "缺少参数orgNo/merId", null);
            string signed = "amt=" + req["amt"] + "&merId=" + req["merId"] + "&orgNo=" + req["orgNo"] + "&termNo=" + req["termNo"] + "&transNo=" + req["transNo"] + "&txtTime=" + req["txtTime"];
            if ((string)req["signValue"] != Md5Sign.Md5(signed + Md5Sign.Key)) return Reply("0003", "签名错误", null);
            switch (path.Substring(Prefix.Length))
            {
                case "yinHePayScan.action":
                    Md5Order sale = Book.Pay(Md5Sign.Yuan((string)req["amt"], true), (string)req["authCode"], (string)req["transNo"]);
                    return Md5Book.Done(sale) ? Reply("0000", "交易成功", new JObject { { "tradeNo", sale.No } }) : Reply("106", "用户支付中", null);
                case "queryOrderInfo.action":
                    Md5Order order = Book.Find((string)req["transNo"], false);
                    if (order == null) return Reply("0001", "订单不存在", null);
                    return Md5Book.Done(order) ? Reply("0000", "交易成功", new JObject { { "orderNum", order.No } }) : Reply("106", "用户支付中", null);
                case "refundWmpPay.action":
                    Md5Order refund = Book.Refund((string)req["transNo"], Md5Sign.Yuan((string)req["amt"], true), out string error, (string)req["refundNo"]);
                    return refund == null ? Reply("0001", error, null) : Reply("0000", "退款成功", new JObject { { "channelOrderNum", refund.No } });
                default:
                    return Reply("0404", "未知交易", null);
            }
        }

        private static string Reply(string code, string msg, JObject more)
        {
            JObject reply = new JObject { { "returnCode", code }, { "returnMsg", msg } };
            if (more != null) reply.Merge(more);
            return reply.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
