namespace talmenex.Km_UnionPayAll
{
	/// <summary>
	/// gj_return:实体类
	/// </summary>
	public class gj_return
	{
		/// <summary>
		/// Every field is a string, so amounts and times stay exactly as the gateway sent them.
		/// Code that checks the signature can then use the original text, and parsing to numbers or
		/// dates is left to the caller. The parameterless constructor leaves every property null
		/// until it is filled from a reply, so a field the reply lacks stays null and is never an
		/// empty string or zero.
		/// </summary>
		public gj_return()
		{}
		#region Model
        /// <summary>
        /// 接口名称
        /// </summary>
        public string service { get; set; }
        /// <summary>
        /// 商户系统订单号
        /// </summary>
        public string orderid { get; set; }
        /// <summary>
        /// 卡友交易流水号
        /// </summary>
        public string trade_no { get; set; }
        /// <summary>
        /// 支付金额(支付实际支付的金额)
        /// </summary>
        public string paymoney { get; set; }
        /// <summary>
        /// 落地待付金额（如果是200锁汇支付方式的话，显示落地所需支付的真实金额）
        /// </summary>
        public string pri_paymoney { get; set; }
        /// <summary>
        /// 商家实收金额
        /// </summary>
        public string receipt_amount { get; set; }
        /// <summary>
        /// 用户实付金额
        /// </summary>
        public string buyer_pay_amount { get; set; }
        /// <summary>
        /// 使用支付宝的积分优惠的金额
        /// </summary>
        public string point_amount { get; set; }
        /// <summary>
        /// 订单支付时间
        /// </summary>
        public string paytime { get; set; }
        /// <summary>
        /// 支付状态
        /// </summary>
        public string paystatus { get; set; }
        /// <summary>
        /// 订单生成时间
        /// </summary>
        public string order_time { get; set; }
        /// <summary>
        /// 商户的订单号
        /// </summary>
        public string mch_orderid { get; set; }
        /// <summary>
        /// 退款总金额
        /// </summary>
        public string refundmoney { get; set; }
        /// <summary>
        /// 返回信息
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// 请求处理是否成功
        /// </summary>
        public string status { get; set; }
        /// <summary>
        /// 签名方式
        /// </summary>
        public string sign_type { get; set; }
        /// <summary>
        /// 签名
        /// </summary>
        public string sign { get; set; }
		#endregion Model

	}
}
