/*
 * Service contract that returns the client's resource figures as a PerformanceInfo.
 */
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Monitors
{
    public interface IMonitorService
    {
        PerformanceInfo GetPerformanceInfo();
    }
}
