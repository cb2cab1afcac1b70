/*
 * Sells and refunds through a native QR-code payment library by exchanging JSON strings with its
 * exported QrCodeTranMainJson function. Both operations follow the same path: check the MobilePay
 * authorization level, show a Km_UnionPaywayInfo dialog for operator input, make a new order
 * number with NewPayOrderNo(0), build a dictionary, serialize it with Json.ToJson, call the
 * library and parse the reply as a JObject. Each call stores its argument in the inherited
 * UnionPayParm and reports back through it, returning 1 on success and -1 otherwise with msg set.
 */
namespace talmenex.Km_UnionPayAll
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class Km_UnionPayg8 : Km_UnionPayClass
    {
        public static string UnionType = "G8:工银二维码聚合支付接口ver2.5*Km_UnionPayg8";

        /// <summary>
        /// Both buffers are marshalled as ANSI text, and the caller must size the response buffer
        /// before the call.
        /// </summary>
        [DllImport("QrCodeClient.dll", EntryPoint="QrCodeTranMainJson", CallingConvention=CallingConvention.StdCall, CharSet=CharSet.Ansi)]
        private static extern int QrCodeTranMainJson(StringBuilder request, StringBuilder response);
        public Km_UnionPayg8()
        {
            base.funType = "2";
        }

        /// <summary>
        /// Returns 1 only when the reply's rspCode is "00", after filling CardNo and, for known
        /// channels, PayMemo.
        /// </summary>
        public override int UnionPay_Sale(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            // The authorization check runs before the try block, so a MobilePay that is not a
            // number throws to the caller instead of setting msg.
            if (int.Parse(this.UnionPayParm.MobilePay) < 2)
            {
                this.UnionPayParm.msg = "尚未授权不能使用，请授权扫码支付！";
                return -1;
            }
            Km_UnionPaywayInfo info = new Km_UnionPaywayInfo("N");
            info.ShowDialog();
            string qrCode = info.Returns;
            // An empty dialog result is treated as the operator cancelling.
            if (qrCode == "")
            {
                this.UnionPayParm.msg = "取消微信支付宝消费操作";
                return -1;
            }
            string orderNo = this.NewPayOrderNo(0);
            string cashNo = this.UnionPayParm.CashNo;
            string operNo = this.UnionPayParm.OperNo;
            // Blank cashier or operator numbers are replaced with fixed defaults so platId and
            // operId are never empty.
            if (string.IsNullOrEmpty(cashNo))
            {
                cashNo = "99";
            }
            if (string.IsNullOrEmpty(operNo))
            {
                operNo = "9001";
            }
            Dictionary<string, object> value = new Dictionary<string, object>();
            value.Add("transtype", "01");
            // Amount is in hundredths, zero-padded to twelve digits: 12.34 becomes 1234 and then
            // "000000001234". This runs outside the try, so an amount beyond the Int32 range
            // throws to the caller.
            value.Add("order_amt", Convert.ToInt32(this.UnionPayParm.SaleMoney * 100.0).ToString("000000000000"));
            value.Add("qr_code", qrCode);
            value.Add("out_trade_no", orderNo);
            value.Add("trade_date", DateTime.Now.ToString("yyyyMMdd"));
            value.Add("trade_time", DateTime.Now.ToString("HHmmss"));
            value.Add("subject", orderNo);
            value.Add("platId", cashNo);
            value.Add("operId", operNo);
            StringBuilder request = new StringBuilder();
            // The response builder gets 2000 characters of capacity, filled with spaces, and the
            // reply is read back from this same builder after the call.
            StringBuilder response = new StringBuilder(0x7d0);
            response.Append(new string(' ', 0x7d0));
            try
            {
                request.Append(Json.ToJson(value));
                Km_Log.WriteLog("UnionPay_Sale  交易请求:" + request.ToString(), "", null);
                // The integer result is only logged; success is decided from the JSON reply alone.
                int ret = QrCodeTranMainJson(request, response);
                Km_Log.WriteLog("UnionPay_Sale  交易返回值:" + ret.ToString() + " 返回内容:" + response.ToString(), "", null);
                JObject reply = JsonConvert.DeserializeObject<JObject>(response.ToString());
                // A reply that is not valid JSON or has no rspCode throws here and ends in the
                // catch block with an exception message.
                if (reply["rspCode"].ToString() == "00")
                {
                    this.UnionPayParm.CardNo = reply["orderId"].ToString();
                    string channel = reply["channel"].ToString();
                    // Channel codes 91, 92, 93 and 99 set a channel label; any other code leaves
                    // PayMemo as it was.
                    if (channel == "91")
                    {
                        this.UnionPayParm.PayMemo = "微信";
                    }
                    else if (channel == "92")
                    {
                        this.UnionPayParm.PayMemo = "支付宝";
                    }
                    else if (channel == "93")
                    {
                        this.UnionPayParm.PayMemo = "银联";
                    }
                    else if (channel == "99")
                    {
                        this.UnionPayParm.PayMemo = "工银";
                    }
                    return 1;
                }
                // The null-conditional reads let a reply without errorCode or rspMsg still produce
                // a message.
                this.UnionPayParm.msg = "消费失败!\r\n错误代码信息:" + reply["errorCode"]?.ToString() + reply["rspMsg"]?.ToString();
                Km_Log.WriteLog(this.UnionPayParm.msg, "", null);
                return -1;
            }
            catch (Exception exception)
            {
                this.UnionPayParm.msg = "交易异常:" + exception.Message;
                Km_Log.WriteLog(this.UnionPayParm.msg, "", null);
                return -1;
            }
        }

        /// <summary>
        /// Refunds the order ID typed by the operator for the amount in SaleMoney, under a new
        /// reject_no from NewPayOrderNo(0).
        /// </summary>
        public override int UnionPay_Return(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            if (int.Parse(this.UnionPayParm.MobilePay) < 2)
            {
                this.UnionPayParm.msg = "尚未授权不能使用，请授权扫码支付！";
                return -1;
            }
            Km_UnionPaywayInfo info = new Km_UnionPaywayInfo("N");
            info.ShowDialog();
            // The entered order ID is trimmed, so input made only of spaces counts as a cancel.
            string orgOrderId = info.Returns.Trim();
            if (orgOrderId == "")
            {
                this.UnionPayParm.msg = "取消退货操作！";
                return -1;
            }
            string refundNo = this.NewPayOrderNo(0);
            string cashNo = this.UnionPayParm.CashNo;
            string operNo = this.UnionPayParm.OperNo;
            if (string.IsNullOrEmpty(cashNo))
            {
                cashNo = "99";
            }
            if (string.IsNullOrEmpty(operNo))
            {
                operNo = "9001";
            }
            Dictionary<string, object> value = new Dictionary<string, object>();
            value.Add("transtype", "03");
            value.Add("order_amt", Convert.ToInt32(this.UnionPayParm.SaleMoney * 100.0).ToString("000000000000"));
            value.Add("reject_no", refundNo);
            value.Add("order_id", orgOrderId);
            value.Add("trade_date", DateTime.Now.ToString("yyyyMMdd"));
            value.Add("trade_time", DateTime.Now.ToString("HHmmss"));
            value.Add("platId", cashNo);
            value.Add("operId", operNo);
            StringBuilder request = new StringBuilder();
            StringBuilder response = new StringBuilder(0x7d0);
            response.Append(new string(' ', 0x7d0));
            try
            {
                request.Append(Json.ToJson(value));
                Km_Log.WriteLog("UnionPay_Return  退款请求:" + request.ToString(), "", null);
                int ret = QrCodeTranMainJson(request, response);
                Km_Log.WriteLog("UnionPay_Return  退款返回值:" + ret.ToString() + " 返回内容:" + response.ToString(), "", null);
                JObject reply = JsonConvert.DeserializeObject<JObject>(response.ToString());
                if (reply["rspCode"].ToString() == "00")
                {
                    // On success CardNo is set to the orderId returned with the refund reply.
                    this.UnionPayParm.CardNo = reply["orderId"].ToString();
                    return 1;
                }
                this.UnionPayParm.msg = "退款失败!\r\n错误代码信息:" + reply["errorCode"]?.ToString() + reply["rspMsg"]?.ToString();
                Km_Log.WriteLog(this.UnionPayParm.msg, "", null);
                return -1;
            }
            catch (Exception exception)
            {
                this.UnionPayParm.msg = "退款异常:" + exception.Message;
                Km_Log.WriteLog(this.UnionPayParm.msg, "", null);
                return -1;
            }
        }
    }
}
