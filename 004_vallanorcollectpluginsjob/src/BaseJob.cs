/*
 * Wraps each scheduled Quartz job. Execute labels the run by its trigger, logs a start entry, runs
 * the subclass's JobExecute synchronously, and then logs an end entry. Any exception is caught and
 * logged rather than rethrown to the scheduler.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using Quartz;
using System;
using System.Threading.Tasks;

namespace vallanor.collect.plugins.job
{
    /// <summary>
    /// Quartz does not start a second run of the same job detail while one is still executing.
    /// </summary>
    [DisallowConcurrentExecution]
    public abstract class BaseJob:IJob
    {
        /// <summary>
        /// 执行处理
        /// </summary>
        /// <param name="context"></param>
        public abstract void JobExecute(IJobExecutionContext context);

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="context"></param>
        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                if (context == null)
                {
                    return Task.CompletedTask;
                }

                // Example: trigger group "G" and name "T" give the label "G[T]". It is logged
                // wrapped in one more pair of brackets.
                var currentKey = context.Trigger.Key.Group + "[" + context.Trigger.Key.Name + "]";

                LoggerManager.Instance.Info("[" + currentKey  + "]" + "-开始");

                JobExecute(context);

                LoggerManager.Instance.Info("[" + currentKey+"]" + "-结束");
            }
            catch (Exception err)
            {
                LoggerManager.Instance.Error("作业处理异常", err);
            }
            // The returned task is already complete because all the work above ran synchronously.
            return Task.CompletedTask;
        }
    }
}
