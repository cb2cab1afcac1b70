/*
 * Runs each card-terminal provider through a sale and then its refund, void or balance query via
 * Km_PayFun, reading results from UnionParm and from the receipt file the provider prints. Each
 * step builds a fresh Km_PayFun through Card, which writes any ini pairs and sets amount and code
 * through the base class, then fills till, cashier and app folder. Values the second call needs,
 * such as reference number and date, order number or trace number, are taken from the first call's
 * receipt or CardNo and passed as the code of the new instance. The working folder is switched to
 * the test assembly's folder in the constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using talmenex;
using talmenex.XddReport;
using Xunit;

namespace Pay.Tests
{
    /// <summary>
    /// Card terminals and native SDKs (stand-ins in stubs/PayNative, beside the test assembly): each provider's sale and
    /// its refund or void through its own code; the cash-register control's quota check.
    /// </summary>
    public class CardTerminalTests : GatewayTestBase
    {
        /// <summary>
        /// Test assembly folder with any trailing separator removed.
        /// </summary>
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

        public CardTerminalTests()
        {
            // the drivers are looked for (C:\MisPos\MisPos.dll) and the ini written (g2) in the working folder
            Environment.CurrentDirectory = Dir;
        }

        /// <summary>
        /// Order matters: Start writes the ini pairs before the provider is constructed, and these
        /// fields are set afterwards on its parameter object.
        /// </summary>
        private Km_PayFun Card(string type, double money, string code, string mobilePay = "0", params string[] ini)
        {
            Km_PayFun fun = Start(type, money, code, ini);
            fun.UnionParm.MobilePay = mobilePay;
            fun.UnionParm.CashNo = "01";
            fun.UnionParm.OperNo = "9001";
            fun.UnionParm.AppDir = Dir;
            return fun;
        }

        private static string Receipt(Km_PayFun fun, string label)
        {
            // Returns the digits after "label: " on the printed receipt, or an empty string when
            // the label is absent, since an unmatched group's Value is empty.
            return Regex.Match(File.ReadAllText(fun.UnionParm.PrintFile), label + @": (\d+)").Groups[1].Value;
        }

        [Fact]
        public void G2CardSaleThenRefundByReferenceAndDate()
        {
            Km_PayFun fun = Card("Km_UnionPayg2", 12.34, "");
            // 1 means success and -1 failure, as the refund checks below show.
            Assert.Equal(1, fun.UnionPay_Sale());
            string refNo = Receipt(fun, "参考号"), date = Receipt(fun, "日期");
            // Refunding one cent more than the 12.34 sale, by "reference/date", must be refused
            // with the over-amount message; the exact amount then succeeds.
            fun = Card("Km_UnionPayg2", 12.35, refNo + "/" + date);
            Assert.Equal(-1, fun.UnionPay_Return());
            Assert.Equal("退货失败退货金额超过可退金额", fun.UnionParm.msg);
            fun = Card("Km_UnionPayg2", 12.34, refNo + "/" + date);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.Contains("退货/REFUND", File.ReadAllText(fun.UnionParm.PrintFile));
        }

        /// <summary>
        /// The balance request is 558 characters like the sale's, so the terminal finds the till and cashier at their fields.
        /// </summary>
        [Fact]
        public void G2BalanceRequestPutsTillAndCashierAtTheirFields()
        {
            Km_PayFun fun = Card("Km_UnionPayg2", 0, "");
            Assert.Equal(1, fun.UnionPay_Balance());
            // The request string is recovered from today's log, from the last line the provider
            // writes before sending.
            string line = File.ReadAllLines(Path.Combine(Vallanor.Common.Km_Log.AppDir, "log", DateTime.Now.ToString("yyyyMMdd") + ".log"))
                .Last(l => l.Contains("G2.UnionPay_Balance 传入参数:"));
            string request = line.Substring(line.IndexOf("传入参数:") + "传入参数:".Length);
            // Till occupies characters 414 to 429 and cashier 430 to 445, each 16 wide and padded,
            // so Trim leaves 01 and 9001.
            Assert.Equal("01", request.Substring(414, 16).Trim());
            Assert.Equal("9001", request.Substring(430, 16).Trim());
        }

        [Fact]
        public void G8QrSaleThenRefundOfItsOrder()
        {
            // Mobile pay mode 2 with a payment code instead of a card swipe.
            Km_PayFun fun = Card("Km_UnionPayg8", 8.8, "284567890123456789", "2");
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal("支付宝", fun.UnionParm.PayMemo);
            // After the sale CardNo holds the order id used for the refund; after the refund it
            // starts with R.
            string orderId = fun.UnionParm.CardNo;
            fun = Card("Km_UnionPayg8", 8.8, orderId, "2");
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.StartsWith("R", fun.UnionParm.CardNo);
        }

        [Fact]
        public void YcCardSaleThenRefundOfItsOrder()
        {
            Km_PayFun fun = Card("Km_UnionPayyc", 20, "");
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal("银行卡", fun.UnionParm.PayMemo);
            string orderNo = fun.UnionParm.CardNo;
            // A partial refund, 5 of the 20 sold, must still succeed and yield a different order
            // number.
            fun = Card("Km_UnionPayyc", 5, orderNo);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.NotEqual(orderNo, fun.UnionParm.CardNo);
        }

        [Fact]
        public void Glyh2CardSaleThenVoidByTrace()
        {
            Km_PayFun fun = Card("Km_UnionPayglyh2", 6.6, "");
            Assert.Equal(1, fun.UnionPay_Sale());
            // The void goes by the receipt's trace number; voiding the same trace a second time
            // must fail with -1.
            string trace = Receipt(fun, "凭证号");
            fun = Card("Km_UnionPayglyh2", 6.6, trace);
            // The void is called on the provider object in UnionPay with the shared parameters,
            // not through a Km_PayFun wrapper method.
            Assert.Equal(1, fun.UnionPay.UnionPay_Recall(fun.UnionParm));
            Assert.Equal("撤销交易完成!", fun.UnionParm.msg);
            Assert.Equal(-1, fun.UnionPay.UnionPay_Recall(fun.UnionParm));
        }

        /// <summary>
        /// An empty jh2_workkey means the first sale has to obtain a work key; the test then checks
        /// the ini now holds one.
        /// </summary>
        private static readonly string[] Jh2Ini = { "jh2_url", "{url}/mis/misapi", "jh2_mchtNo", "105000000000001", "jh2_termNo", "10000001",
            "jh2_authCode", "AUTH0001", "jh2_gps", "116.40,39.90", "jh2_workkey", "" };

        [Fact]
        public void Jh2KeyDownloadSaleThenRefund()
        {
            Km_PayFun fun = Card("Km_UnionPayjh2", 12.34, "134567890123456780", "0", Jh2Ini);
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal("微信", fun.UnionParm.PayMemo);
            Assert.NotEqual("", Ini.ReadString("UNIONPAY", "jh2_workkey"));
            string orderNo = fun.UnionParm.CardNo;
            // No ini pairs are passed for the refund, so it reuses the settings written for the
            // sale, including the key obtained then.
            fun = Card("Km_UnionPayjh2", 12.34, orderNo);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.Equal("退款成功", fun.UnionParm.msg);
        }

        [Fact]
        public void Lsy2SignedSealedSaleThenRefund()
        {
            // Private key and certificate paths point at files beside the test assembly.
            string[] ini = { "lsy2_url", "{url}/mobilePlatform", "lsy2_platformId", "P0001", "lsy2_merchantNo", "M000000001",
                "lsy2_PriKey", Path.Combine(Dir, "lsy2_merchant.sm2"), "lsy2_PriPwd", "123456", "lsy2_pubKeyPath", Path.Combine(Dir, "lsy2_platform.cer") };
            // the provider looks for the SDK under the host program's folder (here the test host's)
            string sdk = Path.Combine(Application.StartupPath, "UnionDLL", "SADK.CMBC.x86.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(sdk));
            // Copied into UnionDLL under the startup folder, overwriting any copy left by an
            // earlier run.
            File.Copy(Path.Combine(Dir, "libsadk_cmbc.so"), sdk, true);
            Km_PayFun fun = Card("Km_UnionPaylsy2", 9.9, "284567890123456780", "0", ini);
            Assert.Equal(1, fun.UnionPay_Sale());
            string orderNo = fun.UnionParm.CardNo;
            // The order number begins with the platform id from the settings.
            Assert.StartsWith("P0001", orderNo);
            fun = Card("Km_UnionPaylsy2", 9.9, orderNo);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.Equal("退款成功", fun.UnionParm.msg);
        }

        [Fact]
        public void CheckBnkIsZeroWhenTheControlHasNoQuota()
        {
            // Only the init entry is written; with no quota set up for customer C0001 the check
            // returns 0.
            Ini.WriteString("UNIONPAY", "init", "{\"custId\":\"C0001\"}");
            Km_UnionPayStrParm parm = new Km_UnionPayStrParm { SystemType = "CS", CustId = "C0001", StoreCode = "S01" };
            Assert.Equal(0, new KmCheckBnk().GetCheckFlag(parm));
        }
    }
}
