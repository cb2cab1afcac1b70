/*
 * Quartz job that, on each run, first prunes dated subfolders of the application's Logs directory
 * and then posts the local machine's performance snapshot to the control-flow upload API. ClearLog
 * is static, so it can also run without a job instance.
 */
namespace vallanor.collect.plugins.job
{
    using vallanor.collect.plugins.domain.Common;
    using vallanor.collect.plugins.domain.Monitors;
    using Quartz;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// 监控客户端
    /// </summary>
    public class RuntimeMonitorJob: BaseJob
    {
        private readonly IMonitorService _monitorService;

        public RuntimeMonitorJob()
        {
            _monitorService = new MonitorService();
        }

        public override void JobExecute(IJobExecutionContext context)
        {
            //清理日志
            ClearLog();

            //---监控本机资源情况--
            var currentInfomation = _monitorService.GetPerformanceInfo();
            RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.UploadClientMonitor, currentInfomation, GlobalEnvironment.Api.ControlFlow.SignKey, false);
        }

        /// <summary>
        /// 超过一个月的归档文件夹删除
        /// </summary>
        public static void ClearLog()
        {
            var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            if (!Directory.Exists(logDir))
            {
                return;
            }

            IEnumerable<string> dirList = Directory.EnumerateDirectories(logDir);

            // Nothing is pruned while the Logs folder holds 30 or fewer subfolders, so a short log
            // history survives even if it is old.
            int reserveCount = 30;
            int dirCount = dirList.Count();
            if (dirCount <= reserveCount)
            {
                return;
            }

            // Because of the <= test below, a folder named for the day exactly 30 days before
            // today is deleted, along with any older one.
            DateTime currentAppenderDay = DateTime.Today.AddDays(-reserveCount);
            foreach (var item in dirList)
            {
                DateTime logDateTime;
                // Folder names that do not parse as a date under the current culture are never
                // deleted.
                if (DateTime.TryParse(Path.GetFileName(item), out logDateTime) && logDateTime <= currentAppenderDay)
                {
                    // This recursive delete removes the folder and its files; if it throws, the
                    // loop stops and the upload in JobExecute does not run.
                    Directory.Delete(item, true);
                }
            }
        }
    }
}
