// Order book shared by the stand-ins for the RSA-signed scan-code gateways (tjzf, zczf, yszf, gzyh, rc, fd1, hlm,
// yzf2, jllz, bz, hyzf, BOC, cls). The providers sign their requests with the merchant's private key, which the gateway
// cannot check, and verify nothing in the replies, so the stand-ins keep orders and sign nothing.
// An order is found by the merchant's number or by the number the gateway gave it. A sale whose auth code ends in
// 1-5 stays pending for that many answers (the sale's own included), then is paid; other digits pay at once.
// A refund needs a paid order and an amount not above what is left; the refund of an order that was pending is
// itself pending for its first answer where the provider can query a refund.
using System.Collections.Generic;
using System.Globalization;

namespace PayGateway.Providers
{
    public class RsaFamilyBook
    {
        public class Order
        {
            public string No;
            public string PlatformNo;
            public string Date;
            public string AuthCode;
            public decimal Amount;
            public decimal Refunded;
            public int PendingLeft;
            public bool Pended;
            public bool IsRefund;
        }

        private readonly Dictionary<string, Order> Orders = new Dictionary<string, Order>();
        private readonly string Tag;
        private int Seq = 0;

        public RsaFamilyBook(string tag)
        {
            Tag = tag;
        }

        /// <summary>
        /// 新的消费订单（付款码末位 1-5 时先处理中）
        /// </summary>
        public Order Sale(string no, decimal amount, string authCode)
        {
            char last = string.IsNullOrEmpty(authCode) ? '0' : authCode[authCode.Length - 1];
            Order order = Add(no, amount, false);
            order.AuthCode = authCode;
            order.PendingLeft = last >= '1' && last <= '5' ? last - '0' : 0;
            order.Pended = order.PendingLeft > 0;
            return order;
        }

        /// <summary>
        /// 退款：原单不存在、未支付或超额时返回 null 并给出原因
        /// </summary>
        public Order Refund(string origNo, string no, decimal amount, bool mayPend, out string why)
        {
            Order orig = Find(origNo);
            why = orig == null || orig.IsRefund ? "原交易不存在" : orig.PendingLeft > 0 ? "原交易未支付"
                : amount <= 0 || orig.Refunded + amount > orig.Amount ? "退款金额超过原交易可退金额" : null;
            if (why != null) return null;
            orig.Refunded += amount;
            Order refund = Add(no, amount, true);
            refund.PendingLeft = mayPend && orig.Pended ? 1 : 0;
            return refund;
        }

        /// <summary>
        /// 商户单号或平台单号对应的订单，没有时为 null
        /// </summary>
        public Order Find(string no)
        {
            return no != null && Orders.TryGetValue(no, out Order order) ? order : null;
        }

        /// <summary>
        /// 本次应答时是否已完成（处理中的订单每次应答减少一次）
        /// </summary>
        public bool Done(Order order)
        {
            if (order.PendingLeft <= 0) return true;
            order.PendingLeft--;
            return false;
        }

        private Order Add(string no, decimal amount, bool isRefund)
        {
            Seq++;
            Order order = new Order { No = no ?? "", Amount = amount, IsRefund = isRefund, Date = System.DateTime.Now.ToString("yyyyMMdd") };
            order.PlatformNo = Tag + (isRefund ? "R" : "P") + order.Date + Seq.ToString("000000");
            if (order.No != "") Orders[order.No] = order;
            Orders[order.PlatformNo] = order;
            return order;
        }

        /// <summary>
        /// 金额文本（元或分）转为元
        /// </summary>
        public static decimal Yuan(string text, bool fen)
        {
            decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value);
            return fen ? value / 100 : value;
        }

        /// <summary>
        /// 表单 k=v&amp;k=v 的值
        /// </summary>
        public static Dictionary<string, string> Form(string body)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in (body ?? "").Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) form[pair.Substring(0, eq)] = System.Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return form;
        }
    }
}
