// Stand-in for the yd4 gateway (one address; the body is Base64 of the hex AES-ECB of a <root> XML with TranType 00
// pay, 08 query, 05 refund, 10 refund query). The key is the gateway's own (yd4_key, printed at start); answers are
// <root> XML in GBK, AES-ECB encrypted and Base64 encoded. RespCode 000000 done, 888888 waiting. An auth code
// ending in 1-5 stays waiting (and so does its refund) for that many answers; unknown orders get RespCode 000025.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PayGateway.Providers
{
    public class Yd4 : IGatewayProvider
    {
        public static readonly string Key = FormXmlBook.NewKey("yd4_key");
        private readonly FormXmlBook Orders = new FormXmlBook("YD");

        public string Prefix => "/yd4";

        public string Handle(string path, string body)
        {
            Dictionary<string, string> req;
            try
            {
                string hex = Encoding.UTF8.GetString(Convert.FromBase64String(body));
                byte[] cipher = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                req = FormXmlBook.ReadXml(Encoding.UTF8.GetString(FormXmlBook.Aes(false, Encoding.UTF8.GetBytes(Key), cipher)));
            }
            catch (Exception)
            {
                return FormXmlBook.WriteXml("root", "RespCode", "000096", "RespMsg", "报文解密失败");
            }
            if (FormXmlBook.Get(req, "MerId") == "" || FormXmlBook.Get(req, "TermId") == "") return Answer("000030", "缺少商户号或终端号");
            switch (FormXmlBook.Get(req, "TranType"))
            {
                case "00": return Pay(req);
                case "08": return Query(Orders.Find(FormXmlBook.Get(req, "OldMerOrderNo")), false);
                case "05": return Refund(req);
                case "10": return Query(Orders.Find(FormXmlBook.Get(req, "OldMerOrderNo")), true);
                default: return Answer("000012", "无效交易");
            }
        }

        private string Pay(Dictionary<string, string> req)
        {
            string authCode = FormXmlBook.Get(req, "AuthCode");
            if (!decimal.TryParse(FormXmlBook.Get(req, "TranAmt"), out decimal fen) || fen <= 0 || authCode == "") return Answer("000030", "报文格式错误");
            FormXmlBook.Order order = Orders.Pay(FormXmlBook.Get(req, "MerOrderNo"), fen, authCode);
            return Orders.Pending(order) ? Answer("888888", "交易处理中", "MerOrderNo", order.MchNo) : Answer("000000", "交易成功", "MerOrderNo", order.MchNo, "OrderNo", order.Id);
        }

        private string Query(FormXmlBook.Order order, bool isRefund)
        {
            if (order == null || (order.Orig != null) != isRefund) return Answer("000025", "原交易不存在");
            return Orders.Pending(order) ? Answer("888888", "交易处理中", "OldMerOrderNo", order.MchNo) : Answer("000000", "交易成功", "OldMerOrderNo", order.MchNo, "OrderNo", order.Id);
        }

        private string Refund(Dictionary<string, string> req)
        {
            FormXmlBook.Order orig = Orders.Find(FormXmlBook.Get(req, "OldMerOrderNo"));
            if (orig == null) return Answer("000025", "原交易不存在");
            decimal.TryParse(FormXmlBook.Get(req, "TranAmt"), out decimal fen);
            string why = Orders.Refund(orig, FormXmlBook.Get(req, "MerOrderNo"), fen, out FormXmlBook.Order refund, true);
            if (why != null) return Answer("000064", why);
            return Orders.Pending(refund) ? Answer("888888", "退款处理中", "MerOrderNo", refund.MchNo) : Answer("000000", "退款成功", "MerOrderNo", refund.MchNo, "OldMerOrderNo", orig.MchNo, "OrderNo", refund.Id);
        }

        private static string Answer(string code, string msg, params string[] fields)
        {
            string xml = "<?xml version='1.0' encoding='GBK'?>" + FormXmlBook.WriteXml("root", new[] { "RespCode", code, "RespMsg", msg }.Concat(fields).ToArray());
            return Convert.ToBase64String(FormXmlBook.Aes(true, Encoding.UTF8.GetBytes(Key), Encoding.GetEncoding("GBK").GetBytes(xml)));
        }
    }
}
