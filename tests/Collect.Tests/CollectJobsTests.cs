/*
 * Runs the collection service end to end against a local cloud API server and local SQL Server
 * databases. CollectJobsFixture writes the config files, clears data left by earlier runs, starts
 * the jobs with their trigger groups paused and runs InitJob once. Each test then fires one job
 * through Run and checks the cloud's data files, the databases or GlobalEnvironment. All tests
 * share one fixture and the process-wide GlobalEnvironment, scheduler and files. A test that swaps
 * db.xml restores it and GlobalEnvironment.Dbs in a finally block, while rows a test inserts and
 * zips a job exports stay in place for later tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CloudApiStandIn;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using Quartz.Impl.Matchers;
using Quartz.Spi;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.core.Model;
using vallanor.collect.plugins.core.Persistence;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.init.Db;
using vallanor.collect.plugins.domain.Uploads;
using vallanor.collect.plugins.job;
using Xunit;

namespace Collect.Tests
{
    /// <summary>
    /// The service started as OnStart does (StartClient.StartJob; its trigger groups paused, so only the tests fire
    /// the jobs) and one InitJob run against the cloud API stand-in (free port, temp data folder) and the SQL Server
    /// stand-in (the POS databases kmpos1 and kmpos2, seeded anew). The cloud stand-in is given a fixed test key pair.
    /// </summary>
    public class CollectJobsFixture : IDisposable
    {
        /// <summary>The private half of the test key pair whose public key app.config gives as ControlFlowPublicKey / DataFlowPublicKey.</summary>
        private const string PrivateKey = "MIICdgIBADANBgkqhkiG9w0BAQEFAASCAmAwggJcAgPXGwLKEVj14HAyeSE6y7up5nnRHjmCPSehEcePVhp6OfiuDKP9dWhOWSMkFRefrR0Kx7K2yv6Us1XhJ5wHEV9GdLKAtn1StEpPTJUFNM3HbCuQDSRoit/mgzyI3W6bkMR1AJlJqB5AK9T6ELw7J04LtOZdCISd6o3hNfzYYauZ4y8uZNPCJkCMTPRMoDNmdb37/DSVlVyNV2bRaKGumZMYY2dDzrL25C346h7aLHZa+GO7VlS85i3bsJqjSP8CqzfhcoihgvwjIfhMadb9x/n5iLPikgJ8x85tKS/ZDZdNjEQhbUoLtE0RL8Qj9HdXQH2jXmABskHhtOxr+XkSE3d3pQopy4sCnadB1yqwITQYCYvO5mmmir6qsH6Lm+o31aYRmN6rfuBaPMmoemQmuqsT1z3RXYMpnaC8ox6g/TFNX9AA+wCbFVrjhCUC/OnktTNHAEEXxiazLq8I8hIko4wruu5y55OmhQfIqyTd3xC0tEMh/y2h8m5NdYDIqOdPpPKaN1ar+0a/K9kMs0fBW38UlJXOIdULwWwsZF/HhquljFZDD1yDcuf5Nz5ajy8rL5eiUNRb83ICFRJcpkEIcQI40tlOa/T4LnOaAyroI7xo+KXbx8ne1QLXNh/yhJw4SveM0M6ZRpKKg/v+/9Cq3Tx2EHtgO1RIuU+K/xu59Rcb7qS5nFU4lstZsPZ3ROdcHjkIBrwEZL56JUOIUjlM8zehhmXSmGA42/J11HJmnxrG8RwCF3/SdaXHXNa4mvJ0l/rCY/+k+Typ/fC3Ybx2g6vufb9XsFvv5sbmIK==";
        /// <summary>
        /// The constructor installs this logger with LoggerManager before any job runs, so it
        /// captures every entry the service writes.
        /// </summary>
        public readonly RecordingLogger Logger = new RecordingLogger();
        /// <summary>
        /// This is a copy taken right after InitJob, so entries written by later jobs do not change
        /// it.
        /// </summary>
        public readonly List<Tuple<LogLevel, string, Exception>> InitLog;
        public readonly CloudApi Cloud;
        /// <summary>
        /// Lets the tests read and write the POS databases directly, independently of the jobs.
        /// </summary>
        public readonly DbContext Db = new DbContext(DbProvider.SqlServer);
        /// <summary>
        /// The folder is unique to each fixture, so leftover runs share no key files or cloud data
        /// with this one. Dispose deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "collectjobs-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The service reads Config, kemaimsg, update, Logs and sqlstandin under this folder, so
        /// the fixture and the tests prepare and clean files here.
        /// </summary>
        public static string BaseDir => AppDomain.CurrentDomain.BaseDirectory;

        public CollectJobsFixture()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // CloudApi can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Directory.CreateDirectory(_dir);
            // The cloud server gets this private key together with the public key the client
            // already holds, so both sides use one key pair.
            File.WriteAllText(Path.Combine(_dir, "rsa-private.txt"), PrivateKey);
            File.WriteAllText(Path.Combine(_dir, "rsa-public.txt"), GlobalEnvironment.Api.ControlFlow.PublicKey);
            Cloud = CloudApi.Start(port, _dir);

            Directory.CreateDirectory(Path.Combine(BaseDir, "Config"));
            Directory.CreateDirectory(Path.Combine(BaseDir, "kemaimsg"));
            Directory.CreateDirectory(Path.Combine(BaseDir, "update"));
            // ConfigHost points the client at the cloud server's BaseUrl, which exists only after
            // Cloud has started.
            File.WriteAllText(Path.Combine(BaseDir, "Config", "client.xml"),
                "<Client><Version>1.0.0</Version><Type>2</Type><ConfigHost>" + Cloud.BaseUrl + "</ConfigHost></Client>");
            // Two SQL Server catalogs for client type 2. The ClientIdentity checks later expect
            // this type in brackets.
            File.WriteAllText(Path.Combine(BaseDir, "kemaimsg", "db.xml"), "<Databases><ClientType>2</ClientType>"
                + "<Database ConnectionString=\"Data Source=127.0.0.1;Initial Catalog=kmpos1;User ID=sa\" Provider=\"SqlServer\" />"
                + "<Database ConnectionString=\"Data Source=127.0.0.1;Initial Catalog=kmpos2;User ID=sa\" Provider=\"SqlServer\" /></Databases>");
            // Deleting the upload cache and both database files makes the upload totals and
            // breakpoints start from freshly seeded data on every run.
            File.Delete(Path.Combine(BaseDir, "kemaimsg", "fileupload.cache"));
            File.Delete(Path.Combine(BaseDir, "sqlstandin", "kmpos1.db"));
            File.Delete(Path.Combine(BaseDir, "sqlstandin", "kmpos2.db"));
            // The updater is copied into the update folder and its argument file removed, so the
            // auto-update test only sees a file written during this run.
            File.Copy(Path.Combine(BaseDir, "vallanor.collect.plugins.autoupdate.exe"), Path.Combine(BaseDir, "update", "vallanor.collect.plugins.autoupdate.exe"), true);
            File.Delete(Path.Combine(BaseDir, "update", "autoupdate.args.txt"));

            LoggerManager.Instance.SetLogger(Logger);
            GlobalEnvironment.Client.SignStatus = false;
            // The groups are paused before StartJob adds its triggers, so the new triggers start
            // paused. The cron schedules then never fire during the tests, and Run decides when
            // each job executes.
            var scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
            foreach (var group in new[] { SchedulerConstants.DefaultGroup, "NGFlow", "MsgCustom" })
            {
                scheduler.PauseTriggers(GroupMatcher<TriggerKey>.GroupEquals(group)).GetAwaiter().GetResult();
            }
            new StartClient().StartJob();
            // InitJob signs in, claims the databases, installs the scripts and creates the NGFlow
            // and MsgCustom triggers, all of which the tests below rely on.
            Run<InitJob>("InitTrigger");
            InitLog = Logger.Entries.ToList();
        }

        /// <summary>Fires the job of this trigger once, with the trigger's JobDataMap, as the scheduler would.</summary>
        public static void Run<TJob>(string trigger, string group = SchedulerConstants.DefaultGroup) where TJob : IJob, new()
        {
            var scheduler = QuartzHelper.Scheduler;
            var operable = (IOperableTrigger)scheduler.GetTrigger(new TriggerKey(trigger, group)).GetAwaiter().GetResult();
            Assert.NotNull(operable);
            var job = new TJob();
            var now = DateTimeOffset.UtcNow;
            // The bundle carries the job detail and the trigger, so the job's merged JobDataMap
            // includes the trigger's data, such as the script lists InitJob stored. The job runs
            // synchronously on this thread, whether or not the trigger is paused.
            var bundle = new TriggerFiredBundle(scheduler.GetJobDetail(operable.JobKey).GetAwaiter().GetResult(), operable, null, false, now, now, null, null);
            job.Execute(new JobExecutionContextImpl(scheduler, bundle, job)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The trailing semicolon stops kmpos1 from also matching a catalog such as kmpos10. Single
        /// throws unless exactly one database matches.
        /// </summary>
        public DbInfo Database(string catalog) => GlobalEnvironment.Dbs.Values.Single(d => d.ConnectionString.Contains("Catalog=" + catalog + ";"));

        public JObject CloudFile(string name) => JObject.Parse(File.ReadAllText(Path.Combine(Cloud.DataDir, name)));

        /// <summary>
        /// Each line of a .jsonl file is parsed as one JSON object.
        /// </summary>
        public IEnumerable<JObject> CloudLines(string name) => File.ReadAllLines(Path.Combine(Cloud.DataDir, name)).Select(JObject.Parse);

        /// <summary>
        /// Looks up databaseKey/scriptName in breakpoints.json and returns the value of its single
        /// master breakpoint. For example, after the first upload run this gives "36" for kmpos1.
        /// </summary>
        public string BreakPointOf(string databaseKey, string scriptName) =>
            (string)CloudFile("breakpoints.json")[databaseKey + "/" + scriptName]["breakPoints"].Single(b => (string)b["key"] == BreakPoint.BreakPointForMaster)["value"];

        public void Dispose()
        {
            // Shutdown(false) does not wait for running jobs. The sign status is reset so a new
            // fixture signs in again.
            QuartzHelper.Scheduler.Shutdown(false).GetAwaiter().GetResult();
            GlobalEnvironment.Client.SignStatus = false;
            Cloud.Dispose();
            File.Delete(Path.Combine(BaseDir, "kemaimsg", "fileupload.cache"));
            Directory.Delete(_dir, true);
        }
    }

    public class CollectJobsTests : IClassFixture<CollectJobsFixture>
    {
        /// <summary>
        /// The transport procedure is exported by MessageUploadJob, and the sale-day procedure is
        /// run by MessageDealJob.
        /// </summary>
        private const string Transport = "kmcollection_pr_sale_flow", Deal = "kmcollection_pr_sale_day";
        private readonly CollectJobsFixture _f;

        public CollectJobsTests(CollectJobsFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void InitJobSignsInAndGetsBothSignKeys()
        {
            // The cloud server records each bound client in binds.json under its serial number,
            // together with the sign keys it issued.
            var client = _f.CloudFile("binds.json")["clients"][GlobalEnvironment.Client.ClientSerialNo];
            Assert.True(GlobalEnvironment.Client.SignStatus);
            Assert.Equal((string)client["controlSignKey"], GlobalEnvironment.Api.ControlFlow.SignKey);
            Assert.Equal((string)client["dataSignKey"], GlobalEnvironment.Api.DataFlow.SignKey);
            Assert.Equal(_f.Cloud.BaseUrl, GlobalEnvironment.Api.DataFlow.Host);
        }

        [Fact]
        public void InitJobClaimsBothDatabasesAndDetectsTheirProductCodes()
        {
            Assert.Equal(2, GlobalEnvironment.Dbs.Count);
            Assert.Equal("kmes.100", _f.Database("kmpos1").ProductCode);
            Assert.Equal("kmcx.90", _f.Database("kmpos2").ProductCode);
            foreach (var db in GlobalEnvironment.Dbs.Values)
            {
                var config = _f.Db.QueryList<KeyValueObject<string, string>>(db.ConnectionString, "select [key] as [Key], [value] as [Value] from t_config_datatransporter")
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                Assert.Equal(db.DatabaseKey, config[Constant.DatabaseKey]);
                // Each claimed database stores the client's MAC address followed by the client
                // type in brackets.
                Assert.Equal(GlobalEnvironment.Client.MacAddress + "[2]", config[Constant.ClientIdentity]);
            }
        }

        [Fact]
        public void InitJobInstallsTheCollectionScripts()
        {
            foreach (var db in GlobalEnvironment.Dbs.Values)
            {
                // xtype is a padded char column, hence Trim. The Superset check means every
                // kmcollection object found must be one of these five.
                var objects = _f.Db.QueryList<KeyValueObject<string, string>>(db.ConnectionString, "select name as [Key], xtype as [Value] from sysobjects where name like 'kmcollection%'")
                    .Select(o => o.Key + ":" + o.Value.Trim());
                Assert.Superset(new HashSet<string> { "kmcollection_t_sale_del:U", "kmcollection_t_sale_day:U", "kmcollection_tr_sale_del:TR", Transport + ":P", Deal + ":P" }, new HashSet<string>(objects));
                Assert.Equal(1, BaseSingleton<ScriptManager>.Instance.ResolveScript(db.DatabaseKey, Transport).ScriptType);
                Assert.Equal(6, BaseSingleton<ScriptManager>.Instance.ResolveScript(db.DatabaseKey, Deal).ScriptType);
            }
            Assert.DoesNotContain(_f.InitLog, e => e.Item1 == LogLevel.ERROR);
        }

        [Fact]
        public void SameTypeClientTakesOverAClaimUnusedForAnHourWhateverTheCulture()
        {
            const string connection = "Data Source=127.0.0.1;Initial Catalog=claimtest;User ID=sa";
            File.Delete(Path.Combine(CollectJobsFixture.BaseDir, "sqlstandin", "claimtest.db"));
            var repository = DbConfigSyncService.GetConfigRepository("SqlServer", connection);
            repository.InitDbConfig();
            // Seeds a claim by another MAC with the same client type, together with a last-use
            // time written in the invariant culture.
            repository.AddConfig(Constant.ClientIdentity, "00-00-00-00-00-01[" + GlobalEnvironment.Client.ClientType + "]", 2);
            repository.AddConfig(Constant.ClientLastUseTime, new DateTimeOffset(2026, 1, 13, 9, 0, 0, TimeSpan.Zero).ToString(CultureInfo.InvariantCulture), 2);
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE, dates are written day first with dots, so the test passes only if
            // CanUse reads the stored time independently of the current culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(DbConfigSyncService.CanUse("SqlServer", connection));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // A successful takeover rewrites ClientIdentity to this client.
            Assert.Equal(GlobalEnvironment.Client.MacAddress + "[2]", repository.GetConfig(Constant.ClientIdentity));
        }

        [Fact]
        public void AFailingConnectionIsLoggedWithoutItsPassword()
        {
            var file = Path.Combine(CollectJobsFixture.BaseDir, "kemaimsg", "db.xml");
            var xml = File.ReadAllText(file);
            var dbs = GlobalEnvironment.Dbs;
            // A MySql connection that carries a password, so that loading it logs an error.
            File.WriteAllText(file, "<Databases><ClientType>2</ClientType>"
                + "<Database ConnectionString=\"Data Source=127.0.0.1;Initial Catalog=kmpos9;User ID=sa;Password=secret9\" Provider=\"MySql\" /></Databases>");
            try
            {
                new DbConfigSyncService().LoadConnectionStrings();
            }
            finally
            {
                File.WriteAllText(file, xml);
                GlobalEnvironment.Dbs = dbs;
            }
            var error = _f.Logger.Entries.Last(e => e.Item1 == LogLevel.ERROR && e.Item2.Contains("Initial Catalog=kmpos9"));
            // Message and exception text are checked together. A null exception concatenates as an
            // empty string.
            Assert.DoesNotContain("secret9", error.Item2 + error.Item3);
        }

        [Fact]
        public void InitJobReportsDatabaseBranchAndCustomerInfo()
        {
            var databases = _f.CloudFile("binds.json")["databases"];
            var kmpos1 = databases[_f.Database("kmpos1").DatabaseKey];
            // The cloud server stores these values from the seeded kmpos1 data under the
            // database's DatabaseKey.
            Assert.Equal(new[] { "0001", "总店", "DOG20261001", "SN-0001-A", "kmes.100" },
                new[] { "branchNo", "branchName", "erpDogNo", "erpSerialNo", "productCode" }.Select(p => (string)kmpos1[p]));
            Assert.Equal(new[] { "KM100001", "KM100002" }, kmpos1["custList"].Select(c => (string)c["custId"]));
            var kmpos2 = databases[_f.Database("kmpos2").DatabaseKey];
            Assert.Equal("0101", (string)kmpos2["branchNo"]);
            Assert.Equal(new[] { "KM200001" }, kmpos2["custList"].Select(c => (string)c["custId"]));
            Assert.Equal(GlobalEnvironment.Client.ClientSerialNo, (string)kmpos2["clientSerialNo"]);
        }

        [Fact]
        public async Task InitJobTurnsTheJobScheduleIntoTriggersWithTheirScripts()
        {
            // NGFlow runs the transport script every 15 seconds, and MsgCustom runs the sale-day
            // script every 20 seconds.
            foreach (var (group, cron, script) in new[] { ("NGFlow", "0/15 * * * * ?", Transport), ("MsgCustom", "0/20 * * * * ?", Deal) })
            {
                var trigger = (ICronTrigger)await QuartzHelper.Scheduler.GetTrigger(new TriggerKey(group + "Trigger", group));
                Assert.Equal(cron, trigger.CronExpressionString);
                // JobScriptsKey maps each DatabaseKey to the scripts the job runs for it. Both
                // databases must list exactly one script.
                var scripts = (IDictionary<string, ICollection<string>>)trigger.JobDataMap[JobManager.JobScriptsKey];
                Assert.All(GlobalEnvironment.Dbs.Keys, key => Assert.Equal(new[] { script }, scripts[key]));
            }
            Assert.True(QuartzHelper.CheckTriggerForJob<FileUploadJob>("FileUploadJobTrigger"));
            Assert.True(QuartzHelper.CheckTriggerForJob<ClientAutoUpdateJob>("ClientAutoUpdateJobTrigger"));
            Assert.True(QuartzHelper.CheckTriggerForJob<RuntimeMonitorJob>("RuntimeMonitorTrigger"));
        }

        [Fact]
        public void MessageUploadJobExportsNewRowsToZipsAndFileUploadJobUploadsThemResumingWhereTheServerStands()
        {
            var caches = new FileExportService();
            string kmpos1 = _f.Database("kmpos1").DatabaseKey, kmpos2 = _f.Database("kmpos2").DatabaseKey;

            // On the first export every seeded row is new, so the totals are 36 and 24 and the
            // breakpoints move to the same values.
            CollectJobsFixture.Run<MessageUploadJob>("NGFlowTrigger", "NGFlow");
            var first = caches.GetAllUploadCaches().ToList();
            Assert.Equal(36, first.Single(c => c.DatabaseKey == kmpos1).WrapMetaInfo.total);
            Assert.Equal(24, first.Single(c => c.DatabaseKey == kmpos2).WrapMetaInfo.total);
            Assert.Equal("36", _f.BreakPointOf(kmpos1, Transport));
            Assert.Equal("24", _f.BreakPointOf(kmpos2, Transport));

            // One new kmpos1 sale makes the second run produce exactly one new cache: for kmpos1,
            // with flowId 37 and breakpoint 37.
            _f.Db.Execute(_f.Database("kmpos1").ConnectionString,
                "insert into t_sale (branch_no, item_no, sale_qty, sale_money, oper_date) values ('0001', '100002', 2, 4.00, '2026-12-05 10:00:00')");
            CollectJobsFixture.Run<MessageUploadJob>("NGFlowTrigger", "NGFlow");
            var added = Assert.Single(caches.GetAllUploadCaches().Except(first));
            Assert.Equal(kmpos1, added.DatabaseKey);
            Assert.Equal("37", _f.BreakPointOf(kmpos1, Transport));
            using (var zip = ZipFile.OpenRead(added.FileName))
            using (var reader = new StreamReader(zip.Entries.Single().Open()))
            {
                Assert.Equal(37, (int)JObject.Parse(reader.ReadToEnd())["sale"].Single()["flowId"]);
            }

            // The stand-in already holds the first half of the new zip under the id the job gives it.
            var files = caches.GetAllUploadCaches().ToDictionary(c => c, c => File.ReadAllBytes(c.FileName));
            var half = files[added].Length / 2;
            var md5 = new UploadService().GetFileMd5(added.FileName);
            var parts = Directory.CreateDirectory(Path.Combine(_f.Cloud.DataDir, "received", "data", ".parts")).FullName;
            // A part is named by the MD5 of DatabaseKey plus the file's MD5. For example, with a
            // 1000-byte zip the first 500 bytes are placed here, so the upload must resume at
            // position 500.
            File.WriteAllBytes(Path.Combine(parts, HashHelper.GetMd5(added.DatabaseKey + md5)), files[added].Take(half).ToArray());

            CollectJobsFixture.Run<FileUploadJob>("FileUploadJobTrigger");
            Assert.Empty(caches.GetAllUploadCaches());
            foreach (var file in files)
            {
                Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(_f.Cloud.DataDir, "received", "data", file.Key.DatabaseKey, Path.GetFileName(file.Key.FileName))));
            }
            var uploads = _f.CloudLines(Path.Combine("received", "data", "uploads.jsonl")).ToList();
            // Three uploads are expected: the two zips from the first run and the one from the
            // second.
            Assert.Equal(3, uploads.Count);
            Assert.Equal(half, (long)uploads.Single(u => (string)u["originalFilename"] == added.FileName)["startPosition"]);
            Assert.Equal(3, _f.CloudLines(Path.Combine("monitors", "script.jsonl")).Count(m => (int)m["type"] == 2 && (int)m["status"] == 2));
        }

        [Fact]
        public void MessageDealJobSummarisesTheSalesFromItsBreakPoint()
        {
            CollectJobsFixture.Run<MessageDealJob>("MsgCustomTrigger", "MsgCustom");

            foreach (var db in GlobalEnvironment.Dbs.Values)
            {
                Assert.Equal("10", _f.BreakPointOf(db.DatabaseKey, Deal));
                var sales = Rows(db, "select flow_id, branch_no, oper_date, sale_money from t_sale");
                // The expected summary covers every day touched by flows up to the breakpoint,
                // including later flows on those days. For example, if flows 9 and 12 share a day,
                // both count toward that day.
                var days = new HashSet<string>(sales.Where(r => Convert.ToInt32(r["flow_id"]) <= 10).Select(r => Day(r["oper_date"])));
                var expected = sales.Where(r => days.Contains(Day(r["oper_date"]))).GroupBy(r => ((string)r["branch_no"], Day(r["oper_date"])))
                    .Select(g => (g.Key.Item1, g.Key.Item2, g.Count(), g.Sum(r => Convert.ToDecimal(r["sale_money"])))).OrderBy(t => t);
                var summary = Rows(db, "select branch_no, sale_day, flow_count, sale_money from kmcollection_t_sale_day")
                    .Select(r => ((string)r["branch_no"], Day(r["sale_day"]), Convert.ToInt32(r["flow_count"]), Math.Round(Convert.ToDecimal(r["sale_money"]), 2))).OrderBy(t => t);
                Assert.Equal(expected, summary);
                Assert.Contains(_f.CloudLines(Path.Combine("monitors", "script.jsonl")),
                    m => (string)m["databaseKey"] == db.DatabaseKey && (string)m["scriptName"] == Deal && (int)m["type"] == 4 && (int)m["status"] == 2);
            }
        }

        [Fact]
        public void RuntimeMonitorJobDeletesLogFoldersOlderThanThirtyDaysAndReportsTheClient()
        {
            // Creates thirty-one folders named by dates far older than thirty days.
            var old = Enumerable.Range(1, 31).Select(d => Path.Combine(CollectJobsFixture.BaseDir, "Logs", new DateTime(2001, 1, d).ToString("yyyy-MM-dd"))).ToList();
            old.ForEach(d => Directory.CreateDirectory(d));

            CollectJobsFixture.Run<RuntimeMonitorJob>("RuntimeMonitorTrigger");

            Assert.DoesNotContain(old, Directory.Exists);
            // Exactly one client record is expected, since this job runs only once in the fixture.
            var monitor = Assert.Single(_f.CloudLines(Path.Combine("monitors", "client.jsonl")));
            Assert.Equal(GlobalEnvironment.Client.ClientSerialNo, (string)monitor["clientSerialNo"]);
            Assert.True(long.Parse((string)monitor["memoryUsage"]) > 0);
        }

        [Fact]
        public void ClientAutoUpdateJobStartsTheUpdaterForANewerPackage()
        {
            Directory.CreateDirectory(Path.Combine(_f.Cloud.DataDir, "packages"));
            // This version is higher than the 1.0.0 in client.xml, and the package's content is
            // irrelevant.
            File.WriteAllBytes(Path.Combine(_f.Cloud.DataDir, "packages", "1.1.0.zip"), new byte[3000]);

            CollectJobsFixture.Run<ClientAutoUpdateJob>("ClientAutoUpdateJobTrigger");

            var file = Path.Combine(CollectJobsFixture.BaseDir, "update", "autoupdate.args.txt");
            var end = DateTime.Now.AddSeconds(20);
            while (!(File.Exists(file) && File.ReadAllText(file).EndsWith("\n")) && DateTime.Now < end) Thread.Sleep(100);
            // The single line is split on tabs, and its first field is skipped before the
            // comparison.
            var args = File.ReadAllLines(file).Single().Split('\t').Skip(1);
            Assert.Equal(new[] { Process.GetCurrentProcess().MainModule.FileName, _f.Cloud.BaseUrl + "/packages/1.1.0.zip", "3072", "2" }, args);
        }

        /// <summary>
        /// QueryMultipleBySql returns one list per result set. This query has one set, and its rows
        /// are dictionaries keyed by column name.
        /// </summary>
        private List<IDictionary<string, object>> Rows(DbInfo db, string sql) =>
            ((IList<object>)_f.Db.QueryMultipleBySql(db.ConnectionString, sql).Single()).Cast<IDictionary<string, object>>().ToList();

        /// <summary>
        /// Reduces a date value to yyyy-MM-dd, so the time of day and the column type do not split
        /// one day into several.
        /// </summary>
        private static string Day(object value) => Convert.ToDateTime(value).ToString("yyyy-MM-dd");
    }
}
