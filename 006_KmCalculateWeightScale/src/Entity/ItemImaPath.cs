namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// 商品与配图，保存在 ScaleAIFile\ItemAndImagePath.xml
    /// </summary>
    public class ItemImaPath
    {
        /// <summary>
        /// 商品编码
        /// </summary>
        public string Itemno { get; set; }
        /// <summary>
        /// 商品名称
        /// </summary>
        public string ItemName { get; set; }
        /// <summary>
        /// 配图路径（相对 ScaleAIFile）
        /// </summary>
        public string ImaPath { get; set; }
        /// <summary>
        /// 算法匹配到的配图地址，下载后清空
        /// </summary>
        public string ImageUrl { get; set; }
        /// <summary>
        /// 0 算法配图，1 自定义配图
        /// </summary>
        public int MatchMode { get; set; }
    }
}
