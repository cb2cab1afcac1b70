/*
 * One server job plan: the job group to run and the cron expression that JobManager.RegisterJobs
 * schedules it with.
 */
namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 服务端作业计划（queryScriptJobGroupInfo）
    /// </summary>
    public class JobInfo
    {
        public JobType JobGroup { get; set; }

        public string CronExpression { get; set; }
    }
}
