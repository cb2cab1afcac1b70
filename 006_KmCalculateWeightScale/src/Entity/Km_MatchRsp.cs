using System.Collections.Generic;

namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// 识别结果
    /// </summary>
    public class Km_MatchRsp
    {
        /// <summary>
        /// 返回码，0 成功
        /// </summary>
        public int RetCode { get; set; }
        /// <summary>
        /// 返回信息
        /// </summary>
        public string RetMsg { get; set; }
        /// <summary>
        /// 识别编号，确认/标记时回传
        /// </summary>
        public string MatchingId { get; set; }
        /// <summary>
        /// 候选商品
        /// </summary>
        public List<Km_MatchDetail> Data { get; set; }
    }
}
