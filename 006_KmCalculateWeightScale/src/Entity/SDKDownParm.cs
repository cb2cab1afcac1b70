namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// DownSdk reads only DownUrl and DownDir. The extracted package is copied over DownDir, and
    /// the replaced files are kept in a sibling backup folder.
    /// </summary>
    public class SDKDownParm
    {
        /// <summary>
        /// 下载
        /// </summary>
        public string DownUrl { get; set; }
        /// <summary>
        /// 存储到
        /// </summary>
        public string DownDir { get; set; }
        /// <summary>
        /// 关闭进程
        /// </summary>
        public string KillProc { get; set; }
        /// <summary>
        /// 异常信息
        /// </summary>
        public string ErrMsg { get; set; }
    }
}
