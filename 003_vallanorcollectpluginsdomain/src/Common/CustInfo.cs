namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 客户信息
    /// </summary>
    public class CustInfo
    {
        /// <summary>
        /// 客户edf/mapping
        /// </summary>
        public string CustId { get; set; }

        /// <summary>
        /// 客户类型（0：Sqlserver；1：MySql；2：Oracle）
        /// </summary>
        public int CustType { get; set; }
    }
}
