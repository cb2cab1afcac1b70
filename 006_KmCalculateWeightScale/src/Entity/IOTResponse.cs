namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// Result false means no usable upgrade, and Desc then holds the reason. ForceUpdate is true
    /// only when the server sends forceUpdate as "1".
    /// </summary>
    public class IOTResponse
    {
        /// <summary>
        /// 下载链接
        /// </summary>
        public string DownUrl { get; set; }
        /// <summary>
        /// 版本号
        /// </summary>
        public string Ver { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string Desc { get; set; }
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Result { get; set; }
        /// <summary>
        /// 强制升级
        /// </summary>
        public bool ForceUpdate { get; set; }
    }
}
