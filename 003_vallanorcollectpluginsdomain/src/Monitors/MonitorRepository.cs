/*
 * Builds a snapshot of this client's serial number and its current memory and CPU usage, with both
 * figures turned into strings using the current culture.
 */
using System.Globalization;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Monitors {
	public class MonitorRepository : IMonitorRepository {
		/// <summary>
		/// 获取性能信息
		/// </summary>
		public PerformanceInfo GetPerformanceInfo() {
			return new PerformanceInfo {
				ClientSerialNo =GlobalEnvironment.Client.ClientSerialNo,
				MemoryUsage = PerformanceHelper.UsePhysicalMemory.ToString(CultureInfo.CurrentCulture),
				CpuUsage = PerformanceHelper.UtilizationOfCpu.ToString(CultureInfo.CurrentCulture),
			};
		}
	}
}
