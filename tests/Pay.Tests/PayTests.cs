/*
 * Drives Km_PayFun through the jsjh provider and checks the result code, message and CardNo it
 * leaves in UnionParm for a sale, a refund of that sale, a refund of an order no sale produced,
 * and a sale whose status search does not succeed. Each test builds a fresh Km_PayFun, so a refund
 * takes the sale's CardNo into a second Start as its auth code. Two more tests store an encrypted
 * acceptance date 31 days back under UNIONPAY/ACCEPTDATE and expect a sale and a sign-in to be
 * refused.
 */
using System;
using talmenex;
using talmenex.AcceptManage;
using Xunit;

namespace Pay.Tests
{
    public class PayTests : GatewayTestBase
    {
        private const string JsjhType = "JSJH:江苏省联社聚合支付5*Km_UnionPayjsjh";

        /// <summary>
        /// Passes the same merchant, staff, shop and device settings to every test here, as
        /// name/value arguments that alternate after the amount and auth code.
        /// </summary>
        private Km_PayFun Start(string unionType, double money, string authCode)
        {
            return Start(unionType, money, authCode, "url", "{url}", "token", "tk", "mchntCd", "123456789012345", "staffId", "0001", "shopId", "100000000000000000", "deviceId", "00000001");
        }

        [Fact]
        public void SalePendingThenPaidOnSearch()
        {
            // The auth code ends in 1, which the test name ties to a sale that is pending at first
            // and then found paid by a search; UnionPay_Sale is still expected to return 1.
            Km_PayFun fun = Start(JsjhType, 12.5, "134567890123456781");
            Assert.Equal(1, fun.UnionPay_Sale());
            Assert.Equal("消费成功", fun.UnionParm.msg);
            Assert.StartsWith("P", fun.UnionParm.CardNo);
            Assert.Equal("微信", fun.UnionParm.PayMemo);
        }

        [Fact]
        public void RefundOfPaidSale()
        {
            Km_PayFun fun = Start(JsjhType, 20, "284567890123456780");
            Assert.Equal(1, fun.UnionPay_Sale());
            // The sale's order number comes back in CardNo and becomes the auth code of the
            // refund's new Km_PayFun.
            string orderNo = fun.UnionParm.CardNo;
            fun = Start(JsjhType, 20, orderNo);
            Assert.Equal(1, fun.UnionPay_Return());
            Assert.Equal("退款成功", fun.UnionParm.msg);
            Assert.StartsWith("R", fun.UnionParm.CardNo);
        }

        [Fact]
        public void RefundOfUnknownOrderFails()
        {
            // This order number was not produced by any sale. The expected message carries the
            // code 25 and the description from the reply.
            Km_PayFun fun = Start(JsjhType, 20, "P2026000000");
            Assert.Equal(-1, fun.UnionPay_Return());
            Assert.Equal("退款失败：25;错误描述：原交易不存在", fun.UnionParm.msg);
        }

        [Fact]
        public void SearchFailureGoesToManualConfirmation()
        {
            Km_PayFun fun = Start(JsjhType, 1, "");
            // Replacing fun.UnionPay sends the sale through SearchFails, whose search never
            // succeeds. After exactly one search the sale falls to manual confirmation, and that
            // ends in -1.
            SearchFails provider = new SearchFails();
            fun.UnionPay = provider;
            Assert.Equal(-1, fun.UnionPay_Sale());
            Assert.Equal(1, provider.Searches);
            Assert.Equal("交易失败:人工确认交易结果失败！", fun.UnionParm.msg);
        }

        [Fact]
        public void ExpiredAcceptanceRefusesSale()
        {
            // The sale is called on the provider object itself, so it is the provider's own
            // UnionPay_Sale that sees the expired date and refuses.
            Ini.WriteString("UNIONPAY", "ACCEPTDATE", talmenex._AES.Km_UnionAES.AES_EncryptECB_base64(DateTime.Now.AddDays(-31).ToString("yyyy-MM-dd"), "AES_KEY_PLACEHOLDER_0000"));
            Km_PayFun fun = Start("BJZF:笔尖支付接口5*Km_UnionPaybjzf", 1, "134567890123456780");
            Assert.Equal(-1, fun.UnionPay.UnionPay_Sale(fun.UnionParm));
            Assert.Equal("当前版本已失效，请联系管理员获取正式版本", fun.UnionParm.msg);
        }

        /// <summary>
        /// 试用期满后，插件入口的终端签到同样被拒绝
        /// </summary>
        [Fact]
        public void ExpiredAcceptanceRefusesTerminalSignin()
        {
            Ini.WriteString("UNIONPAY", "ACCEPTDATE", talmenex._AES.Km_UnionAES.AES_EncryptECB_base64(DateTime.Now.AddDays(-31).ToString("yyyy-MM-dd"), "AES_KEY_PLACEHOLDER_0000"));
            Km_PayFun fun = Start("G2:北京捷文V1.10*Km_UnionPayg2", 0, "");
            Assert.Equal(-1, fun.UnionPay_Signin());
            Assert.Equal("当前版本已失效，请联系管理员获取正式版本", fun.UnionParm.msg);
        }

        /// <summary>
        /// 交易中，查询抛出异常
        /// </summary>
        private class SearchFails : Km_UnionPayClass
        {
            /// <summary>
            /// Counts Pay_Search calls so the test can check that the sale searched exactly once.
            /// </summary>
            public int Searches;

            /// <summary>
            /// Gives the sale a new order number and a SearchTick of 1 and returns 0, the same code
            /// the pending-sale tests expect from Pay_Detail before a search.
            /// </summary>
            public override int Pay_Detail(PayParameter payparm)
            {
                payparm.OrderNo = NewPayOrderNo();
                payparm.SearchTick = 1;
                return 0;
            }

            /// <summary>
            /// Returns 2 on every call, and the sale test above expects that result to lead to a
            /// failed manual confirmation.
            /// </summary>
            public override int Pay_Search(PayParameter payparm)
            {
                Searches++;
                return 2;
            }
        }
    }
}
