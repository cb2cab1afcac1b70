/*
 * Runs the scripts of type 6 listed for this job and reports each run to the control side. The
 * JobScripts entry of the merged job data map maps a database key to script names, and each name
 * is resolved through ScriptManager. A matching script goes through ExecuteDealScript, which reads
 * its break point, lets DealService process data from it, and then stores the break point again.
 * Each such script gets a ScriptMonitor with timed details, status 1 and the message after an
 * exception; it is posted to the control-flow monitor endpoint, and a failed post is only logged.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.Uploads;
using vallanor.collect.plugins.domain.deal;
using Quartz;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace vallanor.collect.plugins.job
{
    public class MessageDealJob : BaseJob
    {
        private readonly IUploadService _uploadService;

        private readonly IDealService _dealService;

        public MessageDealJob()
        {
            _uploadService = new UploadService();
            _dealService = new DealService();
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
            // The as-cast gives null when the entry is not an IDictionary<string,
            // ICollection<string>>.
            var scripts = runScript as IDictionary<string, ICollection<string>>;
            if (scripts.IsEmpty())
            {
                return;
            }

            foreach (var script in scripts)
            {
                if (!script.Value.IsEmpty())
                {
                    for (int i = 0; i < script.Value.Count; i++)
                    {
                        var stopwatch = new Stopwatch();
                        stopwatch.Start();
                        // ElementAt(i) walks the collection by position, so names are handled in
                        // its enumeration order.
                        var singleScript = BaseSingleton<ScriptManager>.Instance.ResolveScript(script.Key, script.Value.ElementAt(i));
                        //处理类型脚本
                        if (singleScript != null && singleScript.ScriptType == 6)
                        {
                            var cause = string.Empty;
                            //管控端进行监控
                            var scriptMonitor = new ScriptMonitor();
                            scriptMonitor.ClientSerialNo = GlobalEnvironment.Client.ClientSerialNo;
                            // Status starts at 2 and is set to 1 only in the catch below.
                            scriptMonitor.ProductCode = GlobalEnvironment.Dbs[singleScript.DatabaseKey].ProductCode;
                            scriptMonitor.ScriptName = singleScript.ScriptName;
                            scriptMonitor.Type = 4;
                            scriptMonitor.DatabaseKey = singleScript.DatabaseKey;
                            scriptMonitor.BeginTime = DateTime.Now;
                            scriptMonitor.Status = 2;
                            try
                            {
                                ExecuteDealScript(singleScript, scriptMonitor);
                            }
                            catch (Exception err)
                            {
                                LoggerManager.Instance.Error("[" + singleScript.DatabaseKey + "]" + singleScript.ScriptName, err);
                                scriptMonitor.Status = 1;
                                cause = err.Message.ToString();
                                scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(singleScript.DatabaseKey, singleScript.ScriptName, 1, DateTime.Now, 0, "数据汇总异常:" + err.Message, "", "", ""));
                            }

                            // The stopwatch covers resolution, monitor setup and the deal run, and
                            // it is stopped whether or not an exception occurred.
                            stopwatch.Stop();
                            scriptMonitor.Cause = cause;
                            scriptMonitor.EndTime = DateTime.Now;
                            scriptMonitor.ExecuteTime = stopwatch.ElapsedMilliseconds;
                            try
                            {
                                // The monitor is posted once per processed script, after its
                                // details are complete.
                                RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.UploadScriptMonitor, scriptMonitor, GlobalEnvironment.Api.ControlFlow.SignKey, false);
                            }
                            catch (Exception ex)
                            {
                                LoggerManager.Instance.Error("[" + singleScript.DatabaseKey + "]" + singleScript.ScriptName, ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        ///  处理
        /// </summary>
        /// <param name="script"></param>
        /// <param name="scriptMonitor"></param>
        public void ExecuteDealScript(ScriptInfo script, ScriptMonitor scriptMonitor)
        {
            // One stopwatch is restarted for each of three steps: querying the break point,
            // dealing data from it, and saving it. The break point is saved only after DealData
            // returns, so an exception there skips the save for this run.
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var breakPoint = _uploadService.QueryBreakPoint(script.ScriptName, script.DatabaseKey);
            stopwatch.Stop();

            LoggerManager.Instance.Debug(String.Format("[{0}]{1}查询断点,耗时:{2}ms",script.DatabaseKey, script.ScriptName, stopwatch.ElapsedMilliseconds));
            scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 1, DateTime.Now, stopwatch.ElapsedMilliseconds, String.Format("查询断点,耗时:{0}ms", stopwatch.ElapsedMilliseconds), "", "", ""));
            // A null break point ends the script with only the query detail recorded. The caller
            // still reports it with status 2.
            if (breakPoint == null)
            {
                return;
            }

            stopwatch.Restart();
            // DealData also receives the monitor. Unlike the query and update steps, this step's
            // time is only logged here and not added as a detail.
            _dealService.DealData(script, breakPoint, scriptMonitor);
            stopwatch.Stop();
            LoggerManager.Instance.Debug(String.Format("[{0}]{1}处理数据,耗时:{2}ms", script.DatabaseKey, script.ScriptName, stopwatch.ElapsedMilliseconds));

            stopwatch.Restart();
            // The saved object is the same break point instance that DealData received.
            _uploadService.UpdateBreakPoint(breakPoint);
            stopwatch.Stop();
            LoggerManager.Instance.Debug(String.Format("[{0}]{1}更新断点,耗时:{2}ms", script.DatabaseKey, script.ScriptName, stopwatch.ElapsedMilliseconds));
            scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 1, DateTime.Now, stopwatch.ElapsedMilliseconds, String.Format("更新断点,耗时:{0}ms", stopwatch.ElapsedMilliseconds), "", "", ""));
        }
    }
}
