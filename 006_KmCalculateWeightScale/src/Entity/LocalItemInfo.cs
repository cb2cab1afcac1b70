namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// 本地（ERP）商品，由 POS 写入 ScaleAIFile\ScaleIteminfo.txt（JSON 数组）
    /// </summary>
    public class LocalItemInfo
    {
        /// <summary>
        /// 商品编码
        /// </summary>
        public string ItemNo { get; set; }
        /// <summary>
        /// 商品名称
        /// </summary>
        public string ItemName { get; set; }
        /// <summary>
        /// 秤条码（PLU 号），MATCHBAR=1 时作为识别编码
        /// </summary>
        public int BAR { get; set; }
        /// <summary>
        /// 商品条码
        /// </summary>
        public string ItemSubno { get; set; }
    }
}
