/*
 * Reply data for a client update: whether it is forced, where to fetch it, and its size.
 */
namespace vallanor.collect.plugins.domain.init
{
    /// <summary>
    /// 客户端更新信息（clientUpdate），size单位KB
    /// </summary>
    public class VersionInfo
    {
        public bool forceUpdate { get; set; }

        public string url { get; set; }

        public long size { get; set; }
    }
}
