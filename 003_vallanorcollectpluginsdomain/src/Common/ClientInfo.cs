namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 客户端运行环境信息（默认复制在注册表）
    /// </summary>
    public class ClientInfo
    {
        /// <summary>
        /// 客户端唯一标识
        /// </summary>
        public string ClientSerialNo { get; set; }

        /// <summary>
        /// 客户端类型
        /// 2-XSET
        /// 3-XENO CONNECT
        /// 4-XENO Pro
        /// </summary>
        public int ClientType { get; set; }

        /// <summary>
        /// 客户端版本号
        /// </summary>
        public string ClientVersion { get; set; }

        /// <summary>
        /// 操作系统名称
        /// </summary>
        public string SystemName { get; set; }

        /// <summary>
        /// 主机名
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// 可用物理内容大小(B)
        /// </summary>
        public long TotalVisibleMemorySize { get; set; }

        /// <summary>
        /// MAC地址
        /// </summary>
        public string MacAddress { get; set; }

        /// <summary>
        /// IPv4-不带子网掩码
        /// </summary>
        public string InnerIpv4 { get; set; }

        /// <summary>
        /// IPv6-不带子网掩码
        /// </summary>
        public string InnerIpv6 { get; set; }

        /// <summary>
        /// CPU核数
        /// </summary>
        public int NumberOfCores { get; set; }

        /// <summary>
        /// CPU逻辑核心数
        /// </summary>
        public int NumberOfLogicalProcessors { get; set; }

        /// <summary>
        /// 操作系统架构
        /// </summary>
        public string OsArchitecture { get; set; }

        /// <summary>
        /// 自动升级名称
        /// </summary>
        public string AutoUpdateName { get; set; }

        /// <summary>
        /// 是否为Windows server系统
        /// </summary>
        public bool WindowsServer { get; set; }

        /// <summary>
        /// udp服务是否启动
        /// </summary>
        public bool SignStatus { get; set; }

        /// <summary>
        /// 指令发送端口监听状态
        /// </summary>
        public bool UdpStatus { get; set; }
    }
}
