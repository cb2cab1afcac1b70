using System;
using System.Collections.Generic;
using System.Linq;
using Quartz;
using Quartz.Impl;

namespace vallanor.collect.plugins.core.Helper
{
    /// <summary>
    /// Quartz调度（作业键为作业类名）
    /// </summary>
    public static class QuartzHelper
    {
        public static IScheduler Scheduler { get; private set; }

        public static void StartScheduler()
        {
            if (Scheduler == null || Scheduler.IsShutdown)
            {
                Scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
            }
            Scheduler.Start().GetAwaiter().GetResult();
        }

        public static JobKey GetJobKey<TJob>() where TJob : IJob => new JobKey(typeof(TJob).Name);

        public static void AddJob<TJob>(Action<JobOptions> configure) where TJob : IJob
        {
            var options = new JobOptions();
            configure?.Invoke(options);
            var job = JobBuilder.Create<TJob>().WithIdentity(GetJobKey<TJob>()).StoreDurably(options.IsDurable).Build();
            Scheduler.AddJob(job, true).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 为作业添加每隔seconds秒执行一次的触发器（立即开始）
        /// </summary>
        public static void AddTriggerForJob<TJob>(string name, int seconds) where TJob : IJob
        {
            var trigger = TriggerBuilder.Create().WithIdentity(name).ForJob(GetJobKey<TJob>()).StartNow()
                .WithSimpleSchedule(s => s.WithIntervalInSeconds(seconds).RepeatForever()).Build();
            Scheduler.ScheduleJob(trigger).GetAwaiter().GetResult();
        }

        public static bool CheckTriggerForJob<TJob>(string name) where TJob : IJob
        {
            var trigger = Scheduler.GetTrigger(new TriggerKey(name)).GetAwaiter().GetResult();
            return trigger != null && trigger.JobKey.Equals(GetJobKey<TJob>());
        }

        public static bool IsEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

        public static bool HasItem<T>(this IEnumerable<T> source) => !IsEmpty(source);
    }

    public class JobOptions
    {
        public bool IsDurable { get; set; }
    }
}
