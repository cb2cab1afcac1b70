// Stand-in helper for the gateways of lcsw, szsy, gj, ls, hl1, fzys, nxh, st1, yd4, gs4: their order book
// (pay for the amount, pending first when the auth code ends in 1-5 — a refund of such a sale too where the gateway
// has a refund query —, refunds only of a paid order and not above what is left of its amount), form/XML reading and writing, and the gateway's own symmetric keys.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace PayGateway.Providers
{
    public class FormXmlBook
    {
        public class Order
        {
            public string Id;
            public string MchNo;
            public string AuthCode;
            public decimal Amount;
            public decimal Refunded;
            public int Delay;
            public int PendingLeft;
            public Order Orig;
        }

        private readonly Dictionary<string, Order> Keys = new Dictionary<string, Order>();
        private readonly string Tag;
        private int Seq;

        public FormXmlBook(string tag)
        {
            Tag = tag;
        }

        /// <summary>
        /// 新消费单：付款码末位 d 为 1–5 时前 d 次应答为交易中（本次应答算一次）
        /// </summary>
        public Order Pay(string mchNo, decimal amount, string authCode)
        {
            char last = string.IsNullOrEmpty(authCode) ? '0' : authCode[authCode.Length - 1];
            int delay = last >= '1' && last <= '5' ? last - '0' : 0;
            return Add(new Order { MchNo = mchNo, AuthCode = authCode, Amount = amount, Delay = delay, PendingLeft = delay }, "P");
        }

        /// <summary>
        /// 按平台单号或商户单号找单，没有时为 null
        /// </summary>
        public Order Find(string key)
        {
            return key != null && Keys.TryGetValue(key, out Order order) ? order : null;
        }

        /// <summary>
        /// 退款：原单须为已支付的消费单，累计不超过原金额；失败时返回原因，refund 为 null。
        /// 有退款查询的接口（mayPend）退款也先答处理中，次数同原消费
        /// </summary>
        public string Refund(Order orig, string mchNo, decimal amount, out Order refund, bool mayPend = false)
        {
            refund = null;
            if (orig.Orig != null) return "原交易不是消费";
            if (orig.PendingLeft > 0) return "原交易未支付";
            if (amount <= 0 || orig.Refunded + amount > orig.Amount) return "退款金额超过原交易可退金额";
            orig.Refunded += amount;
            refund = Add(new Order { MchNo = mchNo, Amount = amount, Orig = orig, PendingLeft = mayPend ? orig.Delay : 0 }, "R");
            return null;
        }

        /// <summary>
        /// 本次应答是否仍为交易中（用掉一次）
        /// </summary>
        public bool Pending(Order order)
        {
            if (order.PendingLeft <= 0) return false;
            order.PendingLeft--;
            return true;
        }

        private Order Add(Order order, string kind)
        {
            Seq++;
            order.Id = Tag + kind + DateTime.Now.ToString("yyyyMMdd") + Seq.ToString("000000");
            Keys[order.Id] = order;
            if (!string.IsNullOrEmpty(order.MchNo)) Keys[order.MchNo] = order;
            return order;
        }

        /// <summary>
        /// 付款码前两位对应的钱包：0 微信，1 支付宝，2 其他（银联）
        /// </summary>
        public static int Wallet(string authCode)
        {
            int head = authCode != null && authCode.Length >= 2 && int.TryParse(authCode.Substring(0, 2), out int h) ? h : 0;
            return head >= 10 && head <= 15 ? 0 : head >= 25 && head <= 30 ? 1 : 2;
        }

        /// <summary>
        /// a=1&amp;b=2 形式的请求体（值不解码；含 &amp; 的末项由调用方自取）
        /// </summary>
        public static Dictionary<string, string> Form(string body)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) form[pair.Substring(0, eq)] = pair.Substring(eq + 1);
            }
            return form;
        }

        /// <summary>
        /// 根节点下各子节点的文本
        /// </summary>
        public static Dictionary<string, string> ReadXml(string xml)
        {
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes) fields[node.Name] = node.InnerText;
            return fields;
        }

        public static string WriteXml(string root, params string[] keyValues)
        {
            StringBuilder sb = new StringBuilder("<" + root + ">");
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
                sb.Append("<" + keyValues[i] + ">" + System.Security.SecurityElement.Escape(keyValues[i + 1]) + "</" + keyValues[i] + ">");
            return sb.Append("</" + root + ">").ToString();
        }

        public static string Get(Dictionary<string, string> fields, string key)
        {
            return fields.TryGetValue(key, out string value) ? value : "";
        }

        /// <summary>
        /// 网关自己的对称密钥（每次启动新生成，启动时打印成 ini 行，由运行方写入 kmjxc.ini）
        /// </summary>
        public static string NewKey(string iniKey)
        {
            byte[] bytes = new byte[8];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            string key = BitConverter.ToString(bytes).Replace("-", "");
            Console.WriteLine(iniKey + "=" + key);
            return key;
        }

        /// <summary>
        /// AES/ECB/PKCS7
        /// </summary>
        public static byte[] Aes(bool encrypt, byte[] key, byte[] data)
        {
            using (Aes aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor()) return t.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
