/*
 * Runs sale, refund, pending-sale search and unknown-order refund checks against providers with
 * encrypted messages, each configured from settings the gateway hands out. Open posts a
 * per-provider folder path to the gateway and turns the name=value lines of the answer into
 * alternating pairs for Start. SaleAndRefund reuses the sale's CardNo as the refund's auth code.
 * The refund, though, is started with only the type, amount and that number, with no settings
 * pairs. The pending-search tests call Pay_Detail and Pay_Search on the provider object directly,
 * and one of them stops the gateway between the two calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using talmenex;
using Vallanor.Common;
using Xunit;

namespace Pay.Tests
{
    /// <summary>
    /// Providers whose requests or replies are encrypted, against the gateway stand-in with its own keys (the gateway's
    /// settings answer goes into kmjxc.ini, its key files into a temp folder). Reply families: RSA-sealed data (bjzf,
    /// yft, yd5, zhyh, Lyb), AES body with an RSA-wrapped key (wp, wfyh), shared secret (nsh5 AES, cslg 3DES), cs7 XML.
    /// </summary>
    public class SealedProviderTests : GatewayTestBase
    {
        private const string Bjzf = "BJZF:笔尖支付接口5*Km_UnionPaybjzf", Yft = "YFT:银付通支付接口5*Km_UnionPayyft", Yd5 = "Km_UnionPayyd5";
        private const string Zhyh = "ZHYH:郑州银行API接口5*Km_UnionPayzhyh", Wp = "WP:旺铺开放平台接口5*Km_UnionPaywp", Wfyh = "Km_UnionPaywfyh";
        private const string Lyb = "LYB:乐易呗*Km_UnionPayLyb", Cs7 = "CS7:农行创识API接口*Km_UnionPaycs7", Cslg = "Km_UnionPaycslg", Nsh5 = "NSH5:常熟农商行收单接口5*Km_UnionPaynsh5";

        /// <summary>
        /// 网关为该接口给出的设置写入 kmjxc.ini（zhyh 读当前目录下的 kmjxc.ini），再启动接口
        /// </summary>
        private Km_PayFun Open(string provider, string unionType, double money, string authCode)
        {
            // Each provider gets its own folder under the temp path, created if it is missing. The
            // folder's path is the body of the settings request.
            string dir = Path.Combine(Path.GetTempPath(), "paytests-" + provider);
            Directory.CreateDirectory(dir);
            // The reply is split on CRLF, empty entries are dropped and the first line is skipped.
            // For example, "[h]\r\nkey=v=1\r\n" leaves the single line "key=v=1".
            string[] lines = new WebClient().UploadString(Url + "/" + provider + "/settings", dir).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
            // Each line splits at its first '=', so a value may itself contain '='. For example,
            // "key=v=1" gives "key" and "v=1". A line with no '=' makes IndexOf return -1, and
            // Substring then throws.
            string[] pairs = lines.SelectMany(l => new[] { l.Substring(0, l.IndexOf('=')), l.Substring(l.IndexOf('=') + 1) }).ToArray();
            if (provider == "zhyh")
                for (int i = 0; i < pairs.Length; i += 2) new Km_IniFile(Environment.CurrentDirectory + "\\kmjxc.ini").WriteString("UNIONPAY", pairs[i], pairs[i + 1]);
            return Start(unionType, money, authCode, pairs);
        }

        /// <summary>
        /// 消费后按返回的单号退款，返回退款后的接口
        /// </summary>
        private Km_PayFun SaleAndRefund(string provider, string unionType, string saleMsg, string saleCardNo)
        {
            // The auth code ends in 0, unlike the pending tests below, which use codes ending in
            // 1.
            Km_PayFun fun = Open(provider, unionType, 12.5, "134567890123456780");
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal(saleMsg, fun.UnionParm.msg);
            Assert.Matches(saleCardNo, fun.UnionParm.CardNo);
            // The refund restarts the provider through the base Start, passing only the type, the
            // amount and the sale's CardNo.
            fun = Start(unionType, 12.5, fun.UnionParm.CardNo);
            Assert.Equal(1, fun.UnionPay_Return());
            // The refunded Km_PayFun is returned so each caller can check the provider-specific
            // refund message and CardNo.
            return fun;
        }

        [Theory]
        [InlineData("bjzf", Bjzf, "支付成功", @"^\d{28}$", "退款成功", "^BJR")]
        [InlineData("yft", Yft, "支付成功", "^YFP", "退款成功", "^YFR")]
        [InlineData("yd5", Yd5, "支付成功", @"^\d{28}$", "退款成功", @"^\d{28}$")]
        [InlineData("wp", Wp, "交易成功", "^WPP", "退款成功", "^WPR")]
        [InlineData("wfyh", Wfyh, "消费成功", @"^\d{28}$", "退款成功", @"^\d{28}$")]
        [InlineData("lyb", Lyb, "消费成功", @"^\d{30}$", "退款成功", "^$")]
        [InlineData("cs7", Cs7, "消费成功", "^CSP", "退货成功", "^$")]
        [InlineData("cslg", Cslg, "消费成功！", "^CLP", "退款成功！", "^CLR")]
        [InlineData("nsh5", Nsh5, "交易成功", "^NSP", "退款成功", "^NSR")]
        public void SaleAndItsRefund(string provider, string unionType, string saleMsg, string saleCardNo, string refundMsg, string refundCardNo)
        {
            Km_PayFun fun = SaleAndRefund(provider, unionType, saleMsg, saleCardNo);
            Assert.Equal(refundMsg, fun.UnionParm.msg);
            Assert.Matches(refundCardNo, fun.UnionParm.CardNo);
        }

        [Fact]
        public void ZhyhSaleAndRefundWritePrintFile()
        {
            Km_PayFun fun = SaleAndRefund("zhyh", Zhyh, "消费成功", "^ZZP");
            Assert.Equal("退货成功", fun.UnionParm.msg);
            Assert.StartsWith("ZZR", fun.UnionParm.CardNo);
            Assert.Equal(Km_UnionPayClass.PosFilePath, fun.UnionParm.PrintFile);
            Assert.Contains("退货/RETURN", File.ReadAllText(fun.UnionParm.PrintFile, System.Text.Encoding.Default));
        }

        /// <summary>
        /// 付款码末位 1：消费应答处理中，查询时已支付
        /// </summary>
        [Theory]
        [InlineData("yd5", Yd5, "支付成功")]
        [InlineData("wp", Wp, "交易成功")]
        [InlineData("cslg", Cslg, "消费成功！")]
        [InlineData("cs7", Cs7, "消费成功")]
        public void PendingSalePaidOnSearch(string provider, string unionType, string msg)
        {
            Km_PayFun fun = Open(provider, unionType, 8, "284567890123456781");
            // The same PayParameter goes to both calls, so whatever Pay_Detail stores in it is
            // what Pay_Search works from. Pay_Detail is expected to return 0, meaning still
            // pending.
            PayParameter payparm = new PayParameter();
            Assert.Equal(0, fun.UnionPay.Pay_Detail(payparm));
            Assert.Equal(1, fun.UnionPay.Pay_Search(payparm));
            // The result of the search is read from fun.UnionParm, not from payparm.
            Assert.Equal(msg, fun.UnionParm.msg);
            Assert.NotEqual("", fun.UnionParm.CardNo);
        }

        /// <summary>
        /// The sale is pending and the gateway is down when it is searched: the outcome is unknown, so it stays pending.
        /// </summary>
        [Fact]
        public void PendingSaleSearchWithGatewayDownStaysPending()
        {
            Km_PayFun fun = Open("bjzf", Bjzf, 8, "284567890123456781");
            PayParameter payparm = new PayParameter();
            Assert.Equal(0, fun.UnionPay.Pay_Detail(payparm));
            // With the gateway stopped between the two calls, the search cannot reach it. 0 here
            // means still pending, as opposed to -1 (failed) or 1 (paid).
            Gateway.Stop();
            Assert.Equal(0, fun.UnionPay.Pay_Search(payparm));
        }

        [Theory]
        [InlineData("zhyh", Zhyh, "退货失败！0006错误描述：原交易不存在")]
        [InlineData("wfyh", Wfyh, "退款失败：UC100404;错误描述：原交易不存在")]
        [InlineData("nsh5", Nsh5, "退款失败原交易不存在")]
        [InlineData("cs7", Cs7, "退货失败! 返回信息：[25]原交易不存在")]
        public void RefundOfUnknownOrderFails(string provider, string unionType, string msg)
        {
            // The number has the ZZP prefix of zhyh's sale numbers, but no sale produced it. All
            // four providers get the same number.
            Km_PayFun fun = Open(provider, unionType, 5, "ZZP2026000000");
            Assert.Equal(-1, fun.UnionPay_Return());
            Assert.Equal(msg, fun.UnionParm.msg);
        }
    }
}
