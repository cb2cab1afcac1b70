/*
 * Runs seven terminal operations through one native entry point, MisPosInterface: balance inquiry,
 * void, reprint, refund, sale, settlement and sign-in. Each operation first stores its
 * Km_UnionPayParm argument in _auo_param. Some then open a dialog to collect original-transaction
 * data or a mobile-pay code. Each builds one 558-character request string whose fixed-width slots
 * follow the InputStruct field widths, and the native call fills an OutputStruct. Only an rspCode
 * of "00" counts as success: the method returns 1 or -1 and leaves a text in _auo_param.msg.
 * Operations that yield a receipt also set _auo_param.PrintFile to xyprint.txt under AppDir.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Vallanor.Common;


namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Instance state is only _auo_param, replaced at the start of every public operation, and the
    /// ini reader. Nothing computed in one operation is reused by the next.
    /// </summary>
    public class Km_UnionPayg2 : Km_UnionPayClass
    {
        public static string UnionType = "G2:北京捷文V1.10*Km_UnionPayg2";
        /// <summary>
        /// Parameter object of the operation in progress. Methods read SaleMoney, CashNo, OperNo,
        /// MobilePay and AppDir from it and report back through msg, and for receipt-producing
        /// operations through PrintFile.
        /// </summary>
        private Km_UnionPayParm _auo_param;
        /// <summary>
        /// The path string is composed once, from the working directory at construction time.
        /// Balance, void, reprint, refund and sale read UNIONPAY/merid through it on every call;
        /// settlement and sign-in never use it.
        /// </summary>
        private Km_IniFile Ini = new Km_IniFile(Environment.CurrentDirectory + "\\kmjxc.ini");
        /// <summary>
        /// All setup happens in the field initializers.
        /// </summary>
        public Km_UnionPayg2()
        {
        }
        /// <summary>
        /// The SizeConst values here define the slot widths that every request string reproduces
        /// character for character, with spaces standing in for unused slots. The widths add up to
        /// 558. A value usually ends with a space in its slot's last position: transAmount is 13
        /// wide and receives 12 amount digits plus one space. Changing a width here without
        /// changing the padding counts in the request builders would misalign every later slot.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi,Pack = 1)]
        public struct InputStruct
        {
            /// <summary>
            /// 交易类型
            /// 可参考交易类型列表
            /// 格式：n3
            /// 必输
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string transType;
            /// <summary>
            /// 交易金额，精确到分，不带小数点，不带前导零
            /// 格式：n12
            /// 必输
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string transAmount;
            /// <summary>
            /// 期数，交易类型为IC卡分期使用，不带前导零
            /// 格式：n3
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string InstallmentTimes;
            /// <summary>
            /// 原交易授权号
            /// 格式：an7
            /// 无授权号时以填充空格
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
            public string oldAuthNo;
            /// <summary>
            /// 原交易凭证号，交易类型为撤销时使用
            /// 格式：n6
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
            public string oldPostrace;
            /// <summary>
            /// 原交易的交易流水号，交易类型为撤销、退货时使用
            /// 格式：n6
            /// 必输
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string oldHostTrace;
            /// <summary>
            /// 原交易日期，交易类型为撤销、冲正、退货时使用
            /// 格式：n4
            /// 必输
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
            public string oldTransDate;
            /// <summary>
            /// 项目代号
            /// 格式：an12
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string ProjectCode;
            /// <summary>
            /// 大中华区联名卡标识
            /// 格式：n1
            /// 必输
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string PersonNum;
            /// <summary>
            /// 原终端号
            /// 格式：an8
            /// 以字符串形式输入
            /// 重打印时使用
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public string OldTerminalNum;
            /// <summary>
            /// 原交易批次号
            /// 格式：n6
            /// 重打印时使用
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
            public string OldBatchNum;
            /// <summary>
            /// 2磁道数据
            /// 格式：ans…37
            /// 交易类型为非接触卡，此域为空
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 38)]
            public string Track2;
            /// <summary>
            /// 3磁道数据
            /// 格式：ans…104
            /// 交易类型为非接触卡，此域为空
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 105)]
            public string Track3;
            /// <summary>
            /// 广电商户号
            /// 格式：an25
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
            public string MerchantNum;
            /// <summary>
            /// 广电终端号
            /// 格式：an8
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public string TerminalNum;
            /// <summary>
            /// 广电商户的中文名称
            /// 格式：an60
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 61)]
            public string MerchantNameCH;
            /// <summary>
            /// 广电商户的英文名称
            /// 格式：an60
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 61)]
            public string MerchantNameEN;
            /// <summary>
            /// 前置系统交易流水号
            /// 此域交易收银系统生成，请确保前置同一台机器交易流水不重复
            /// 若无此域置空
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string CashTraceNum;
            /// <summary>
            /// 收银机号
            /// 客户无此域可空
            /// 由于pos通过Input1会自动传递水单号、收银机号、收银员号到Output1可进行读取，实际客户可以通过输出域取收银机号、收银员号
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string CashPcNum;
            /// <summary>
            /// 收银员号
            /// 客户无此域可空
            /// 由于pos通过Input1会自动传递水单号、收银机号、收银员号到Output1可进行读取，实际客户可以通过输出域取收银机号、收银员号
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string CashierNum;
            /// <summary>
            /// 长二维码支付串
            /// 格式：an37
            /// pos不解析此域，此域会直接传递到扫码盒，用于解决扫码枪解析长的条码问题
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 38)]
            public string LongQRPay;
            /// <summary>
            /// 优惠券码
            /// 格式：an37
            /// pos不进行解析，此域直接传递扫码盒进行解析
            /// 仅用于二维码类交易
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 38)]
            public string CouponNum;
            /// <summary>
            /// 平台ID
            /// 格式：n04
            /// 客户无此域可以为空
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
            public string PlatID;
            /// <summary>
            /// 商户订单号
            /// 格式：an30
            /// 可空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string MerOrderID;
        }


        /// <summary>
        /// Filled by the native call through the ref parameter, field by field in this sequential,
        /// byte-packed layout. Only rspCode and RspMessage are read afterwards, for the success
        /// test and the logged and returned messages.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi,Pack = 1)]
        public struct OutputStruct
        {
            /// <summary>
            /// 交易类型
            /// 格式：n3
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string transType;
            /// <summary>
            /// 响应码
            /// 格式：n2
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string rspCode;
            /// <summary>
            /// 响应码描述
            /// 格式：ans30
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string RspMessage;
            /// <summary>
            /// 商户号
            /// 格式：an25
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
            public string merchantNum;
            /// <summary>
            /// 终端号
            /// 格式：an8
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
            public string terminalNum;
            /// <summary>
            /// 广电商户的中文名称
            /// 格式：an60
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 61)]
            public string MerchantNameCH;
            /// <summary>
            /// 广电商户的英文名称
            /// 格式：an60
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 61)]
            public string MerchantNameEN;
            /// <summary>
            /// 发卡行代码
            /// 格式：ans…20
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
            public string AcquirerCode;
            /// <summary>
            /// 收单行代码
            /// 格式：ans…30
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string Issuer;
            /// <summary>
            /// 网络信息码
            /// 格式：an16
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
            public string PosCenter;
            /// <summary>
            /// 主账号
            /// 格式：an30
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string CardNum;
            /// <summary>
            /// 柜员号
            /// 格式：n6
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
            public string OperID;
            /// <summary>
            /// 原交易交易类型
            /// 格式：n3
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
            public string OldTranType;
            /// <summary>
            /// 卡片有效期
            /// 格式：n4
            /// 可返空空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
            public string expDate;
            /// <summary>
            /// 批次号
            /// 格式：n6
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
            public string batchNum;
            /// <summary>
            /// 凭证号
            /// 格式：n6
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
            public string posTraceNum;
            /// <summary>
            /// POS系统传输时间
            /// 格式：n12
            /// 必返
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
            public string TransDateTime;
            /// <summary>
            /// 授权号
            /// 格式：an6
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
            public string AuthorNum;
            /// <summary>
            /// 交易流水号
            /// 格式：n6
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string HostTrace;
            /// <summary>
            /// 交易金额
            /// 格式：n12
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string TransAmount;
            /// <summary>
            /// 小费金额
            /// 格式：n12
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string TipsAmount;
            /// <summary>
            /// 交易总金额
            /// 格式：n12
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string SumAmount;
            /// <summary>
            /// 总应退金额，实际金额已经减去优惠金额
            /// 格式：n12
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string TotalAmount;
            /// <summary>
            /// 2磁道等效数据
            /// 格式：an6
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
            public string ForeignCardCPCode;
            /// <summary>
            /// 卡上现有余额
            /// 格式：n12
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string CardHoldAmount;
            /// <summary>
            /// 离线交易标志,Y：代表离线交易 其他：无离线交易
            /// 格式：an1
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string OfflineFlag;
            /// <summary>
            /// 收银机号
            /// 格式：an6
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string CashPcNum;
            /// <summary>
            /// 收银员号
            /// 格式：an6
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string CashierNum;
            /// <summary>
            /// 系统流水号
            /// 格式：an30
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string CashTraceNum;
            /// <summary>
            /// 交易名称
            /// 格式：an6
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string TransName;
            /// <summary>
            /// 原交易总金额
            /// 格式：n12
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string OriginalAmount;
            /// <summary>
            /// 优惠总金额
            /// 格式：n12
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
            public string DiscountAmount;
            /// <summary>
            /// 公共二维码
            /// 格式：x1…50
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string PublicQRCode;
            /// <summary>
            /// 订单号
            /// 格式：an30
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
            public string OrderCode;
            /// <summary>
            /// 结算汇总信息，目前无使用
            /// 可返空
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 101)]
            public string Sigfre;
            /// <summary>
            /// 电子签名网卡系统数据（预留）
            /// 格式：x1…500
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string ESignData;
            /// <summary>
            /// 备注信息 Input1.Remark输入的是什么，此字段就返回的是什么
            /// 格式：ans…999
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1000)]
            public string Remark;
            /// <summary>
            /// 二维码类交易返回类型
            /// W1，主扫码返回 软件需要重新调用外部盒子进行显码扫码
            /// W2，被扫码返回  软件需要重新调用外部盒子进行显码被扫
            /// W3，返回二维码数据，但不需要软件继续调用     解决网银条码方式问题
            /// 非二维码则填充空即可，读取方式：Km_CreUnion.Output.value["QrType"]
            /// 格式：ans…2
            /// 可返空
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string QrType;

        }










        //签到,签退
        //很重要: 
        //int posInterface(char *request, char *response)
        //第一个参数是输入结构体对应的字符串，这里是拼接的字符串，不是真正意义的结构体
        //第二个参数是输出结构体对应的字符串，这里是拼接的字符串，不是真正意义的结构体
        //所以POS以前的拼接逻辑，拼接顺序，都不要变化
        [DllImport("KeeperClient.dll", EntryPoint = "MisPosInterface", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int MisPosInterface(StringBuilder request, ref OutputStruct response);
        /// <summary>
        /// Balance inquiry, sent as type "04". All original-transaction slots are blank and only
        /// amount, trace, cashier-machine and operator slots carry data; no receipt path is set.
        /// </summary>
        public override int UnionPay_Balance(Km_UnionPayParm auo_param)
        {
            _auo_param = auo_param;
            //=======(开始)交易指令=================================================================
            long rs = 0;
            // The default is fifteen zeros. The Substring below needs at least 12 characters; a
            // shorter merid throws ArgumentOutOfRangeException, which is outside the try block and
            // reaches the caller.
            string company = Ini.ReadString("UNIONPAY", "merid", "000000000000000");
            // Keeps the last 12 characters: the default 000000000000000 becomes 000000000000, and
            // a 15-character id loses its first three.
            string fintePay = company.Substring(company.Length - 12);

            string headstr_str = "";
            string total_amt = "";
            string operid_str = "";
            string authid_str = "";
            // Trace value: 12 merchant characters + 14-character timestamp + RandomStr(4) + one
            // space = 31, the CashTraceNum width. A RandomStr result of any other length would
            // shift every slot after it.
            headstr_str = fintePay + DateTime.Now.ToString("yyyyMMddHHmmss") + RandomStr(4) + " ";

            // Converts to cents, e.g. SaleMoney 12.34 gives 1234. Convert.ToInt32 rounds any
            // fraction of a cent that remains and throws OverflowException beyond the int range,
            // outside the try block.
            int _money = Convert.ToInt32(_auo_param.SaleMoney * 100);
            // Zero-padded to 12 digits, so 1234 becomes "000000001234". The trailing space
            // completes the 13-wide amount slot.
            total_amt = _money.ToString("000000000000") + " ";

            // CashNo is left-justified in 16 characters for the CashPcNum slot. A value longer
            // than 16 makes the pad count negative and new string throws; a null CashNo throws on
            // Length. Either happens before the terminal is called.
            operid_str = _auo_param.CashNo+new string(' ', 16 - _auo_param.CashNo.Length);
            // The operator number fills the CashierNum slot, padded and bounded the same way as
            // CashNo.
            authid_str = _auo_param.OperNo + new string(' ', 16 - _auo_param.OperNo.Length);

            // "04 " (3) + amount (13) + 10 blanks for InstallmentTimes and oldAuthNo + 357 blanks
            // for oldPostrace through MerchantNameEN + trace (31) + CashNo (16) + OperNo (16) +
            // 112 blanks for LongQRPay, CouponNum, PlatID and MerOrderID = 558 characters.
            System.Text.StringBuilder request = new System.Text.StringBuilder("04" + " " + total_amt
                                        + new string(' ', 10) + new string(' ', 357) + headstr_str 
                                        + operid_str + authid_str + new string(' ', 112));
            // Starts with every string field null; the native call overwrites it.
            OutputStruct response = new OutputStruct();
            try
            {
                //输出日志
                Km_Log.WriteLog("G2.UnionPay_Balance 传入参数:" + request.ToString());                //交易请求
                // rs is only logged. Success is decided by rspCode alone.
                rs = MisPosInterface(request, ref response);
                Km_Log.WriteLog("G2.UnionPay_Balance 传出参数：[" + response.rspCode + "],描述" + response.RspMessage);
                // Any rspCode other than exactly "00", including null or empty, is a failure. The
                // terminal's RspMessage is appended to msg and -1 is returned.
                if (response.rspCode != "00")
                {
                    Km_Log.WriteLog("查余额失败：[" + response.rspCode + "],描述" + response.RspMessage + "!---[" + rs.ToString() + "]");
                    _auo_param.msg = ("查余额失败" + response.RspMessage);
                    return -1;
                }
                else
                {
                    Km_Log.WriteLog("查余额成功!---[" + rs.ToString() + "]");
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised inside the try, such as a missing DLL or entry point or a
                // marshalling error, become a "提示:" message and -1 instead of propagating.
                string sErrorString = "UnionPay_Balance 返回查询余额数据异常:" + ex.Message.ToString();
                Km_Log.WriteLog("UnionPay", sErrorString);
                _auo_param.msg = ("提示:" + sErrorString);
                return -1;
            }

            // Unlike the receipt-producing operations, this sets no PrintFile.
            _auo_param.msg = ("查询余额成功!");
            return 1;
        }


        /// <summary>
        /// 调用接口_撤销
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Recall(Km_UnionPayParm auo_param)
        {
            // Void: asks for the original serial number, sends type "02" with it, and on success
            // reports the receipt file.
            _auo_param = auo_param;
            long rs = 0;

            //输入打印流水号
            Km_UnionRetMemoBankForm_new o = new Km_UnionRetMemoBankForm_new(_auo_param, "原交易流水号_6/", "");
            // The dialog is modal. An empty OrgSerialNo afterwards counts as a cancel and returns
            // -1 before any request is built.
            o.ShowDialog();
            if (o.OrgSerialNo == "")
            {
                _auo_param.msg = ("取消银联卡消费操作");
                return -1;
            }

            //=======(开始)交易指令=================================================================
            string company = Ini.ReadString("UNIONPAY", "merid", "000000000000000");




            // Right-padded with zeros to six characters, so "123" becomes "123000". More than six
            // characters makes the pad count negative and throws outside the try block.
            string OrgSerialNo = o.OrgSerialNo + new string('0', 6 - o.OrgSerialNo.Length); //原交易系统跟踪号ANS6
            // Same 12-character merchant prefix as in the balance request, with the same
            // minimum-length rule.
            string fintePay = company.Substring(company.Length - 12);

            string headstr_str = "";

            string total_amt = "";
            string operid_str = "";
            string authid_str = "";

            headstr_str = fintePay + DateTime.Now.ToString("yyyyMMddHHmmss") + RandomStr(4) + " ";

            // Converts to cents with the same rounding and overflow behaviour as the balance
            // request.
            int _money = Convert.ToInt32(_auo_param.SaleMoney * 100);
            // As in the balance request, this amount is followed by a space. That fills the
            // 13-character transAmount field: 12 digits plus the separator.
            total_amt = _money.ToString("000000000000") + " ";
            // CashNo and OperNo are padded to 16 each, as in the balance request; values over 16
            // throw.
            operid_str = _auo_param.CashNo + new string(' ', 16 - _auo_param.CashNo.Length);
            authid_str = _auo_param.OperNo + new string(' ', 16 - _auo_param.OperNo.Length);

            // Same 558-character frame as the balance request, except the first 367 characters
            // after the amount are 3 blanks + 6-character serial + 358 blanks (3 + 6 + 358 = 10 +
            // 357). The serial therefore sits in the first six positions of the oldAuthNo slot.
            System.Text.StringBuilder request = new System.Text.StringBuilder("02" + " " + total_amt 
                                     + new string(' ', 3) + OrgSerialNo + new string(' ', 358) +headstr_str 
                                     + operid_str + authid_str + new string(' ', 112));

            OutputStruct response = new OutputStruct();
            try
            {
                //输出日志
                Km_Log.WriteLog("G2.UnionPay_Recall 传入参数:" + request.ToString());                //交易请求
                // The StringBuilder goes out as a character buffer, and the response struct is
                // written back by reference.
                rs = MisPosInterface(request, ref response);
                Km_Log.WriteLog("G2.UnionPay_Recall 传出参数：[" + response.rspCode + "],描述" + response.RspMessage);
                // Same "00" success rule as the other operations; rs appears only in the log.
                if (response.rspCode != "00")
                {
                    Km_Log.WriteLog("撤消失败：[" + response.rspCode + "],描述" + response.RspMessage + "!---[" + rs.ToString() + "]");
                    _auo_param.msg = ("撤消失败" + response.RspMessage);
                    return -1;
                }
                else
                {
                    Km_Log.WriteLog("撤消成功!---[" + rs.ToString() + "]");
                }
            }
            catch (Exception ex)
            {
                string sErrorString = "UnionPay_Recall 返回撤消数据异常:" + ex.Message.ToString();
                // Errors from the native call are reported through msg and -1, not thrown.
                Km_Log.WriteLog("UnionPay", sErrorString);
                _auo_param.msg = ("提示:" + sErrorString);
                return -1;
            }
            // The path is assigned even when the file is missing; the absence is only logged.
            // Callers can therefore get a PrintFile that does not exist, and success is still
            // returned.
            string PrintFile = _auo_param.AppDir + "\\xyprint.txt";
            if (!File.Exists(PrintFile))
            {
                Km_Log.WriteLog("打印文件" + PrintFile + "不存在!");
            }
            _auo_param.PrintFile = PrintFile;

            _auo_param.msg = ("撤消成功!");
            return 1;
        }

        /// <summary>
        /// 调用接口_重打印
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Reprint(Km_UnionPayParm auo_param)
        {
            // Reprint: same dialog, padding and 558-character frame as the void, with type "61".
            _auo_param = auo_param;
            // Set before the form is built, so the parameter object already carries this RetType
            // when it is handed to the dialog.
            _auo_param.RetType = "重打印";
            long rs = 0;
            //输入打印流水号
            Km_UnionRetMemoBankForm_new o = new Km_UnionRetMemoBankForm_new(_auo_param, "原交易流水号_6", "");
            o.ShowDialog();
            // An empty serial from the dialog cancels with -1, as in the void.
            if (o.OrgSerialNo == "")
            {
                _auo_param.msg = ("取消银联卡重打印操作");
                return -1;
            }

            //=======(开始)交易指令=================================================================
            string company = Ini.ReadString("UNIONPAY", "merid", "000000000000000");

            
            // Zero-padded on the right to six characters ("45" gives "450000"). Longer input
            // throws before any call.
            string OrgSerialNo = o.OrgSerialNo + new string('0', 6 - o.OrgSerialNo.Length); //原交易系统跟踪号ANS6
            string fintePay = company.Substring(company.Length - 12);

            string headstr_str = "";

            string total_amt = "";
            string operid_str = "";
            string authid_str = "";

            headstr_str = fintePay + DateTime.Now.ToString("yyyyMMddHHmmss") + RandomStr(4) + " ";

            // Cents conversion as in the other requests. The amount slot is filled even though
            // this operation only reprints.
            int _money = Convert.ToInt32(_auo_param.SaleMoney * 100);
            total_amt = _money.ToString("000000000000") + " ";
            operid_str = _auo_param.CashNo + new string(' ', 16 - _auo_param.CashNo.Length);
            authid_str = _auo_param.OperNo + new string(' ', 16 - _auo_param.OperNo.Length);


            // Identical slot layout to the void request; only the leading type code differs.
            System.Text.StringBuilder request = new System.Text.StringBuilder("61" + " " + total_amt 
                                     + new string(' ', 3) + OrgSerialNo + new string(' ', 358) + headstr_str 
                                     + operid_str + authid_str + new string(' ', 112));

            OutputStruct response = new OutputStruct();
            try
            {
                //输出日志
                Km_Log.WriteLog("G2.UnionPay_Reprint 传入参数:" + request.ToString());                //交易请求
                // Same native call and response handling as the other operations.
                rs = MisPosInterface(request, ref response);
                Km_Log.WriteLog("G2.UnionPay_Reprint 传出参数：[" + response.rspCode + "],描述" + response.RspMessage);
                if (response.rspCode != "00")
                {
                    Km_Log.WriteLog("重打印失败：[" + response.rspCode + "],描述" + response.RspMessage + "!---[" + rs.ToString() + "]");
                    _auo_param.msg = ("重打印失败" + response.RspMessage);
                    return -1;
                }
                else
                {
                    Km_Log.WriteLog("重打印成功!---[" + rs.ToString() + "]");
                }
            }
            catch (Exception ex)
            {
                string sErrorString = "UnionPay_Reprint 返回重打印数据异常:" + ex.Message.ToString();
                Km_Log.WriteLog("UnionPay", sErrorString);
                _auo_param.msg = ("提示:" + sErrorString);
                return -1;
            }

            // The receipt path is handed back whether or not the file exists; a missing file only
            // produces a log line.
            string PrintFile = _auo_param.AppDir + "\\xyprint.txt";
            if (!File.Exists(PrintFile))
            {
                Km_Log.WriteLog("打印文件" + PrintFile + "不存在!");
            }
            _auo_param.PrintFile = PrintFile;

            _auo_param.msg = ("重打印成功!");
            return 1;
        }

        /// <summary>
        /// 调用接口_退货
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Return(Km_UnionPayParm auo_param)
        {
            // Refund along one of two paths chosen by the payment-way dialog. The mobile-pay path
            // sends type "94" with the original pay code in the last slot. The bank-card path
            // sends type "03" with the original serial and authorization number.
            _auo_param = auo_param;
            long rs = 0;

                string subcardno_checkno = ""; //会员卡号
                string paycode = ""; //微信支付宝原交易号
                string fundstr = ""; //支付类型
                string oldserialno = ""; //原系统跟踪号
                string oldauthid = ""; //原授权号
                string refno_str = "";
                string headstr_str = "";

                // Read before the branch. Both paths take the last 12 characters of it, so a merid
                // shorter than 12 throws.
                string company = Ini.ReadString("UNIONPAY", "merid", "000000000000000");

                //如果开启了微信支付宝则弹出支付方式选择界面，若为0则弹出银行界面，不为0则函数继续
                if (int.Parse(_auo_param.MobilePay) >= 2)
                {
                    // Only reached when MobilePay parses to 2 or more. int.Parse throws on
                    // non-numeric text outside any try block. Below 2, subcardno_checkno stays
                    // empty and the bank-card path runs.
                    var wb = new Km_UnionPayway(_auo_param);
                    wb.ShowDialog();
                    subcardno_checkno = wb.Returns;
                }

                // Only this exact dialog text selects the mobile-pay path. Any other result,
                // including empty, falls to the bank-card path.
                if (subcardno_checkno == "微信支付宝(F2)")
                {
                    // Collects the original pay code. An empty result cancels with -1.
                    var wb = new Km_UnionPaywayInfo("W1");
                    wb.ShowDialog();
                    paycode = wb.Returns;
                    if (paycode == "")
                    {
                        _auo_param.msg = ("取消微信支付宝退货操作");
                        return -1;
                    }
                    // Two-character type code plus a space fills the 3-wide transType slot.
                    fundstr = "94" + " ";
                    // Pay code padded to 31 for the MerOrderID slot at the end of the request. A
                    // code longer than 31 throws outside the try.
                    refno_str = paycode + new string(' ', 31 - paycode.Length); //原本系统参考号ANS31

                    string fintePay = company.Substring(company.Length - 12);

                    // On this path oldserialno and oldauthid stay empty, so their slots are padded
                    // to pure blanks below.
                    headstr_str = fintePay + DateTime.Now.ToString("yyyyMMddHHmmss") + RandomStr(4) + " ";
                }
                else
                {
                    // RetType is set only on the bank-card path, before the parameter is given to
                    // the dialog.
                    _auo_param.RetType = "退货";
                    var wb = new Km_UnionRetMemoBankForm_new(_auo_param, "原交易参考号_12/原交易日期_4/", "");
                    wb.ShowDialog();
                    // Cancel is detected from Returns, while the values actually sent come from
                    // OrgSerialNo and OrgAuthId.
                    if (wb.Returns == "")
                    {
                        _auo_param.msg = ("取消银行卡退货操作");
                        return -1;
                    }
                    oldserialno = wb.OrgSerialNo; //原系统跟踪号 ANS13
                    oldauthid = wb.OrgAuthId; //原授权号ANS5

                    fundstr = "03" + " ";

                    string fintePay = company.Substring(company.Length - 12);

                    // The same generated 31-character trace fills both the CashTraceNum slot and
                    // the trailing MerOrderID slot on this path.
                    refno_str = fintePay + DateTime.Now.ToString("yyyyMMddHHmmss") + RandomStr(4) + " ";
                    headstr_str = refno_str;

                }

                //=======(开始)交易指令=================================================================
                string OrgSerialNo = oldserialno + new string(' ', 13 - oldserialno.Length); //原交易系统跟踪号ANS13
                // Serial right-padded with spaces to 13 and authorization number to 5. A longer
                // value from the dialog makes the pad count negative and throws before the call.
                string OrgAuthNo = oldauthid + new string(' ', 5 - oldauthid.Length); //原交易授权号ANS5


                // Cents, zero-padded to 12 plus a space, as in the other requests.
                int _money1 = Convert.ToInt32(_auo_param.SaleMoney * 100);
                string total_money = _money1.ToString("000000000000") + " ";
                string operid = _auo_param.CashNo + new string(' ', 16 - _auo_param.CashNo.Length);
                string authid = _auo_param.OperNo + new string(' ', 16 - _auo_param.OperNo.Length);
                // 3 + 13 + 10 blanks + serial 13 + auth 5 + 339 blanks + trace 31 + 16 + 16 + 81
                // blanks + refno 31 = 558. The 10 + 13 + 5 + 339 run covers the same 367 positions
                // as elsewhere. The 81 blanks cover LongQRPay, CouponNum and PlatID, so refno_str
                // lands in MerOrderID.
                string request2 = fundstr + total_money + new string(' ', 10) + OrgSerialNo + OrgAuthNo + new string(' ', 339) 
                                + headstr_str + operid + authid + new string(' ', 81) +  refno_str;

                System.Text.StringBuilder request = new System.Text.StringBuilder(request2);

                OutputStruct response = new OutputStruct();
                try
                {
                    //输出日志
                    Km_Log.WriteLog("G2.UnionPay_Return 传入参数:" + request.ToString());                //交易请求
                    // The native call writes into response; only rspCode decides the outcome
                    // below.
                    rs = MisPosInterface(request, ref response);
                    Km_Log.WriteLog("G2.UnionPay_Return 传出参数：[" + response.rspCode + "],描述" + response.RspMessage);
                    if (response.rspCode != "00")
                    {
                        Km_Log.WriteLog("退货失败：[" + response.rspCode + "],描述" + response.RspMessage + "!---[" + rs.ToString() + "]");
                        _auo_param.msg = ("退货失败" + response.RspMessage);
                        return -1;
                    }
                    else
                    {
                        Km_Log.WriteLog("退货成功!---[" + rs.ToString() + "]");
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the call become a message and -1. Failures in building the
                    // request above are not caught here.
                    string sErrorString = "UnionPay_Return 返回退货数据异常:" + ex.Message.ToString();
                    Km_Log.WriteLog("UnionPay", sErrorString);
                    _auo_param.msg = ("提示:" + sErrorString);
                    return -1;
                }
                // As in the other receipt-producing operations, a missing file is logged but the
                // path is still returned with success.
                string PrintFile = _auo_param.AppDir + "\\xyprint.txt";
                if (!File.Exists(PrintFile))
                {
                    Km_Log.WriteLog("打印文件" + PrintFile + "不存在!");
                }
                _auo_param.PrintFile = PrintFile;

                _auo_param.msg = ("退货成功!");
                return 1;
        }

        /// <summary>
        /// 调用接口_消费
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Sale(Km_UnionPayParm auo_param)
        {
            // Sale: type "92" on the mobile-pay path or "01" for cards. On the mobile-pay path the
            // scanned code travels in the LongQRPay slot.
            _auo_param = auo_param;
            long rs = 0;


            //如果开启了微信支付宝则弹出支付方式选择界面，不为0则函数继续
            string subcardno_checkno = "";//会员卡号
            string authid = ""; //会员标志
            // int.Parse throws on non-numeric MobilePay before anything is sent. Below 2 no dialog
            // appears and the card path is taken.
            if (int.Parse(_auo_param.MobilePay) >= 2)
            {
                var wb = new Km_UnionPayway(_auo_param);
                wb.ShowDialog();
                subcardno_checkno = wb.Returns;
            }


            //如果主扫则弹出扫描内容界面，如果为被扫则弹出截图界面，另外关闭支付方式选择界面
            string fundstr = "";//支付类型
            // Exact text match; anything else, including a closed dialog's empty result, selects
            // the card type "01".
            if (subcardno_checkno == "微信支付宝(F2)")
            {
                // Collects the payment code. An empty result cancels with -1, so a mobile-pay sale
                // is never sent without a code.
                var wb = new Km_UnionPaywayInfo("W");
                wb.ShowDialog();
                authid = wb.Returns;
                if (authid == "")
                {
                    _auo_param.msg = ("取消微信支付宝消费操作");
                    return -1;
                }
                fundstr = "92" + " ";
            }
            else
            {
                fundstr = "01" + " ";
            }

            //=======(开始)交易指令=================================================================


            string company = Ini.ReadString("UNIONPAY", "merid", "000000000000000");

            // Last 12 characters of merid; fewer than 12 throws.
            string fintePay = company.Substring(company.Length - 12);

            string headstr_str = "";

            string total_amt = "";
            string operid_str = "";
            string authid_str = "";
            string UserName_str = "";
            string paycode_str = "";

            headstr_str = fintePay + DateTime.Now.ToString("yyyyMMddHHmmss") + RandomStr(4) + " ";
            // The same 31-character value is sent twice: in the CashTraceNum slot and again in the
            // final MerOrderID slot.
            UserName_str = headstr_str;
            // Padded to 38 for LongQRPay. On the card path authid is empty, so the slot is 38
            // blanks; a code over 38 characters throws outside the try.
            paycode_str = authid + new string(' ', 38 - authid.Length);

            // Cents conversion; e.g. 5.00 gives 500 and "000000000500 ".
            int _money = Convert.ToInt32(_auo_param.SaleMoney * 100);
            total_amt = _money.ToString("000000000000") + " ";
            operid_str = _auo_param.CashNo + new string(' ', 16 - _auo_param.CashNo.Length);
            authid_str = _auo_param.OperNo + new string(' ', 16 - _auo_param.OperNo.Length);


            // 3 + 13 + 367 blanks + trace 31 + CashNo 16 + OperNo 16 + code 38 + 43 blanks for
            // CouponNum 38 and PlatID 5 + trace 31 = 558.
            System.Text.StringBuilder request = new System.Text.StringBuilder(fundstr + total_amt + new string(' ', 367) 
                                      + UserName_str + operid_str + authid_str + paycode_str + new string(' ', 43) + headstr_str);


            OutputStruct response = new OutputStruct();
            try
            {
                //输出日志
                Km_Log.WriteLog("G2.UnionPay_Sale 传入参数:" + request.ToString());                //交易请求
                // rs is kept only for the log lines below.
                rs = MisPosInterface(request, ref response);
                Km_Log.WriteLog("G2.UnionPay_Sale 传出参数：[" + response.rspCode + "],描述" + response.RspMessage);
                if (response.rspCode != "00")
                {
                    Km_Log.WriteLog("消费失败：[" + response.rspCode + "],描述" + response.RspMessage + "!---[" + rs.ToString() + "]");
                    _auo_param.msg = ("消费失败" + response.RspMessage);
                    return -1;
                }
                else
                {
                    Km_Log.WriteLog("消费成功!---[" + rs.ToString() + "]");
                }
            }
            catch (Exception ex)
            {
                string sErrorString = "UnionPay_Sale 返回消费数据异常:" + ex.Message.ToString();
                Km_Log.WriteLog("UnionPay", sErrorString);
                _auo_param.msg = ("提示:" + sErrorString);
                return -1;
            }
            // Receipt path assigned regardless of whether the file exists.
            string PrintFile = _auo_param.AppDir + "\\xyprint.txt";
            if (!File.Exists(PrintFile))
            {
                Km_Log.WriteLog("打印文件" + PrintFile + "不存在!");
            }
            _auo_param.PrintFile = PrintFile;

            _auo_param.msg = ("消费成功!");
            return 1;
        }

        /// <summary>
        /// 调用接口_结算
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Settle(Km_UnionPayParm auo_param)
        {
            // Settlement, sent as type "52". Reads no ini value and sends no trace, so the request
            // carries only amount, CashNo and OperNo.
            _auo_param = auo_param;
            long rs = 0;
            //=======(开始)交易指令=================================================================

            string total_amt = "";
            string operid_str = "";
            string authid_str = "";

            // SaleMoney is still converted and sent in the amount slot, with the same rounding and
            // overflow rules.
            int _money = Convert.ToInt32(_auo_param.SaleMoney * 100);
            total_amt = _money.ToString("000000000000") + " ";
            operid_str = _auo_param.CashNo + new string(' ', 16 - _auo_param.CashNo.Length);
            authid_str = _auo_param.OperNo + new string(' ', 16 - _auo_param.OperNo.Length);

            // 3 + 13 + 398 blanks + 16 + 16 + 112 blanks = 558. The 398 blanks are the 10 + 357 +
            // 31 positions that other requests use for original data and the trace, so
            // CashTraceNum is blank here.
            System.Text.StringBuilder request = new System.Text.StringBuilder("52" + " " + total_amt + new string(' ', 398) + operid_str + authid_str + new string(' ', 112));

            OutputStruct response = new OutputStruct();
            try
            {
                //输出日志
                Km_Log.WriteLog("G2.UnionPay_Settle 传入参数:" + request.ToString());                //交易请求
                // Same call and "00" test as the other operations.
                rs = MisPosInterface(request, ref response);
                Km_Log.WriteLog("G2.UnionPay_Settle 传出参数：[" + response.rspCode + "],描述" + response.RspMessage);
                if (response.rspCode != "00")
                {
                    Km_Log.WriteLog("结算失败：[" + response.rspCode + "],描述" + response.RspMessage + "!---[" + rs.ToString() + "]");
                    _auo_param.msg = ("结算失败" + response.RspMessage);
                    return -1;
                }
                else
                {
                    Km_Log.WriteLog("结算成功!---[" + rs.ToString() + "]");
                }
            }
            catch (Exception ex)
            {
                string sErrorString = "UnionPay_Settle 返回结算数据异常:" + ex.Message.ToString();
                Km_Log.WriteLog("UnionPay", sErrorString);
                _auo_param.msg = ("提示:" + sErrorString);
                return -1;
            }
            // Receipt path assigned even if the file is missing; only a log line records its
            // absence.
            string PrintFile = _auo_param.AppDir + "\\xyprint.txt";
            if (!File.Exists(PrintFile))
            {
                Km_Log.WriteLog("打印文件" + PrintFile + "不存在!");
            }
            _auo_param.PrintFile = PrintFile;

            _auo_param.msg = ("结算成功!");
            return 1;
        }



        /// <summary>
        /// 调用接口_签到
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Signin(Km_UnionPayParm auo_param)
        {
            //=======(开始)交易指令=================================================================
            _auo_param = auo_param;
            // Sign-in, sent as type "51", in the same frame as settlement. Like the balance
            // inquiry, it sets no PrintFile.
            long rs = 0;

            string total_amt = "";
            string operid_str = "";
            string authid_str = "";

            int _money = Convert.ToInt32(_auo_param.SaleMoney * 100);
            // No trailing space here. The request inserts it separately, so the amount slot is
            // still 13 characters.
            total_amt = _money.ToString("000000000000");
            operid_str = _auo_param.CashNo + new string(' ', 16 - _auo_param.CashNo.Length);
            authid_str = _auo_param.OperNo + new string(' ', 16 - _auo_param.OperNo.Length);


            // 3 + 12 digits + 1 space + 398 blanks + 16 + 16 + 112 blanks = 558, the same
            // positions as the settlement request.
            System.Text.StringBuilder request = new System.Text.StringBuilder("51" + " " + total_amt + " " 
                                + new string(' ', 398) + operid_str + authid_str + new string(' ', 112));

            OutputStruct response = new OutputStruct();
            try
            {
                //输出日志
                Km_Log.WriteLog("G2.UnionPay_Signin 传入参数:" + request.ToString());                //交易请求
                // Native result kept only for logging.
                rs = MisPosInterface(request, ref response);
                Km_Log.WriteLog("G2.UnionPay_Signin 传出参数：[" + response.rspCode + "],描述" + response.RspMessage);
                if (response.rspCode != "00")
                {
                    Km_Log.WriteLog("签到失败：[" + response.rspCode + "],描述" + response.RspMessage + "!---[" + rs.ToString() + "]");
                    _auo_param.msg = ("签到失败" + response.RspMessage);
                    return -1;
                }
                else
                {
                    Km_Log.WriteLog("签到成功!---[" + rs.ToString() + "]");
                }

            }
            catch (Exception ex)
            {
                // Errors from the native call become a "提示:" message and -1, as in every other
                // operation.
                string sErrorString = "UnionPay_Signin 返回签到数据异常:" + ex.Message.ToString();
                Km_Log.WriteLog("UnionPay", sErrorString);
                _auo_param.msg = ("提示:" + sErrorString);
                return -1;
            }
            _auo_param.msg = ("签到成功!");
            return 1;
        }
    }

}
