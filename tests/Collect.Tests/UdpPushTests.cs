/*
 * Tests the UDP push path end to end. The fixture starts CloudApi on a free port and
 * UdpPushServer, sets GlobalEnvironment up as a signed-in client, logs in with UdpNotifyClient and
 * waits for the sender's session. Tests then push actions through the server and wait until
 * responds.jsonl holds a reply with the push key. Results uploaded over HTTP appear under
 * CloudApi's received/logs folder, with the push id as the file name prefix. One test instead
 * ticks the heartbeat timer by reflection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CloudApiStandIn;
using Newtonsoft.Json.Linq;
using UdpPushStandIn;
using vallanor.collect.plugins.core.Communication;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Persistence;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.udp;
using vallanor.collect.plugins.udp.Actions;
using Xunit;

// GlobalEnvironment, the UDP sender and the logger are process-wide: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Collect.Tests
{
    /// <summary>
    /// The client as InitJob leaves it after sign-in (serial number, data host and its sign key, the UDP server from
    /// queryConfig), logged in to the UDP push stand-in by UdpNotifyClient.Login; a log file of today under Logs/.
    /// </summary>
    public class UdpPushFixture : IDisposable
    {
        public const string Serial = "udp-test-client";
        public readonly CloudApi Cloud;
        public readonly UdpPushServer Server;
        public readonly BaseSender Sender;
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "udppush-" + Guid.NewGuid().ToString("N"));

        public UdpPushFixture()
        {
            var dir = _dir;
            Directory.CreateDirectory(Path.Combine(dir, "cloud"));
            // the data host knows this client and the sign key it gave it at /assistant/authorize
            File.WriteAllText(Path.Combine(dir, "cloud", "binds.json"), "{\"clients\":{\"" + Serial + "\":{\"dataSignKey\":\"k-data\"}}}");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Cloud = CloudApi.Start(port, Path.Combine(dir, "cloud"));
            // Port 0 lets UdpPushServer pick its own port, which is read back as Server.Port for
            // GlobalEnvironment.Udp.
            Server = UdpPushServer.Start(0, Path.Combine(dir, "udp"));

            // Today's log folder with one known line, which the upload_log push reads back.
            var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(logDir);
            File.WriteAllText(Path.Combine(logDir, "collect.log"), "udp push log line");

            GlobalEnvironment.Client.ClientSerialNo = Serial;
            GlobalEnvironment.Client.ClientType = 2;
            GlobalEnvironment.Client.ClientVersion = "1.0.0";
            // The DataFlow host and sign key match what binds.json holds for Serial.
            GlobalEnvironment.Api.DataFlow.Host = Cloud.BaseUrl;
            GlobalEnvironment.Api.DataFlow.SignKey = "k-data";
            GlobalEnvironment.Udp.Address = "127.0.0.1";
            GlobalEnvironment.Udp.Port = Server.Port;
            new UdpNotifyClient().Login();
            Sender = (BaseSender)BaseSingleton<CommunicationManager>.Instance.BindClient(Serial).GetUdpSender();
            // The session id is set asynchronously, so the fixture waits for it.
            UdpPushTests.WaitFor(() => Sender.SessionId != null);
        }

        public void Dispose()
        {
            // The sender is disposed before the server it talks to.
            Sender.Dispose();
            Server.Dispose();
            Cloud.Dispose();
            Directory.Delete(_dir, true);
        }
    }

    public class UdpPushTests : IClassFixture<UdpPushFixture>
    {
        private readonly UdpPushFixture _f;

        public UdpPushTests(UdpPushFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void LoginKeepsTheServersSessionAndHeartBeatIsAnswered()
        {
            var session = _f.Server.Sessions[UdpPushFixture.Serial];
            Assert.Equal(session, _f.Sender.SessionId);

            // 200 s back is old enough to trigger a heartbeat but not a reconnect; CoreRuleTests
            // uses 241 s for the reconnect case.
            _f.Sender.LastTime = DateTime.Now.AddSeconds(-200);
            // one tick of the 90 s heartbeat timer
            typeof(BaseSender).GetMethod("TimerCallback", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_f.Sender, new object[] { null });
            // LastTime coming back to within 30 s of now shows the server answered, and the
            // unchanged session shows there was no new login.
            WaitFor(() => _f.Sender.LastTime > DateTime.Now.AddSeconds(-30));
            Assert.Equal(session, _f.Sender.SessionId);
        }

        [Fact]
        public void UploadLogPushUploadsThatDaysLogsAsZip()
        {
            var push = Assert.Single(_f.Server.Push("upload_log", DateTime.Now.ToString("yyyy-MM-dd")));
            WaitForRespond(push);

            var zip = Assert.Single(Received(push));
            Assert.Equal("udp push log line", ReadEntry(zip, "collect.log"));
        }

        [Fact]
        public void UploadTestDataPushUploadsTheResultOfItsSql()
        {
            const string cs = "Data Source=127.0.0.1;Initial Catalog=udppush";
            // Registers a database under the key udpdb so the push's databaseKey resolves. The
            // table is created if missing and refilled, so only item 0002 at price 7 passes price
            // > 5.
            GlobalEnvironment.Dbs["udpdb"] = new DbInfo { DatabaseKey = "udpdb", ConnectionString = cs, DbProvider = "SqlServer" };
            new DbContext(DbProvider.SqlServer).Execute(cs, "if object_id('t_udp_item') is null create table t_udp_item (item_no varchar(20), price decimal(10,2)); "
                + "delete from t_udp_item; insert into t_udp_item (item_no, price) values ('0001', 2.5), ('0002', 7);");

            var data = new JObject { ["sql"] = "select item_no, price from t_udp_item where price > 5", ["databaseKey"] = "udpdb" };
            var push = Assert.Single(_f.Server.Push("upload_testdata", data.ToString()));
            WaitForRespond(push);

            var zip = Assert.Single(Received(push));
            // The zip's single entry is a JSON array with one element per result set; the first
            // element holds the rows.
            var rows = (JArray)JArray.Parse(ReadEntry(zip)).Single();
            Assert.Equal("0002", (string)rows.Single()["item_no"]);
            Assert.Equal(7m, (decimal)rows.Single()["price"]);
        }

        [Fact]
        public void PushesArrivingWhileTheirActionIsLockedAreAnsweredButNotRun()
        {
            // an upload_log still running holds the lock
            Assert.True(PushActionFactory.LockAction(PushActionFactory.UploadLogAction));
            try
            {
                // Two pushes while locked show that the lock stays held after a push is turned
                // away; each push is still answered but uploads nothing.
                for (var i = 0; i < 2; i++)
                {
                    var push = Assert.Single(_f.Server.Push("upload_log", "ALL"));
                    WaitForRespond(push);
                    Assert.Empty(Received(push));
                }
            }
            finally
            {
                // Unlocking in finally lets later upload_log tests run.
                PushActionFactory.UnlockAction(PushActionFactory.UploadLogAction);
            }
        }

        private void WaitForRespond(JObject push)
        {
            var file = Path.Combine(_f.Server.DataDir, "responds.jsonl");
            WaitFor(() => File.Exists(file) && File.ReadAllLines(file).Any(l => (string)JObject.Parse(l)["pushKey"] == (string)push["pushKey"]));
        }

        private string[] Received(JObject push)
        {
            var dir = Path.Combine(_f.Cloud.DataDir, "received", "logs");
            // A missing folder means nothing has been uploaded yet, so an empty array is returned
            // instead of an exception.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, push["pushId"] + "_*") : new string[0];
        }

        private static string ReadEntry(string zip, string name = null)
        {
            using (var archive = new ZipArchive(File.OpenRead(zip)))
            using (var reader = new StreamReader((name == null ? archive.Entries.Single() : archive.GetEntry(name)).Open()))
            {
                return reader.ReadToEnd().Trim();
            }
        }

        internal static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for up to 30 s and fails with "timed out", so a missing reply
            // fails the test instead of hanging it; a condition that is already true returns at
            // once.
            var end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
