using System.Collections.Generic;

namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// RetCode, RetMsg and Path describe only the first image. When MultiFlag is set, the remaining
    /// image addresses are in OtherUrl.
    /// </summary>
    public class DownImageMultiResponse
    {
        /// <summary>
        /// 是否多张商品图片
        /// </summary>
        public bool MultiFlag { get; set; }
        /// <summary>
        /// 第一张图返回码
        /// </summary>
        public int RetCode { get; set; }
        /// <summary>
        /// 第一张图返回结果
        /// </summary>
        public string RetMsg { get; set; }
        /// <summary>
        /// 第一张图的下载地址
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// 多张图片的其他图片地址
        /// </summary>
        public List<string> OtherUrl { get; set; }
    }
}
