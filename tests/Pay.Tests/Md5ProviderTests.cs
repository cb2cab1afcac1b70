/*
 * Runs fourteen JSON providers signed with MD5 against the local gateway: sale and refund, pending
 * sale and refund, refund of an unknown order, and a first sale whose settings come from the
 * settings dialog. Settings maps each provider to its [UNIONPAY] pairs, all sharing the gateway's
 * MD5 key. Open writes them through Start, copies them into cydaren.ini or the current folder's
 * kmjxc.ini for bsts and dhnh, replaces {date} in the code with today's yyyyMMdd, and sets till 01
 * and cashier 9001. The refund's code is the sale's CardNo plus a per-provider suffix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using talmenex;
using talmenex.Km_UnionPayAll;
using Vallanor.Common;
using Xunit;

namespace Pay.Tests
{
    /// <summary>
    /// 纯 JSON、MD5 签名的扫码接口经网关替身：消费与退款、交易中转查询、失败应答
    /// </summary>
    public class Md5ProviderTests : GatewayTestBase
    {
        /// <summary>
        /// The same key the gateway uses, so signatures computed on both sides agree.
        /// </summary>
        private const string Key = PayGateway.Providers.Md5Sign.Key;

        // 各接口的 [UNIONPAY] 参数（{url} 换成网关地址）；bsts 读 cydaren.ini，dhnh 读当前目录的 kmjxc.ini
        private static readonly Dictionary<string, string[]> Settings = new Dictionary<string, string[]>
        {
            { "Km_UnionPayzfts", new[] { "url", "{url}/zfts", "merchId", "M001" } },
            { "Km_UnionPayxft", new[] { "url", "{url}/xft", "app_id", "A001", "merchant_code", "MC01", "store_code", "S01", "md5key", Key } },
            { "Km_UnionPayjcsf", new[] { "url", "{url}/jcsf", "mchNo", "M001", "appId", "A001", "termId", "88888888", "md5key", Key } },
            { "Km_UnionPayhndh", new[] { "url", "{url}/hndh", "shop_id", "86860000000041", "device", "10001218", "md5key", Key } },
            { "Km_Unionpayhnyz", new[] { "url", "{url}/hnyz", "mchNo", "M001", "appId", "A001", "key", Key } },
            { "Km_UnionPayjp", new[] { "jp_url", "{url}/jp", "jp_mchNo", "M001", "jp_appId", "A001", "jp_key", Key } },
            { "Km_UnionPaylt", new[] { "lt_url", "{url}/lt", "lt_appId", "A001", "lt_merchantCode", "MC01", "lt_md5Key", Key } },
            { "Km_UnionPayhx2", new[] { "hx2_url", "{url}/hx2", "hx2_mchid", "M001", "hx2_posid", "P01", "hx2_clientip", "127.0.0.1", "hx2_md5Key", Key } },
            { "Km_UnionPaysyb", new[] { "url", "{url}/syb", "merchant_no", "852100210000001", "terminal_id", "10000001", "md5key", Key } },
            { "Km_UnionPaysg", new[] { "sg_url", "{url}/sg", "sg_memberid", "10001", "sg_key", Key } },
            { "Km_UnionPayyh", new[] { "yh_url", "{url}/yh", "yh_orgNo", "O01", "yh_termNo", "T01", "yh_merId", "M001", "yh_md5Key", Key, "yh_deviceLocation", "+39.924198/+116.521026" } },
            { "Km_UnionPaydhnh", new[] { "url", "{url}/dhnh/", "mch_id", "M001", "md5key", Key } },
            { "Km_UnionPayyd6", new[] { "url", "{url}/yd6", "merId", "M001", "termId", "88888888", "md5key", Key } },
            { "Km_UnionPaybsts", new[] { "url", "{url}/bsts", "merchantNo", "M001", "terminalNo", "T001", "md5key", Key } },
        };

        private Km_PayFun Open(string provider, double money, string authCode)
        {
            string[] keys = Settings[provider];
            // Only bsts and dhnh need a second ini file; others leave other null and skip the
            // loop.
            string other = provider == "Km_UnionPaybsts" ? Application.StartupPath + @"\cydaren.ini" : provider == "Km_UnionPaydhnh" ? Environment.CurrentDirectory + @"\kmjxc.ini" : null;
            for (int i = 0; other != null && i < keys.Length; i += 2) new Km_IniFile(other).WriteString("UNIONPAY", keys[i], keys[i + 1].Replace("{url}", Url));
            // {date} lets InlineData ask for today's date; "/{date}" becomes a slash followed by
            // the eight digits of today.
            Km_PayFun fun = Start(provider, money, authCode.Replace("{date}", DateTime.Now.ToString("yyyyMMdd")), keys);
            fun.UnionParm.CashNo = "01";
            fun.UnionParm.OperNo = "9001";
            return fun;
        }

        [Theory]
        [InlineData("Km_UnionPayzfts", "消费成功！", @"^P\d{14}$", "/{date}", "退款成功！", @"^R\d{14}$")]
        [InlineData("Km_UnionPayxft", "消费成功！", @"^P\d{14}$", "", " 退款成功！", @"^R\d{14}$")]
        [InlineData("Km_UnionPayjcsf", "消费成功", @"^\d{28}$", "/wx", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPayhndh", "消费成功", @"^P\d{14}$", "", "退款成功", @"^R\d{14}$")]
        [InlineData("Km_Unionpayhnyz", "支付成功", @"^\d{28}$", "", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPayjp", "支付成功", @"^\d{28}$", "", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPaylt", "支付成功", @"^P\d{14}$", "", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPayhx2", "交易成功", @"^P\d{14}$", "", "退款成功", @"^\d{28}$")]
        [InlineData("Km_UnionPaysyb", "消费成功", @"^C\d{14}$", "", "退款成功", @"^R\d{14}$")]
        [InlineData("Km_UnionPaysg", "支付成功", @"^\d{28}$", "", "退款成功", @"^R\d{14}$")]
        [InlineData("Km_UnionPayyh", "支付成功", @"^P\d{14}$", "", "退款成功", @"^R\d{14}$")]
        [InlineData("Km_UnionPaydhnh", "消费成功", @"^\d{28}$", "", "退款成功", "^$")]
        [InlineData("Km_UnionPayyd6", "消费成功", @"^P\d{14}$", "", "退款成功", @"^R\d{14}$")]
        [InlineData("Km_UnionPaybsts", "消费成功！", @"^C\d{14}$", "", "退款成功！", "^$")]
        public void SaleAndItsRefund(string provider, string saleMsg, string saleCardNo, string refundSuffix, string refundMsg, string refundCardNo)
        {
            Km_PayFun fun = Open(provider, 12.5, "134567890123456780");
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal(saleMsg, fun.UnionParm.msg);
            Assert.Matches(saleCardNo, fun.UnionParm.CardNo);
            // zfts appends a slash and today's date, jcsf a slash and wx; the others pass the
            // sale's CardNo unchanged.
            fun = Open(provider, 12.5, fun.UnionParm.CardNo + refundSuffix);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.Equal(refundMsg, fun.UnionParm.msg);
            Assert.Matches(refundCardNo, fun.UnionParm.CardNo);
        }

        /// <summary>
        /// 付款码尾号 1：消费应答交易中，查询后成功；其退款同样先交易中（有退款查询的接口转查询）
        /// </summary>
        [Theory]
        [InlineData("Km_UnionPayzfts", @"^P\d{14}$", "/{date}", @"^R\d{14}$")]
        [InlineData("Km_UnionPayxft", @"^P\d{14}$", "", @"^R\d{14}$")]
        [InlineData("Km_UnionPayjcsf", @"^\d{28}$", "/zfb", @"^\d{28}$")]
        [InlineData("Km_UnionPayhndh", @"^C\d{14}$", "", @"^R\d{14}$")]
        [InlineData("Km_Unionpayhnyz", @"^\d{28}$", "", @"^\d{28}$")]
        [InlineData("Km_UnionPaylt", @"^P\d{14}$", "", @"^\d{28}$")]
        [InlineData("Km_UnionPayhx2", @"^P\d{14}$", "", @"^\d{28}$")]
        [InlineData("Km_UnionPaysyb", @"^C\d{14}$", "", @"^C\d{14}$")]
        [InlineData("Km_UnionPaysg", @"^\d{28}$", "", @"^R\d{14}$")]
        [InlineData("Km_UnionPayyh", @"^P\d{14}$", "", @"^R\d{14}$")]
        [InlineData("Km_UnionPaydhnh", @"^P\d{14}$", "", "^$")]
        [InlineData("Km_UnionPayyd6", @"^P\d{14}$", "", @"^R\d{14}$")]
        [InlineData("Km_UnionPaybsts", @"^C\d{14}$", "", "^$")]
        public void PendingSaleAndRefundEndOnSearch(string provider, string saleCardNo, string refundSuffix, string refundCardNo)
        {
            // The whole pending path runs inside UnionPay_Sale and UnionPay_Return here; no
            // separate search call is made.
            Km_PayFun fun = Open(provider, 8.2, "284567890123456781");
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Matches(saleCardNo, fun.UnionParm.CardNo);
            fun = Open(provider, 8.2, fun.UnionParm.CardNo + refundSuffix);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.Matches(refundCardNo, fun.UnionParm.CardNo);
        }

        [Theory]
        [InlineData("Km_UnionPayzfts", "P20260000000001/{date}", "退款失败！04;错误描述：04-订单不存在")]
        [InlineData("Km_UnionPayxft", "P20260000000001", "退款失败!错误码:40004; 错误描述:原交易不存在")]
        [InlineData("Km_UnionPayjcsf", "P20260000000001/wx", "退款失败：4004;错误描述：原交易不存在")]
        [InlineData("Km_UnionPayhndh", "P20260000000001", "退款失败：fail;错误描述：原交易不存在")]
        [InlineData("Km_Unionpayhnyz", "P20260000000001", "退款失败原交易不存在")]
        [InlineData("Km_UnionPaylt", "P20260000000001", "退款失败:原交易不存在")]
        [InlineData("Km_UnionPayhx2", "P20260000000001", "退款失败 返回值:ORDER_NOT_EXIST描述:原交易不存在")]
        [InlineData("Km_UnionPaysyb", "P20260000000001", "退款失败：返回码:02;结果描述：原交易不存在")]
        [InlineData("Km_UnionPaysg", "P20260000000001", "退款失败原交易不存在")]
        [InlineData("Km_UnionPayyh", "P20260000000001", "退款失败,返回码0001返回内容原交易不存在")]
        [InlineData("Km_UnionPaydhnh", "P20260000000001", "退款失败 银行返回码:03 返回信息:原交易不存在")]
        [InlineData("Km_UnionPayyd6", "P20260000000001", "退款失败：业务返回码100004;业务错误描述：原交易不存在")]
        [InlineData("Km_UnionPaybsts", "P20260000000001", "退款失败！NOTEXIST;错误描述：原交易不存在")]
        public void RefundOfUnknownOrderFails(string provider, string orderNo, string msg)
        {
            // The same unknown order number for every provider, with zfts and jcsf still carrying
            // their suffix.
            Km_PayFun fun = Open(provider, 5, orderNo);
            Assert.Equal(-1, fun.UnionPay_Return());
            Assert.Equal(msg, fun.UnionParm.msg);
        }

        /// <summary>
        /// The settings are empty at the first sale: the cashier fills them in the settings dialog and saves, and this sale uses them.
        /// </summary>
        [Fact]
        public void SaleUsesSettingsSavedInTheSettingsDialog()
        {
            // url and merchId are written empty, so the provider has no settings at the first
            // sale.
            Km_PayFun fun = Start("Km_UnionPayzfts", 12.5, "", "url", "", "merchId", "");
            // Unattended off lets the provider show its dialogs; the finally block restores it for
            // later tests.
            Km_UnionCommon.Unattended = false;
            // Ticks every 200 ms on the UI thread while the dialogs run their own loop, acting as
            // the cashier.
            Timer cashier = new Timer { Interval = 200 };
            cashier.Tick += (s, e) =>
            {
                // Takes the first visible provider form; a tick with none open does nothing.
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f is Km_UnionPayFormBase);
                if (form == null) return;
                // Text boxes of the form's first container in control order: the settings form
                // gets URL then merchant, the payment form the code.
                List<TextBox> boxes = form.Controls[0].Controls.OfType<TextBox>().ToList();
                if (form is Km_UnionPayMsgInfo) { boxes[0].Text = Url + "/zfts"; boxes[1].Text = "M001"; }
                if (form is Km_UnionPaywayInfo) boxes[0].Text = "134567890123456780";
                // Manual confirmation answers 交易失败; the other forms are confirmed or saved.
                ((Button)(form is FrmEndOrderByCasher ? form.CancelButton : form.AcceptButton)).PerformClick();
            };
            cashier.Start();
            try
            {
                // Success shows the sale used the values saved in the dialog.
                Assert.Equal(1, fun.UnionPay_Sale());
                Assert.Equal("消费成功！", fun.UnionParm.msg);
            }
            finally
            {
                // Stopped in finally so a failed sale does not leave the timer clicking forms
                // during later tests.
                cashier.Stop();
                Km_UnionCommon.Unattended = true;
            }
        }
    }
}
