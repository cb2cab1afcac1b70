/*
 * Data holders passed between the host program and the payment interfaces. Km_UnionPayParm carries
 * one trade's inputs and receives its result fields. Km_UnionPayStrParm holds host-level string
 * settings. PayParameter carries one order's state from the detail call through each search call.
 * Km_UnionPayClass reads and writes Km_UnionPayParm through its UnionPayParm field. Search_Main
 * sets TryCount and PayType on PayParameter and reads its SearchTick and OrderNo.
 */
namespace talmenex
{
    /// <summary>
    /// 交易参数（主程序传入，结果由接口写回）
    /// </summary>
    public class Km_UnionPayParm
    {
        /// <summary>交易金额（元）</summary>
        public double SaleMoney = 0;
        /// <summary>返回信息</summary>
        public string msg = "";
        /// <summary>银行卡号/交易单号</summary>
        public string CardNo = "";
        /// <summary>支付方式说明</summary>
        public string PayMemo = "";
        /// <summary>操作员号</summary>
        public string OperNo = "";
        /// <summary>收银机号</summary>
        public string CashNo = "";
        /// <summary>付款码（主程序已取得时传入）</summary>
        public string AuthCode = "";
        /// <summary>退货类型</summary>
        public string RetType = "";
        /// <summary>签购单文件</summary>
        public string PrintFile = "";
        /// <summary>程序目录</summary>
        public string AppDir = "";
        /// <summary>流水号</summary>
        public string FlowNo = "";
        /// <summary>卡号/交易标识</summary>
        public string CardId = "";
        /// <summary>授权级别</summary>
        public string MobilePay = "0";
        /// <summary>商品编码（逗号分隔）</summary>
        public string ItemNo = "";
        /// <summary>商品名称（逗号分隔）</summary>
        public string ItemName = "";
        /// <summary>商品单价（逗号分隔）</summary>
        public string SalePrice = "";
        /// <summary>商品数量（逗号分隔）</summary>
        public string SaleQty = "";
    }

    /// <summary>
    /// 主程序字符参数
    /// </summary>
    public class Km_UnionPayStrParm
    {
        /// <summary>接口名称</summary>
        public string GmcTypeName = "";
        /// <summary>CS/BS</summary>
        public string SystemType = "CS";
        public string SourceWay = "";
        /// <summary>
        /// PayVerb fills CustId and StoreCode before calling KmCheckBnk.GetCheckFlag. SourceWay is
        /// not read anywhere in this code.
        /// </summary>
        public string CustId = "";
        public string StoreCode = "";
    }

    /// <summary>
    /// 交易过程参数（Detail 与 Search 之间传递）
    /// </summary>
    public class PayParameter
    {
        /// <summary>交易订单号</summary>
        public string OrderNo = "";
        /// <summary>交易类型</summary>
        public Km_UnionPayClass.NumPayType PayType = Km_UnionPayClass.NumPayType.Pay;
        /// <summary>
        /// Free-form slots that the base flow in Km_UnionPayClass never reads or writes.
        /// </summary>
        public string ext1 = "";
        public string ext2 = "";
        /// <summary>查询次数</summary>
        public int TryCount = 0;
        /// <summary>交易日期</summary>
        public string OrderDate = "";
        /// <summary>付款码类型</summary>
        public string CodeType = "";
        /// <summary>查询间隔（秒），0 取默认</summary>
        public int SearchTick = 0;
    }
}
