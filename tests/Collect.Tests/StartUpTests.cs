/*
 * Checks startup when the configured host refuses connections. The fixture writes client.xml
 * pointing at a just-freed loopback port and db.xml with one database, installs RecordingLogger
 * and runs StartJob once, leaving the scheduler to fire InitJob on its own. One test reads the
 * stored jobs and InitTrigger. The other waits for InitJob's end log line, then checks that the
 * failed sign-in was logged once and that the scheduler and InitTrigger kept running.
 * RecordingLogger is also used by the other fixtures.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl.Matchers;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.job;
using Xunit;

namespace Collect.Tests
{
    /// <summary>
    /// Starts the jobs once, as KmCollectService.OnStart does, with client.xml pointing at a closed
    /// port on 127.0.0.1 and one database in db.xml.
    /// </summary>
    public class StartUpFixture : IDisposable
    {
        public readonly RecordingLogger Logger = new RecordingLogger();
        public readonly string ConfigHost;

        public StartUpFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The port is released again, so nothing listens on it and the sign-in request fails.
            ConfigHost = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(baseDir, "Config"));
            Directory.CreateDirectory(Path.Combine(baseDir, "kemaimsg"));
            File.WriteAllText(Path.Combine(baseDir, "Config", "client.xml"),
                "<Client><Version>1.0.0</Version><Type>2</Type><ConfigHost>" + ConfigHost + "</ConfigHost></Client>");
            File.WriteAllText(Path.Combine(baseDir, "kemaimsg", "db.xml"),
                "<Databases><ClientType>2</ClientType><Database ConnectionString=\"Data Source=127.0.0.1;Initial Catalog=kmpos\" Provider=\"SqlServer\" /></Databases>");

            LoggerManager.Instance.SetLogger(Logger);
            new StartClient().StartJob();
        }

        public void Dispose()
        {
            QuartzHelper.Scheduler.Shutdown(false).GetAwaiter().GetResult();
        }
    }

    public class RecordingLogger : BaseLogger
    {
        /// <summary>
        /// A concurrent queue, since jobs log from scheduler threads while tests read the entries.
        /// </summary>
        public readonly ConcurrentQueue<Tuple<LogLevel, string, Exception>> Entries = new ConcurrentQueue<Tuple<LogLevel, string, Exception>>();

        public override void Log(LogLevel logLevel, object message, Exception exception)
        {
            // A null message is stored as a null string.
            Entries.Enqueue(Tuple.Create(logLevel, message?.ToString(), exception));
        }
    }

    public class StartUpTests : IClassFixture<StartUpFixture>
    {
        private readonly StartUpFixture _fixture;

        public StartUpTests(StartUpFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task StartJobStoresTheSixJobsAndGivesInitJobItsTrigger()
        {
            var scheduler = QuartzHelper.Scheduler;
            var jobNames = (await scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup())).Select(k => k.Name).OrderBy(n => n);
            Assert.Equal(new[] { "ClientAutoUpdateJob", "FileUploadJob", "InitJob", "MessageDealJob", "MessageUploadJob", "RuntimeMonitorJob" }, jobNames);

            // A TriggerKey built from one argument is in the default group; InitTrigger repeats
            // every 300 s.
            var trigger = (ISimpleTrigger)await scheduler.GetTrigger(new TriggerKey("InitTrigger"));
            Assert.Equal("InitJob", trigger.JobKey.Name);
            Assert.Equal(TimeSpan.FromSeconds(300), trigger.RepeatInterval);
        }

        [Fact]
        public async Task InitJobWithoutReachableServerLogsTheSignInFailureAndLeavesSchedulerRunning()
        {
            var end = DateTime.Now.AddSeconds(30);
            // Polls for up to 30 s for InitTrigger's end log line, since here the scheduler fires
            // InitJob on its own thread.
            while (DateTime.Now < end && !_fixture.Logger.Entries.Any(e => e.Item2 == "[DEFAULT[InitTrigger]]-结束"))
            {
                await Task.Delay(100);
            }

            Assert.Contains(_fixture.Logger.Entries, e => e.Item2 == "[DEFAULT[InitTrigger]]-开始");
            // There must be exactly one error: its message is the merchantBindNew URL on
            // ConfigHost and it carries the exception.
            var failure = Assert.Single(_fixture.Logger.Entries, e => e.Item1 == LogLevel.ERROR);
            Assert.Equal(_fixture.ConfigHost + "/epr/plugin/collect/script/merchantBindNew", failure.Item2);
            Assert.NotNull(failure.Item3);
            Assert.Contains(_fixture.Logger.Entries, e => e.Item2 == "[DEFAULT[InitTrigger]]-结束");

            var scheduler = QuartzHelper.Scheduler;
            Assert.True(scheduler.IsStarted && !scheduler.IsShutdown);
            // Without sign-in no RuntimeMonitorTrigger is created, while InitTrigger keeps a next
            // fire time for another attempt.
            Assert.False(QuartzHelper.CheckTriggerForJob<RuntimeMonitorJob>("RuntimeMonitorTrigger"));
            Assert.NotNull((await scheduler.GetTrigger(new TriggerKey("InitTrigger"))).GetNextFireTimeUtc());
        }
    }
}
