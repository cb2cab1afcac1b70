/*
 * Resource report the client uploads: its serial number, memory and CPU usage as text, and a job
 * list.
 */
using System.Collections.Generic;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 客户端资源监控（uploadClientMonitor）
    /// </summary>
    public class PerformanceInfo
    {
        public string ClientSerialNo { get; set; }

        public string MemoryUsage { get; set; }

        public string CpuUsage { get; set; }

        public List<object> jobList { get; set; }
    }
}
