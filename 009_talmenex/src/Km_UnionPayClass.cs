/*
 * Base class for payment interfaces. Derived providers override the detail, search and
 * slip-writing methods, while this class runs the shared flow. A sale or refund stores the
 * caller's Km_UnionPayParm in UnionPayParm, checks the acceptance status, and calls the detail
 * method. On a pending (0) or query-error (2) result, Search_Main polls the matching search
 * method. If polling ends without 1 or -1, the cashier confirms the outcome by hand in
 * CheckOrderOverTime. Messages and results return to the caller through that shared UnionPayParm
 * object.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using talmenex.AcceptManage;
using talmenex.Km_UnionPayAll;

namespace talmenex
{
    /// <summary>
    /// 支付接口基类：各银行/聚合支付接口派生于此
    /// 交易返回：1 成功，0 交易中（继续查询），-1 失败（原因在 UnionPayParm.msg），2 查询异常（转人工确认）
    /// </summary>
    public class Km_UnionPayClass
    {
        /// <summary>
        /// 交易类型
        /// </summary>
        public enum NumPayType
        {
            Pay,
            Return
        }

        /// <summary>
        /// 交易动作结果
        /// </summary>
        public enum NumPayAction
        {
            SUCCESS = 1,
            WAIT = 0,
            FAIL = -1,
            /// <summary>
            /// CANCEL has the same value as FAIL, so comparisons cannot tell the two apart.
            /// </summary>
            CANCEL = -1
        }

        /// <summary>参数设置窗体的标签</summary>
        public string[] str_name;
        /// <summary>参数对应的 [UNIONPAY] 键</summary>
        public string[] str_ini;
        /// <summary>参数说明</summary>
        public string[] str_Desc;
        /// <summary>参数设置窗体的备注</summary>
        public string str_memo = "";
        /// <summary>接口类型标识</summary>
        public string funType = "";
        /// <summary>是否已验收（已验收的接口不受试用期限制）</summary>
        public bool AcceptFlag = false;
        /// <summary>当前交易参数</summary>
        public Km_UnionPayParm UnionPayParm = new Km_UnionPayParm();

        /// <summary>最多查询次数</summary>
        private const int MaxSearch = 30;
        /// <summary>默认查询间隔（秒）</summary>
        private const int DefaultTick = 2;
        /// <summary>
        /// Shared by all instances. It is also the lock object guarding OrderSeq and the Random
        /// itself, since Random is not thread-safe.
        /// </summary>
        private static readonly Random Rnd = new Random();
        /// <summary>
        /// Process-wide counter that runs 1 to 999, then 0, then starts again at 1.
        /// </summary>
        private static int OrderSeq = 0;

        /// <summary>
        /// 签购单文件（给 POS 打印）
        /// </summary>
        public static string PosFilePath = Km_Log.AppDir + @"\kmposprint.txt";

        /// <summary>
        /// 本机地址：[UNIONPAY] Client_ip，未设置时取本机 IPv4
        /// </summary>
        public string Client_ip
        {
            get
            {
                // The ini file is reread on every get, so edits take effect without a restart. An
                // empty or missing entry falls back to Helper.CommonHelper.GetIPAddress.
                string ip = new Vallanor.Common.Km_IniFile(Application.StartupPath + @"\kmjxc.ini").ReadString("UNIONPAY", "Client_ip", "");
                return ip != "" ? ip : Helper.CommonHelper.GetIPAddress();
            }
        }

        #region 交易入口
        public virtual int UnionPay_Sale(Km_UnionPayParm auo_param)
        {
            return Pay_Main(auo_param);
        }

        public virtual int UnionPay_Return(Km_UnionPayParm auo_param)
        {
            return Return_Main(auo_param);
        }

        public virtual int UnionPay_Signin(Km_UnionPayParm auo_param)
        {
            // These card-terminal operations fail with -1 and a message unless a derived class
            // overrides them.
            return NotSupported(auo_param, "签到");
        }

        public virtual int UnionPay_Settle(Km_UnionPayParm auo_param)
        {
            return NotSupported(auo_param, "结算");
        }

        public virtual int UnionPay_Balance(Km_UnionPayParm auo_param)
        {
            return NotSupported(auo_param, "查询余额");
        }

        public virtual int UnionPay_Recall(Km_UnionPayParm auo_param)
        {
            return NotSupported(auo_param, "撤销");
        }

        public virtual int UnionPay_Reprint(Km_UnionPayParm auo_param)
        {
            return NotSupported(auo_param, "重打印");
        }

        /// <summary>
        /// 参数设置
        /// </summary>
        public virtual int UnionPay_ParmSet(Km_UnionPayParm auo_param)
        {
            // The field is stored before the null check, so msg is written on the same object the
            // caller reads.
            UnionPayParm = auo_param;
            // Without str_ini there are no settings keys to edit, so no dialog is shown.
            if (str_ini == null) return NotSupported(auo_param, "参数设置");
            Km_UnionPayMsgInfo frm = new Km_UnionPayMsgInfo(auo_param, Application.StartupPath + @"\kmjxc.ini", str_name, str_ini, str_memo, str_Desc);
            frm.ShowDialog();
            // A non-empty ReTurn from the dialog is treated as error text and turns the result
            // into -1. An empty ReTurn means success.
            if (frm.ReTurn != "")
            {
                auo_param.msg = frm.ReTurn;
                return -1;
            }
            return 1;
        }

        private int NotSupported(Km_UnionPayParm auo_param, string name)
        {
            auo_param.msg = "该接口不支持" + name + "功能！";
            return -1;
        }
        #endregion

        #region 交易明细（各接口重载）
        public virtual int Pay_Detail(PayParameter payparm)
        {
            UnionPayParm.msg = "该接口不支持消费功能！";
            return -1;
        }

        public virtual int Pay_Search(PayParameter payparm)
        {
            // Returning 2 ends Search_Main's loop after the first poll and hands the order to
            // manual confirmation with the query-error text.
            return 2;
        }

        public virtual int Return_Detail(PayParameter payparm)
        {
            UnionPayParm.msg = "该接口不支持退货功能！";
            return -1;
        }

        /// <summary>
        /// 退货查询：接口未提供时转人工确认
        /// </summary>
        public virtual int Return_Search(PayParameter payparm)
        {
            // Like Pay_Search, this makes refunds without a search override go straight to manual
            // confirmation.
            Km_Log.WriteLog("接口不支持退货查询，转人工确认");
            return 2;
        }

        /// <summary>
        /// 生成签购单（需要签购单的接口重载，写 PosFilePath）
        /// </summary>
        public virtual void WritePosPrintFile(PayParameter payparm)
        {
        }
        #endregion

        #region 交易流程
        /// <summary>
        /// 消费：明细，交易中时轮询查询，查询异常或超时转人工确认
        /// </summary>
        /// <returns>1 成功，-1 失败</returns>
        public virtual int Pay_Main(Km_UnionPayParm auo_param)
        {
            UnionPayParm = auo_param;
            // A FORBID status stops the trade before any provider call; the reason is already in
            // msg.
            if (!CheckAccept()) return -1;
            PayParameter payparm = new PayParameter { PayType = NumPayType.Pay };
            int re = Pay_Detail(payparm);
            // Both 0 and 2 go to Search_Main with re unchanged. A 2 skips polling entirely,
            // because the loop runs only while re is 0, and goes straight to manual confirmation.
            if (re == 0 || re == 2) return Search_Main(payparm, false, re);
            // Only a direct success writes the slip here, because Search_Main writes its own on
            // success. Any other code, such as -1, is returned unchanged.
            if (re == 1) WritePosPrintFile(payparm);
            return re;
        }

        /// <summary>
        /// 退货：明细，交易中时轮询查询，查询异常或超时转人工确认
        /// </summary>
        public virtual int Return_Main(Km_UnionPayParm auo_param)
        {
            UnionPayParm = auo_param;
            if (!CheckAccept()) return -1;
            PayParameter payparm = new PayParameter { PayType = NumPayType.Return };
            int re = Return_Detail(payparm);
            if (re == 0 || re == 2) return Search_Main(payparm, true, re);
            if (re == 1) WritePosPrintFile(payparm);
            return re;
        }

        /// <summary>
        /// 交易结果轮询（PayType 为 Return 时查询退货）
        /// </summary>
        public int Pay_Search_Main(PayParameter payparm)
        {
            // Starting with re = 0 forces at least one poll. This suits a caller that already
            // holds a pending order.
            return Search_Main(payparm, payparm.PayType == NumPayType.Return, 0);
        }

        private int Search_Main(PayParameter payparm, bool isReturn, int re)
        {
            // A SearchTick of 0 or less uses DefaultTick. With the defaults that means up to 30
            // polls at 2 seconds each.
            int tick = payparm.SearchTick > 0 ? payparm.SearchTick : DefaultTick;
            // TryCount lives on payparm so the search methods can see the attempt number. The loop
            // stops when a poll returns anything but 0, or after attempt 30. For example, if the
            // 5th poll returns 1, TryCount is 5 during that call.
            for (payparm.TryCount = 1; re == 0 && payparm.TryCount <= MaxSearch; payparm.TryCount++)
            {
                Km_PayLoading.Sleep(tick);
                re = isReturn ? Return_Search(payparm) : Pay_Search(payparm);
            }
            // The loading indicator is closed before the slip is written or any dialog opens.
            Km_PayLoading.EndLoading();
            if (re == 1)
            {
                WritePosPrintFile(payparm);
                return 1;
            }
            if (re == -1) return -1;
            // PayType is reset from isReturn, whatever the search methods left in it, so the label
            // chosen in CheckOrderOverTime matches the flow that ran.
            payparm.PayType = isReturn ? NumPayType.Return : NumPayType.Pay;
            // A re of 2 gives the query-error text. Any other code left here, such as 0 after all
            // 30 attempts, gives the timeout text.
            string msg = (re == 2 ? "交易结果查询异常" : "交易结果查询超时") + "，请人工确认交易结果！\n交易订单号：" + payparm.OrderNo;
            return CheckOrderOverTime(payparm.OrderNo, payparm, msg);
        }

        /// <summary>
        /// 验收试用期检查（到期后拒绝交易）
        /// </summary>
        public bool CheckAccept()
        {
            AcceptInfo accept = new AcceptManager().GetAccept();
            // FORBID blocks the trade. Any other status except NORMAL only logs its tip and lets
            // the trade go on.
            if (accept.STA == ACCEPTSTATUS.FORBID)
            {
                UnionPayParm.msg = accept.TipContent;
                Km_Log.WriteLog(accept.TipContent);
                return false;
            }
            if (accept.STA != ACCEPTSTATUS.NORMAL) Km_Log.WriteLog(accept.TipContent);
            return true;
        }

        /// <summary>
        /// 人工确认交易结果
        /// </summary>
        public int CheckOrderOverTime(string orderNo, PayParameter payparm, string msg)
        {
            // Maps PayType to the label that the overload below both logs and parses back. A label
            // containing "SALE" counts as a sale.
            return CheckOrderOverTime(orderNo, payparm.PayType == NumPayType.Pay ? "消费/SALE" : "退货/RETURN", msg);
        }

        /// <summary>
        /// 人工确认交易结果
        /// </summary>
        /// <param name="orderNo">交易订单号</param>
        /// <param name="tradeType">消费/SALE 或 退货/RETURN</param>
        /// <param name="msg">提示内容</param>
        /// <param name="ext">附加说明</param>
        public int CheckOrderOverTime(string orderNo, string tradeType, string msg, string ext = "")
        {
            // EndLoading is called here as well, so the indicator is closed even when this public
            // overload is reached without going through Search_Main.
            Km_PayLoading.EndLoading();
            Km_Log.WriteLog("人工确认 " + tradeType + " 订单号:" + orderNo + " " + msg + ext);
            FrmEndOrderByCasher frm = new FrmEndOrderByCasher(msg);
            frm.ShowDialog();
            if (frm.Union_Result)
            {
                UnionPayParm.msg = "交易成功（人工确认）";
                // CardNo is overwritten with a fixed prefix plus the order number the cashier
                // entered, marking the trade as hand-confirmed.
                UnionPayParm.CardNo = "人工确认" + frm.Union_OrderNo;
                Km_Log.WriteLog("交易成功（人工确认）！");
                // This fresh PayParameter carries only OrderNo and PayType. WritePosPrintFile
                // overrides therefore get no ext, date or code-type data on this path.
                WritePosPrintFile(new PayParameter { OrderNo = orderNo, PayType = tradeType.Contains("SALE") ? NumPayType.Pay : NumPayType.Return });
                return 1;
            }
            // Any dialog outcome other than Union_Result being true counts as failure.
            UnionPayParm.msg = "交易失败:人工确认交易结果失败！";
            return -1;
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 新交易订单号（数字，kind 0 为 28 位，其他为 30 位）
        /// </summary>
        public string NewPayOrderNo(int kind = 0)
        {
            int seq;
            // The counter is advanced and copied in one step under the lock. For example, the
            // 1000th call in the process gives seq 0, which is printed as "000".
            lock (Rnd) seq = OrderSeq = (OrderSeq + 1) % 1000;
            // The number is built from 17 digits of local time to the millisecond, then 3 sequence
            // digits, then 8 or 10 random digits, for 28 or 30 digits in total. The sequence keeps
            // numbers apart within one millisecond for up to 1000 calls in this process; across
            // processes only the random tail separates them.
            string no = DateTime.Now.ToString("yyyyMMddHHmmssfff") + seq.ToString("000") + RandomStr(kind == 0 ? 8 : 10);
            return no;
        }

        /// <summary>
        /// 新的银联订单号（退款单号）
        /// </summary>
        public string GetUnionOrderNo()
        {
            return NewPayOrderNo(0);
        }

        /// <summary>
        /// 随机数字串
        /// </summary>
        public string RandomStr(int length)
        {
            StringBuilder sb = new StringBuilder();
            lock (Rnd)
            {
                // Each Rnd.Next(10) adds one digit from 0 to 9, and leading zeros are allowed. A
                // length of 0 or less gives an empty string.
                for (int i = 0; i < length; i++) sb.Append(Rnd.Next(10));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 按付款码取支付方式
        /// </summary>
        public string GetPayWay(string code)
        {
            // Any code the helper classifies outside the four listed kinds falls through to the
            // default label.
            switch (Helper.CommonHelper.GetPayTypeByAuthCode(code))
            {
                case Entity.PayType.WeChat: return "微信";
                case Entity.PayType.AliPay: return "支付宝";
                case Entity.PayType.UnionPay: return "银联二维码";
                case Entity.PayType.Digital: return "数字人民币";
                default: return "其他";
            }
        }

        /// <summary>
        /// 按分隔符取第 index 段（从 1 起），没有时返回空
        /// </summary>
        public string UnionPay_Xsubs(string str, char separator, int index)
        {
            string[] parts = (str ?? "").Split(separator);
            // The index is 1-based. An index of 0, a negative index, or one past the end gives "".
            // For example, ("a|b|c", '|', 2) returns "b", and a null str splits into one empty
            // part.
            return index >= 1 && index <= parts.Length ? parts[index - 1] : "";
        }

        /// <summary>
        /// POST 请求，返回应答正文（失败抛出异常）
        /// </summary>
        public virtual string ClassDoPost(string url, string postData, string contentType, string acceptType, int timeout = 20)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = contentType;
            request.Accept = acceptType;
            // The timeout is given in seconds, so the default of 20 becomes 20000 ms.
            request.Timeout = timeout * 1000;
            // With KeepAlive off and Proxy set to null, each call opens its own direct connection
            // and ignores system proxy settings.
            request.KeepAlive = false;
            request.Proxy = null;
            byte[] bytes = Encoding.UTF8.GetBytes(postData);
            using (Stream reqStream = request.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
            }
            // GetResponse throws WebException for timeouts and non-success HTTP statuses, and
            // nothing here catches it.
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
        #endregion
    }
}
