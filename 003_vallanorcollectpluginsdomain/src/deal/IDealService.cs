/*
 * Processes a script's data from a breakpoint while recording into a ScriptMonitor, and queries
 * its data as a DataResult.
 */
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.deal
{
    public interface IDealService
    {
        bool DealData(ScriptInfo script, BreakPoint breakPoint, ScriptMonitor scriptMonitor);

        DataResult Query(string scriptName, string databaseKey, int modelId, int limitSize, BreakPoint breakPoint);
    }
}
