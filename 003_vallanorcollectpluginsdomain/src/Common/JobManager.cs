/*
 * Keeps two maps under one lock. The first says which Quartz job key serves each JobType. The
 * second says which script names, per database key, each group should run. RegisterJobGroup and
 * RegisterJobScripts fill these maps. RegisterJobs then builds one cron trigger per plan, and each
 * trigger's data map holds the group's script map as it stood at that moment. New scripts
 * therefore reach a scheduled group only after RegisterJobs is called again.
 */
using System.Collections.Generic;
using System.Linq;
using Quartz;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 作业组：每组一个作业、一个cron触发器，触发器的"JobScripts"为 数据库键→脚本名集合
    /// </summary>
    public class JobManager : BaseSingleton<JobManager>
    {
        public const string JobScriptsKey = "JobScripts";

        private readonly object _locker = new object();
        /// <summary>
        /// Filled by RegisterJobGroup; RegisterJobs logs and skips any plan whose group has no
        /// entry here.
        /// </summary>
        private readonly Dictionary<JobType, JobKey> _jobGroups = new Dictionary<JobType, JobKey>();
        /// <summary>
        /// Replaced as a whole rather than edited, because triggers that are already scheduled hold
        /// references to its inner dictionaries.
        /// </summary>
        private Dictionary<JobType, IDictionary<string, ICollection<string>>> _jobScripts = new Dictionary<JobType, IDictionary<string, ICollection<string>>>();

        public void RegisterJobGroup<TJob>(JobType jobType) where TJob : IJob
        {
            lock (_locker)
            {
                _jobGroups[jobType] = QuartzHelper.GetJobKey<TJob>();
            }
        }

        /// <summary>
        /// 按脚本类型把脚本分到作业组；每次生成新的映射，已交给作业的映射不再改动
        /// </summary>
        public void RegisterJobScripts(IEnumerable<ScriptInfo> scripts)
        {
            lock (_locker)
            {
                // Deep copy with new outer dictionaries, inner dictionaries and name lists, so the
                // edits below never touch a map already handed to a trigger.
                var jobScripts = _jobScripts.ToDictionary(g => g.Key,
                    g => (IDictionary<string, ICollection<string>>)g.Value.ToDictionary(d => d.Key, d => (ICollection<string>)new List<string>(d.Value)));
                foreach (var script in scripts)
                {
                    JobType jobType;
                    // Only types 1 and 6 map to a group; every other type is skipped and stays out
                    // of all groups.
                    if (script.ScriptType == 1) jobType = JobType.NGFlow;
                    else if (script.ScriptType == 6) jobType = JobType.MsgCustom;
                    else continue;

                    if (!jobScripts.TryGetValue(jobType, out var group))
                    {
                        group = new Dictionary<string, ICollection<string>>();
                        jobScripts[jobType] = group;
                    }
                    // A null DatabaseKey throws here, before the swap, so _jobScripts keeps its
                    // previous state.
                    if (!group.TryGetValue(script.DatabaseKey, out var names))
                    {
                        names = new List<string>();
                        group[script.DatabaseKey] = names;
                    }
                    // Removing and then conditionally adding keeps each name at most once. A
                    // repeated live script stays listed once, and a deleted or failed script drops
                    // out.
                    names.Remove(script.ScriptName);
                    if (!script.IsDel && script.InitStatus) names.Add(script.ScriptName);
                }
                _jobScripts = jobScripts;
            }
        }

        /// <summary>
        /// 按服务端作业计划为每个已登记的作业组建立（或重建）cron触发器
        /// </summary>
        public void RegisterJobs(IEnumerable<JobInfo> jobInfos)
        {
            lock (_locker)
            {
                var scheduler = QuartzHelper.Scheduler;
                foreach (var jobInfo in jobInfos)
                {
                    // Invalid plans are logged and skipped; the rest of the batch still gets
                    // scheduled.
                    if (!_jobGroups.TryGetValue(jobInfo.JobGroup, out var jobKey) || !CronExpression.IsValidExpression(jobInfo.CronExpression))
                    {
                        LoggerManager.Instance.Warn("无效作业计划:" + jobInfo.JobGroup + "," + jobInfo.CronExpression);
                        continue;
                    }

                    if (!_jobScripts.TryGetValue(jobInfo.JobGroup, out var scripts))
                    {
                        // A group with no scripts still gets a trigger, carrying an empty map.
                        scripts = new Dictionary<string, ICollection<string>>();
                    }
                    var dataMap = new JobDataMap();
                    dataMap.Put(JobScriptsKey, scripts);
                    // For NGFlow the key is name "NGFlowTrigger" in group "NGFlow", so a later
                    // plan for the same group finds and replaces this trigger.
                    var triggerKey = new TriggerKey(jobInfo.JobGroup + "Trigger", jobInfo.JobGroup.ToString());
                    var trigger = TriggerBuilder.Create().WithIdentity(triggerKey).ForJob(jobKey)
                        .WithCronSchedule(jobInfo.CronExpression).UsingJobData(dataMap).Build();
                    // An existing trigger is rescheduled in place. Otherwise ScheduleJob needs the
                    // job for jobKey to be stored in the scheduler already. These async calls are
                    // waited on while the lock is held.
                    if (scheduler.CheckExists(triggerKey).GetAwaiter().GetResult())
                    {
                        scheduler.RescheduleJob(triggerKey, trigger).GetAwaiter().GetResult();
                    }
                    else
                    {
                        scheduler.ScheduleJob(trigger).GetAwaiter().GetResult();
                    }
                }
            }
        }
    }
}
