/*
 * Runs the SM-algorithm providers through sale, refund, a pending sale settled by query, and a
 * failed refund, against the gateway at Url. Open takes each provider's settings from the gateway,
 * except ccts, which uses a fixed list. It passes them to Start, then sets MobilePay and RetType
 * on every provider. Sale and refund use separate Km_PayFun objects, and the refund takes the
 * sale's CardNo as its auth code.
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
    /// Providers with SM2/SM3/SM4 (czyh, gf1, glyh2's scan code, ccts), against the gateway stand-in with its own SM2
    /// keys (czyh, gf1, glyh2: the gateway's settings answer goes into kmjxc.ini; ccts gets the key at its daily sign-in).
    /// Each has its own reply shape.
    /// </summary>
    public class SmProviderTests : GatewayTestBase
    {
        /// <summary>
        /// Each constant is passed to Start as unionType, and the text after * names the provider
        /// class.
        /// </summary>
        private const string Czyh = "CZYH:沧州银行聚合支付5*Km_UnionPayczyh", Gf1 = "GF1:广发银行收单接口5*Km_UnionPaygf1";
        private const string Glyh2 = "GLYH2:桂林银行支付接口2*Km_UnionPayglyh2", Ccts = "CCTS:河北农信村村通收单5*Km_UnionPayccts";

        /// <summary>
        /// 写入接口设置（ccts 清除当天签到，重新向本网关签到），glyh2 走扫码消费/扫码退货
        /// </summary>
        private Km_PayFun Open(string provider, string unionType, double money, string authCode)
        {
            // Fixed settings, used only for ccts. traceNo starts empty.
            string[] pairs = { "url", "{url}/ccts", "mchnt_cd", "941130659998956", "device_info", "25800042", "terminalSn", "00002104843220300031", "traceNo", "" };
            if (provider != "ccts")
            {
                // POSTs the temp folder path to Url/provider/settings. The reply is CRLF-separated
                // lines, and the first line is dropped.
                string[] lines = new WebClient().UploadString(Url + "/" + provider + "/settings", Path.GetTempPath()).Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
                // Each line splits at its first '=', so a value may itself contain '=': a=b=c
                // gives key a and value b=c. A line without '=' makes Substring throw.
                pairs = lines.SelectMany(l => new[] { l.Substring(0, l.IndexOf('=')), l.Substring(l.IndexOf('=') + 1) }).ToArray();
            }
            Km_PayFun fun = Start(unionType, money, authCode, pairs);
            fun.UnionParm.MobilePay = "2";
            fun.UnionParm.RetType = "扫码退货";
            return fun;
        }

        /// <summary>
        /// 消费后按返回的单号退款，返回退款后的接口
        /// </summary>
        private Km_PayFun SaleAndRefund(string provider, string unionType, string authCode, string saleMsg, string saleCardNo)
        {
            Km_PayFun fun = Open(provider, unionType, 12.5, authCode);
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal(saleMsg, fun.UnionParm.msg);
            Assert.Matches(saleCardNo, fun.UnionParm.CardNo);
            // The refund goes through a fresh Open with the same settings and amount, using the
            // sale's CardNo as the code.
            fun = Open(provider, unionType, 12.5, fun.UnionParm.CardNo);
            Assert.Equal(1, fun.UnionPay_Return());
            return fun;
        }

        [Theory]
        [InlineData("czyh", Czyh, "消费成功", "^CZP", "退款成功", "^CZR")]
        [InlineData("gf1", Gf1, "交易成功", "^GFP", "退款成功", @"^\d{28}$")]
        [InlineData("glyh2", Glyh2, " 消费成功！", "^GLP", " 退款成功！", "^GLR")]
        [InlineData("ccts", Ccts, "消费成功", "^CCP", "退款成功", @"^\d{28}$")]
        public void SaleAndItsRefund(string provider, string unionType, string saleMsg, string saleCardNo, string refundMsg, string refundCardNo)
        {
            Km_PayFun fun = SaleAndRefund(provider, unionType, "134567890123456780", saleMsg, saleCardNo);
            Assert.Equal(refundMsg, fun.UnionParm.msg);
            Assert.Matches(refundCardNo, fun.UnionParm.CardNo);
        }

        /// <summary>
        /// ccts 的 postflag=1（读当前目录的 kmjxc.ini）：签到、消费、退款经公共 HTTP 方法发送
        /// </summary>
        [Fact]
        public void CctsSaleAndRefundThroughTheCommonHttpHelper()
        {
            // Written to the kmjxc.ini in the current directory, where ccts reads postflag. The
            // finally block puts 0 back so later tests do not inherit 1.
            Km_IniFile postIni = new Km_IniFile(Environment.CurrentDirectory + "\\kmjxc.ini");
            postIni.WriteString("UNIONPAY", "postflag", "1");
            try
            {
                Km_PayFun fun = SaleAndRefund("ccts", Ccts, "134567890123456780", "消费成功", "^CCP");
                Assert.Equal("退款成功", fun.UnionParm.msg);
            }
            finally
            {
                postIni.WriteString("UNIONPAY", "postflag", "0");
            }
        }

        /// <summary>
        /// 付款码末位 1：消费应答处理中，查询时已支付（glyh2 的扫码消费从 ext1 取付款码）
        /// </summary>
        [Theory]
        [InlineData("czyh", Czyh, "消费成功")]
        [InlineData("gf1", Gf1, "交易成功")]
        [InlineData("glyh2", Glyh2, " 消费成功！")]
        [InlineData("ccts", Ccts, "消费成功")]
        public void PendingSalePaidOnSearch(string provider, string unionType, string msg)
        {
            Km_PayFun fun = Open(provider, unionType, 8, "284567890123456781");
            // ext1 carries the payment code, and the same PayParameter goes to both calls below.
            PayParameter payparm = new PayParameter { ext1 = fun.UnionParm.AuthCode };
            // Pay_Detail returns 0 for the pending answer, then Pay_Search returns 1 once the
            // order shows as paid.
            Assert.Equal(0, fun.UnionPay.Pay_Detail(payparm));
            Assert.Equal(1, fun.UnionPay.Pay_Search(payparm));
            Assert.Equal(msg, fun.UnionParm.msg);
        }

        [Theory]
        [InlineData("czyh", Czyh, "退款失败：0TE110002001;错误描述：原交易不存在")]
        [InlineData("gf1", Gf1, "退款失败原交易不存在")]
        [InlineData("glyh2", Glyh2, "退款失败 返回值:1004描述:原交易不存在")]
        [InlineData("ccts", Ccts, "退款失败：REFUNDFAIL;错误描述：原交易不存在")]
        public void RefundOfUnknownOrderFails(string provider, string unionType, string msg)
        {
            // An order number the gateway never issued, so the refund returns -1 with the
            // provider's own wording.
            Km_PayFun fun = Open(provider, unionType, 5, "P2026000000");
            Assert.Equal(-1, fun.UnionPay_Return());
            Assert.Equal(msg, fun.UnionParm.msg);
        }
    }
}
