/*
 * Starts the Quartz scheduler, adds six job types as durable, gives only InitJob a trigger, and
 * places the message upload and message handling jobs into JobManager groups. In Quartz, a durable
 * job stays stored even when no trigger points to it.
 */
namespace vallanor.collect.plugins.job
{
    using vallanor.collect.plugins.core.Helper;
    using vallanor.collect.plugins.domain.Common;

    /// <summary>
    /// 开始Job
    /// </summary>
    public class StartClient
    {
        /// <summary>
        /// 初始job
        /// </summary>
        public void StartJob()
        {
            QuartzHelper.StartScheduler();

            QuartzHelper.AddJob<InitJob>(options => { options.IsDurable = true; });

            QuartzHelper.AddJob<FileUploadJob>(options => { options.IsDurable = true; });

            QuartzHelper.AddJob<MessageUploadJob>(options => { options.IsDurable = true; });

            QuartzHelper.AddJob<MessageDealJob>(options => { options.IsDurable = true; });

            QuartzHelper.AddJob<ClientAutoUpdateJob>(options => { options.IsDurable = true; });

            // None of the jobs added above except InitJob gets a trigger in this method.
            QuartzHelper.AddJob<RuntimeMonitorJob>(options => { options.IsDurable = true; });

            QuartzHelper.AddTriggerForJob<InitJob>("InitTrigger", 300);

            // The two message jobs are registered under different JobType values.
            BaseSingleton<JobManager>.Instance.RegisterJobGroup<MessageUploadJob>(JobType.NGFlow);

            BaseSingleton<JobManager>.Instance.RegisterJobGroup<MessageDealJob>(JobType.MsgCustom);
        }
    }
}
