/*
 * Runs one collection script as a stored procedure against a registered database and keeps its
 * breakpoint up to date. DealData times a call to Query, logs the elapsed milliseconds and records
 * them on the script monitor. Query picks a SQL Server repository from GlobalEnvironment.Dbs by
 * database key and chooses the call shape from the script's model id.
 */
using System;
using System.Diagnostics;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.core.Persistence;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.deal
{
    public class DealService : IDealService
    {
        /// <summary>
        /// Returns null when the looked-up info is null, has no connection string, or its provider
        /// text does not parse as DbProvider; a parsed provider other than MsSql throws
        /// NotSupportedException.
        /// </summary>
        public static IDealRepository GetDealRepository(string databaseKey)
        {
            var dbInfo = GlobalEnvironment.Dbs[databaseKey];
            DbProvider provider;
            if (dbInfo == null || string.IsNullOrEmpty(dbInfo.ConnectionString) ||
                !Enum.TryParse(dbInfo.DbProvider, out provider))
            {
                return null;
            }

            if (provider == DbProvider.MsSql)
            {
                return new SqlServerDealRepository(dbInfo.ConnectionString);
            }
            throw new NotSupportedException(provider.ToString());
        }

        public bool DealData(ScriptInfo script, BreakPoint breakPoint, ScriptMonitor scriptMonitor)
        {
            if (script == null || breakPoint == null)
            {
                return false;
            }

            Stopwatch CommonWatch = new Stopwatch();
            CommonWatch.Start();

            // The returned DataResult is not kept here; the only lasting effect is on the
            // breakpoint, which Query updates in place.
            Query(script.ScriptName, script.DatabaseKey, script.ModelId, script.LimitSize, breakPoint);


            CommonWatch.Stop();

            BaseSingleton<LoggerManager>.Instance.Debug($"[{script.DatabaseKey}]{script.ScriptName}],耗时:{CommonWatch.ElapsedMilliseconds}ms");
            scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 2, DateTime.Now, CommonWatch.ElapsedMilliseconds, $"汇总,耗时:{CommonWatch.ElapsedMilliseconds}ms，", "", "", ""));

            return true;
        }

        public DataResult Query(string scriptName, string databaseKey, int modelId, int limitSize,
            BreakPoint breakPoint)
        {
            var rep = GetDealRepository(databaseKey);
            if (rep == null || breakPoint == null)
            {
                return null;
            }

            DataResult dataResult;
            // Model 1 runs without positions; model 2 passes the stored master position and stores
            // the returned one; model 3 does the same for both master and delete positions. For
            // example, a stored master of 1500 goes in and a returned 1800 replaces it.
            if (modelId == 1)
            {
                dataResult= rep.Query(scriptName);
            }else if (modelId == 2)
            {
                var breakPointForMaster = breakPoint[BreakPoint.BreakPointForMaster];
                dataResult =   rep.Query(scriptName, limitSize, breakPointForMaster);
                breakPoint[BreakPoint.BreakPointForMaster] = dataResult.BreakPointForMaster;
            }else if (modelId == 3)
            {
                var breakPointForMaster = breakPoint[BreakPoint.BreakPointForMaster];
                var breakPointForDelete = breakPoint[BreakPoint.BreakPointForDelete];
                dataResult =  rep.Query(scriptName, limitSize, breakPointForMaster, breakPointForDelete);
                breakPoint[BreakPoint.BreakPointForMaster] = dataResult.BreakPointForMaster;
                breakPoint[BreakPoint.BreakPointForDelete] = dataResult.BreakPointForDelete;
            }
            else
            {
                throw new NotSupportedException("无法识别的脚本模型");
            }

            return dataResult;
        }
    }
}
