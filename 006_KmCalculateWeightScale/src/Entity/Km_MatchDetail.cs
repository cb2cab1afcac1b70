namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// 识别候选商品
    /// </summary>
    public class Km_MatchDetail
    {
        /// <summary>
        /// 商品编码（MATCHBAR=1 时为秤条码）
        /// </summary>
        public string ProductCode { get; set; }
    }
}
