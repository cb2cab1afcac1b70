/*
 * Wraps its own MonitorRepository instance and returns that repository's performance snapshot with
 * an empty job list attached.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Monitors {
	public class MonitorService : IMonitorService {
		private readonly IMonitorRepository _monitorRepository;
		public MonitorService() {
			_monitorRepository = new MonitorRepository();
		}

		/// <summary>
		/// 获取性能信息
		/// </summary>
		public PerformanceInfo GetPerformanceInfo() {
			var performanceInfo = _monitorRepository.GetPerformanceInfo();
			// The repository does not set jobList, so this keeps it non-null for callers.
			performanceInfo.jobList = new List<object>();
			return performanceInfo;
		}
	}
}
