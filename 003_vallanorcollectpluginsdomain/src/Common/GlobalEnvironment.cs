using System.Collections.Generic;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 运行期全局信息
    /// </summary>
    public static class GlobalEnvironment
    {
        public static ClientInfo Client { get; } = new ClientInfo();

        public static ApiInfo Api { get; } = new ApiInfo();

        public static IDictionary<string, DbInfo> Dbs { get; set; } = new Dictionary<string, DbInfo>();

        public static UdpInfo Udp { get; } = new UdpInfo();
    }

    /// <summary>
    /// UDP推送服务地址
    /// </summary>
    public class UdpInfo
    {
        public string Address { get; set; }

        public int Port { get; set; }
    }
}
