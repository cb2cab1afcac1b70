// Stand-in for the zfts payment platform (url = gateway/zfts): /trade/D0103 sale, /trade/B0101 query (orderType 01 sale,
// 02 refund), /trade/D0102 refund; plain JSON, no signing; the answer's "data" is a JSON string. Sale orderStat 02 paid,
// 04 paying; query txnStat 02 done, 01 pending, 04 unknown order. A refusal leaves no refund: its query answers 04.
using Newtonsoft.Json.Linq;

namespace PayGateway.Providers
{
    public class Zfts : IGatewayProvider
    {
        private readonly Md5Book Book = new Md5Book();

        public string Prefix => "/zfts/";

        public string Handle(string path, string body)
        {
            JObject data = (JObject)Md5Sign.Parse(body)["data"] ?? new JObject();
            if (string.IsNullOrEmpty((string)data["merchId"])) return Reply(new JObject { { "retCode", "100001" }, { "retMsg", "缺少参数merchId" }, { "orderStat", "03" }, { "orderId", "" }, { "txnStat", "03" } });
            switch (path.Substring(Prefix.Length))
            {
                case "trade/D0103":
                    Md5Order sale = Book.Pay(Md5Sign.Yuan((string)data["orderAmt"], false), (string)data["authCode"], (string)data["merchOrderId"]);
                    return Reply(new JObject { { "retCode", "000000" }, { "retMsg", "成功" }, { "orderStat", Md5Book.Done(sale) ? "02" : "04" }, { "orderId", sale.No } });
                case "trade/B0101":
                    Md5Order order = Book.Find((string)data["merchOrderId"], (string)data["orderType"] == "02");
                    if (order == null) return Reply(new JObject { { "retCode", "000000" }, { "retMsg", "订单不存在" }, { "txnStat", "04" } });
                    return Reply(new JObject { { "retCode", "000000" }, { "retMsg", "成功" }, { "txnStat", Md5Book.Done(order) ? "02" : "01" }, { "txnSeq", order.No } });
                case "trade/D0102":
                    Md5Order refund = Book.Refund((string)data["primOrderId"], Md5Sign.Yuan((string)data["refundAmt"], false), out string error, (string)data["refundMerchOrderId"]);
                    return Reply(new JObject { { "retCode", refund == null ? "100002" : "000000" }, { "retMsg", error ?? "受理成功" } });
                default:
                    return Reply(new JObject { { "retCode", "404404" }, { "retMsg", "未知交易" } });
            }
        }

        private static string Reply(JObject data)
        {
            return new JObject { { "data", data.ToString(Newtonsoft.Json.Formatting.None) } }.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
