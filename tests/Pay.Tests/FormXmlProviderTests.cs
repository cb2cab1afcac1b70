/*
 * Runs ten scan-to-pay providers, each chosen by a short code, through a sale and its refund, a
 * pending sale and refund finished by query, and a refund of an unknown order against the local
 * gateway. Settings holds each provider's [UNIONPAY] key/value pairs, with {url} replaced by the
 * gateway address when written. Open writes them, copies them into a second kmjxc.ini for GJ and
 * FZYS, picks the union type whose name starts with the code and a colon, and sets mobile pay mode
 * 5. The last digit of the payment code selects the gateway's pending behaviour, and NXH and GS4
 * sign with an RSA key generated once per run.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using talmenex;
using Vallanor.Common;
using Xunit;

namespace Pay.Tests
{
    /// <summary>
    /// Form, XML, fixed-host and symmetric-key providers against the gateway stand-in. Each has its own reply shape
    /// (lcsw and szsy share one); st1 and yd4 use the gateway's own key, nxh and gs4 sign with a key made here.
    /// </summary>
    public class FormXmlProviderTests : GatewayTestBase
    {
        /// <summary>
        /// PKCS#8 private key info, DER-encoded then base64, created once when the class loads and
        /// shared by NXH and GS4.
        /// </summary>
        private static readonly string RsaKey = Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(NewRsaKey()).GetDerEncoded());

        private static readonly Dictionary<string, string[]> Settings = new Dictionary<string, string[]>
        {
            { "LCSW", new[] { "LCSW_url", "{url}/lcsw", "LCSW_merchantno", "852100210000005", "LCSW_terminalid", "30051632", "LCSW_terminalip", "127.0.0.1", "LCSW_Key", "k" } },
            { "SZSY", new[] { "szsy_url", "{url}/szsy", "szsy_merchantno", "m1", "szsy_terminalid", "t1", "szsy_key", "k" } },
            { "GJ", new[] { "gj_url", "{url}/gj", "gj_apikey", "ak", "gj_signkey", "sk" } },
            { "LS", new[] { "ls_url", "{url}/ls/cgi-bin/lepos_pay_gateway.cgi", "ls_merchantid", "7788", "ls_key", "k" } },
            { "HL1", new[] { "hl1_url", "{url}/hl1", "hl1_appId", "app1", "hl1_merchantCode", "m1", "hl1_key", "k", "hl1_debug", "0" } },
            { "FZYS", new[] { "url", "{url}/fzys/pay/gateway", "mch_id", "101520000465", "PRIVATE_KEY", "k" } },
            { "NXH", new[] { "url", "{url}/nxh", "bank_code", "900001", "isv_no", "9000255", "bank_mer_no", "20000080", "bank_shop_no", "S01", "terminal_id", "20405614",
                "address", "GX-NN", "device_no", "2222311", "bank_org_no", "1", "key", "k", "RSAkey", RsaKey, "sendterm", "0" } },
            { "ST1", new[] { "st1_url", "{url}/st1", "st1_MchId", "M001", "st1_StoreId", "1", "st1_PosId", "2", "st1_Key", PayGateway.Providers.St1.Key } },
            { "YD4", new[] { "yd4_Url", "{url}/yd4", "yd4_MerId", "898000000000001", "yd4_TermId", "T0000001", "yd4_Position", "108.3,22.8", "yd4_key", PayGateway.Providers.Yd4.Key } },
            { "GS4", new[] { "gs4_url", "{url}/gs4", "gs4_appId", "10001", "gs4_outVendorId", "V001", "gs4_outUserId", "A001", "gs4_key", RsaKey, "gs4_urlprofit", "{url}/gs4/icbc/getProfitInfo",
                "gs4_urlnotify", "{url}/gs4/icbc/payResultNotify", "gs4_fixStrF", "fx", "gs4_appIdF", "af", "gs4_appKeyF", "kf", "gs4_branchId", "B01" } },
        };

        private static AsymmetricKeyParameter NewRsaKey()
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            // 1024-bit key from a fresh SecureRandom, so every run uses a different key.
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return generator.GenerateKeyPair().Private;
        }

        /// <summary>
        /// 写入该接口的设置（gj 读程序目录、fzys 读当前目录下的 kmjxc.ini）并启动接口；fzys 需授权站点 5
        /// </summary>
        private Km_PayFun Open(string code, double money, string authCode)
        {
            string[] pairs = Settings[code];
            // GJ reads the program folder and FZYS the current folder, so for them the pairs are
            // also written there; other codes get null and skip the loop.
            string dir = code == "GJ" ? Vallanor.Common.Km_Log.AppDir : code == "FZYS" ? Environment.CurrentDirectory : null;
            for (int i = 0; dir != null && i < pairs.Length; i += 2) new Km_IniFile(dir + "\\kmjxc.ini").WriteString("UNIONPAY", pairs[i], pairs[i + 1].Replace("{url}", Url));
            // The pairs also go to the startup-folder kmjxc.ini through Start; the type is the
            // first entry beginning with, for example, "LCSW:".
            Km_PayFun fun = Start(Km_PayFun.UnionTypes().Find(u => u.StartsWith(code + ":")), money, authCode, pairs);
            // Mode 5 is set after construction, on the parameter object only.
            fun.UnionParm.MobilePay = "5";
            return fun;
        }

        [Theory]
        [InlineData("LCSW", "交易成功", "^LCSWP", "退款成功", "^LCSWR")]
        [InlineData("SZSY", "支付成功", "^SZSYP", "退款成功", "^SZSYP")]
        [InlineData("GJ", "支付成功", "^GJP", "退货成功", "^GJR")]
        [InlineData("LS", "交易成功", "^LSP", "退款成功", "^LSR")]
        [InlineData("HL1", "交易成功", "^HLP", "退款成功", "^HLR")]
        [InlineData("FZYS", "消费成功！", "^FZP", "退款成功！", "^$")]
        [InlineData("NXH", "消费成功", "^NXP", "退款成功", "^$")]
        [InlineData("ST1", "支付成功", "^STP", "退款成功", "^STR")]
        [InlineData("YD4", "支付成功", @"^\d{28}$", "退款成功", @"^\d{28}$")]
        [InlineData("GS4", "交易成功", "^GSP", "退款成功", "^GSR")]
        public void SaleAndItsRefund(string code, string saleMsg, string saleCardNo, string refundMsg, string refundCardNo)
        {
            Km_PayFun fun = Open(code, 12.5, "134567890123456780");
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal(saleMsg, fun.UnionParm.msg);
            Assert.Matches(saleCardNo, fun.UnionParm.CardNo);
            // The refund's code is the sale's CardNo; a refund pattern of ^$ means the provider
            // leaves CardNo empty after refunding.
            fun = Open(code, 12.5, fun.UnionParm.CardNo);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.Equal(refundMsg, fun.UnionParm.msg);
            Assert.Matches(refundCardNo, fun.UnionParm.CardNo);
        }

        /// <summary>
        /// 付款码末位 1：消费应答交易中，查询时已支付；有退款查询的接口，其退款同样先处理中，查询时退款成功
        /// </summary>
        [Theory]
        [InlineData("LCSW", "交易成功", null)]
        [InlineData("GJ", "支付成功", "^GJR")]
        [InlineData("LS", "交易成功", "^LSR")]
        [InlineData("HL1", "交易成功", "^HLR")]
        [InlineData("NXH", "消费成功", "^NXR")]
        [InlineData("ST1", "支付成功", "^STR")]
        [InlineData("YD4", "支付成功", @"^\d{28}$")]
        [InlineData("GS4", "交易成功", @"^\d{28}$")]
        public void PendingSaleAndRefundDoneOnSearch(string code, string msg, string refundCardNo)
        {
            Km_PayFun fun = Open(code, 8, "284567890123456781");
            PayParameter payparm = new PayParameter();
            // Pay_Detail returns 0 and leaves CardNo empty while the sale is in progress;
            // Pay_Search on the same PayParameter then completes it.
            Assert.Equal(0, fun.UnionPay.Pay_Detail(payparm));
            Assert.Equal("", fun.UnionParm.CardNo);
            Assert.Equal(1, fun.UnionPay.Pay_Search(payparm));
            Assert.Equal(msg, fun.UnionParm.msg);
            // A null refund pattern ends the case after the sale; only LCSW uses it.
            if (refundCardNo == null) return;
            fun = Open(code, 8, fun.UnionParm.CardNo);
            // A separate PayParameter carries the refund's detail and search pair.
            payparm = new PayParameter();
            Assert.Equal(0, fun.UnionPay.Return_Detail(payparm));
            Assert.Equal(1, fun.UnionPay.Return_Search(payparm));
            Assert.Equal("退款成功", fun.UnionParm.msg);
            Assert.Matches(refundCardNo, fun.UnionParm.CardNo);
        }

        /// <summary>
        /// fzys 在消费里自己查询：付款码末位 2 时两次应答待查询，第二次查询已支付
        /// </summary>
        [Fact]
        public void FzysQueriesPendingSaleUntilPaid()
        {
            Km_PayFun fun = Open("FZYS", 8, "284567890123456782");
            // No search call is made here; UnionPay_Sale by itself must end in success.
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal("消费成功！", fun.UnionParm.msg);
            Assert.StartsWith("FZP", fun.UnionParm.CardNo);
        }

        [Theory]
        [InlineData("LCSW", "退款失败 返回值:02 原订单不存在")]
        [InlineData("GJ", "退货失败:原订单不存在")]
        [InlineData("LS", "交易失败:原订单不存在")]
        [InlineData("HL1", "退款失败原交易不存在")]
        [InlineData("FZYS", "交易失败:人工确认交易结果失败！")]
        [InlineData("NXH", "退款失败：40004;错误描述：原交易不存在")]
        [InlineData("ST1", "支付失败原交易不存在")]
        [InlineData("YD4", "退款失败原交易不存在")]
        [InlineData("GS4", "退款失败原订单不存在")]
        public void RefundOfUnknownOrderFails(string code, string msg)
        {
            // This code is an order number the gateway never issued; each provider must return -1
            // with its own failure text.
            Km_PayFun fun = Open(code, 5, "P2026000000");
            Assert.Equal(-1, fun.UnionPay_Return());
            Assert.Equal(msg, fun.UnionParm.msg);
        }
    }
}
