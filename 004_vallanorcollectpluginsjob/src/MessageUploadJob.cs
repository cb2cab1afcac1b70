/*
 * Runs the scripts of type 1 listed in this job's JobScripts map and reports each to the control
 * side. Database keys missing from GlobalEnvironment.Dbs are dropped from both ScriptManager and
 * the job's map. For the remaining keys, each script is resolved and, if it has result datasets,
 * passed to ExecuteUploadScript. That method reads the break point, exports through the export
 * service in the mode chosen by UseFile, and saves the break point only when the export reports
 * success. Each processed script's ScriptMonitor is posted to the control-flow monitor endpoint,
 * with status 1 and the message after an exception.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.Uploads;
using Quartz;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace vallanor.collect.plugins.job
{
    public class MessageUploadJob : BaseJob
    {
        private readonly IUploadService _uploadService;
        private readonly IFileExportService _fileExportService;

        public MessageUploadJob()
        {
            _uploadService = new UploadService();
            _fileExportService = new FileExportService();
        }
        /// <summary>  
        /// 执行传输  
        /// </summary> 
        public override void JobExecute(IJobExecutionContext context)
        {
            // BaseJob.Execute already returns on a null context. This check covers direct calls to
            // the public JobExecute.
            if (context == null)
            {
                return;
            }

            var runScript = context.MergedJobDataMap["JobScripts"];
            var scripts = runScript as IDictionary<string, ICollection<string>>;
            if (scripts.IsEmpty())
            {
                return;
            }
            var configDbs = GlobalEnvironment.Dbs;
            // The loop counts down from the last position, so a key removed at position j lies
            // past the positions still to be visited. Example: with three keys, removing the one
            // at position 2 leaves positions 1 and 0 to visit next.
            for (int j = scripts.Count - 1; j >= 0; j--)
            {
                var script = scripts.ElementAt(j);
                //数据库没配置不抽取
                if (!configDbs.ContainsKey(script.Key))
                {
                    // The key is dropped both from ScriptManager and from the dictionary read out
                    // of the job data map.
                    BaseSingleton<ScriptManager>.Instance.RemoveScripts(script.Key);
                    scripts.Remove(script.Key);
                    continue;
                }

                // Inner positions run forward because nothing is removed from a script's name
                // collection.
                for (int i = 0; i < script.Value.Count; i++)
                {
                    var stopwatch = new Stopwatch();
                    stopwatch.Start();

                    var singleScript = BaseSingleton<ScriptManager>.Instance.ResolveScript(script.Key, script.Value.ElementAt(i));
                    // A script that fails these checks is skipped; the later scripts and databases
                    // still run.
                    if (singleScript == null || singleScript.ScriptType != 1 || singleScript.ResultDataSets.IsEmpty())
                    {
                        continue;
                    }

                    var cause = string.Empty;
                    //管控端进行监控
                    var scriptMonitor = new ScriptMonitor();
                    scriptMonitor.ClientSerialNo = GlobalEnvironment.Client.ClientSerialNo;
                    scriptMonitor.ScriptName = singleScript.ScriptName;
                    scriptMonitor.Type = 1;
                    scriptMonitor.DatabaseKey = singleScript.DatabaseKey;
                    scriptMonitor.ProductCode = GlobalEnvironment.Dbs[singleScript.DatabaseKey].ProductCode;
                    scriptMonitor.BeginTime = DateTime.Now;
                    // Status starts at 2 and is set to 1 only in the catch below.
                    scriptMonitor.Status = 2;
                    try
                    {
                        ExecuteUploadScript(singleScript, scriptMonitor);
                    }
                    catch (Exception err)
                    {
                        LoggerManager.Instance.Error("[" + singleScript.DatabaseKey + "]" + singleScript.ScriptName, err);
                        cause= err.Message.ToString();
                        scriptMonitor.Status = 1;
                        scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(singleScript.DatabaseKey, singleScript.ScriptName, 1, DateTime.Now, 0, "异常:" + err.Message, "", "", ""));
                    }

                    stopwatch.Stop();
                    scriptMonitor.EndTime = DateTime.Now;
                    scriptMonitor.Cause = cause;
                    scriptMonitor.ExecuteTime = stopwatch.ElapsedMilliseconds;
                    // A failed monitor post is only logged, so the remaining scripts and databases
                    // still run.
                    try
                    {
                        RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.UploadScriptMonitor, scriptMonitor, GlobalEnvironment.Api.ControlFlow.SignKey, false);
                    }
                    catch (Exception ex)
                    {
                        LoggerManager.Instance.Error("[" + singleScript.DatabaseKey + "]" + singleScript.ScriptName, ex);
                    }
                }
            }
        }
        ///<summary>
        /// 上传
        /// </summary>
        /// <param name="script"></param>
        /// <param name="scriptMonitor"></param>
        private void ExecuteUploadScript(ScriptInfo script, ScriptMonitor scriptMonitor)
        {
            // One stopwatch is restarted for each timed step: the break-point query, the export
            // and the break-point update.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var breakPoint = _uploadService.QueryBreakPoint(script.ScriptName, script.DatabaseKey);
            stopwatch.Stop();

            LoggerManager.Instance.Debug(String.Format("[{0}]{1}查询断点,耗时:{2}ms", script.DatabaseKey, script.ScriptName, stopwatch.ElapsedMilliseconds));
            // A null break point returns before any monitor detail is added, so the caller reports
            // the script with no details.
            if (breakPoint == null) return;
            scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 1, DateTime.Now, stopwatch.ElapsedMilliseconds, String.Format("查询断点,耗时:{0}ms", stopwatch.ElapsedMilliseconds), "", "", ""));
            // The master and delete values are read before the export, so the upload log below can
            // show them next to the values after the export.
            var dataMaster = breakPoint[BreakPoint.BreakPointForMaster];
            var dataMasterDelete = breakPoint[BreakPoint.BreakPointForDelete];

            // A break point with status 2 ends the script without exporting or saving.
            if (breakPoint.Status == 2)
            {
                return;
            }
            bool uploadStatus = false;
            int executeCount = 0;
            // UseFile chooses the export: 1 calls Export and 2 calls Export2. Any other value
            // leaves uploadStatus false, so nothing is logged or saved.
            if (script.UseFile == 1)
            {
                stopwatch.Restart();
                uploadStatus = _fileExportService.Export(script, breakPoint, scriptMonitor, out executeCount);
                stopwatch.Stop();
                LoggerManager.Instance.Debug(String.Format("[{0}]{1}导出文件,耗时:{2}ms", script.DatabaseKey, script.ScriptName, stopwatch.ElapsedMilliseconds));
            }
            else if (script.UseFile == 2)
            {
                stopwatch.Restart();
                uploadStatus = _fileExportService.Export2(script, breakPoint, scriptMonitor, out executeCount);
                stopwatch.Stop();
                LoggerManager.Instance.Debug(String.Format("[{0}]{1}导出文件,耗时:{2}ms", script.DatabaseKey, script.ScriptName, stopwatch.ElapsedMilliseconds));
            }

            // The break point is saved only after a successful export, so a failed export leaves
            // the stored break point as it was.
            if (!uploadStatus)
            {
                return;
            }
            
            LoggerManager.Instance.Debug(String.Format("【上传记录】{0},{1},{2},{3}  {4},{5}  {6},{7}", script.DatabaseKey, script.ScriptName,script.ScriptDesc, dataMaster, dataMasterDelete,
                breakPoint[BreakPoint.BreakPointForMaster], breakPoint[BreakPoint.BreakPointForDelete],executeCount));

            // This save's time is both logged and added as a monitor detail, while the export time
            // is only logged.
            stopwatch.Restart();
            _uploadService.UpdateBreakPoint(breakPoint);
            stopwatch.Stop();
            LoggerManager.Instance.Debug(String.Format("[{0}]{1}更新断点,耗时:{2}ms", script.DatabaseKey, script.ScriptName, stopwatch.ElapsedMilliseconds));
            scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 1, DateTime.Now, stopwatch.ElapsedMilliseconds, String.Format("更新断点,耗时:{0}ms", stopwatch.ElapsedMilliseconds), "", "", ""));
        }
    }
}
