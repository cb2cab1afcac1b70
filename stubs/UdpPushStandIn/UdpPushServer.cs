// Stand-in for the collect service's UDP push server (queryConfig's udpServer:udpPort), on 127.0.0.1:<port>.
// Client -> server: UTF-8 JSON {clientId, command, sessionId, param}. "login" (param {clientType, version, terminal,
// signKey}) gets {command:"login", sessionId} with a new session id for that client; "heartbeat" with the client's
// current session id gets {command:"heartbeat", sessionId} (a stale or unknown session gets no answer, so the
// client logs in again); "respondPush" (param {pushKey}) is appended to <dataDir>/responds.jsonl.
// A push {command:"push", sessionId, data:{pushKey, pushId, action, data}} goes to every logged-in client when
// told to by a control line (stdin, or the lines of a file dropped as <dataDir>/push.txt), recorded in pushes.jsonl:
//   upload_log ALL | upload_log 2026-12-13                  data is the text after the action
//   upload_testdata <databaseKey> <sql ...>                 data is the JSON text {sql, databaseKey}
// Usage: mono UdpPushStandIn.exe [port=18090] [dataDir=udppush]; tests call UdpPushServer.Start(port, dataDir).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UdpPushStandIn
{
    public sealed class UdpPushServer : IDisposable
    {
        private readonly UdpClient _udp;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, JObject> _pushes = new Dictionary<string, JObject>();
        private readonly Timer _dropFile;
        private int _pushCount;

        public int Port { get; }
        public string DataDir { get; }

        public static UdpPushServer Start(int port, string dataDir) => new UdpPushServer(port, dataDir);

        private UdpPushServer(int port, string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Port = ((IPEndPoint)_udp.Client.LocalEndPoint).Port;
            new Thread(Receive) { IsBackground = true, Name = "UdpPushStandIn" }.Start();
            _dropFile = new Timer(_ => ReadDropFile(), null, 1000, 1000);
        }

        /// <summary>客户端标识 → 当前会话ID</summary>
        public IDictionary<string, string> Sessions
        {
            get { lock (_lock) return _sessions.ToDictionary(s => s.Key, s => s.Value.SessionId); }
        }

        public void Dispose()
        {
            _dropFile.Dispose();
            _udp.Close();
        }

        /// <summary>Sends the push to every logged-in client; returns the data objects sent (pushKey, pushId, action, data).</summary>
        public IList<JObject> Push(string action, string data)
        {
            var sent = new List<JObject>();
            List<KeyValuePair<string, Session>> sessions;
            lock (_lock) sessions = _sessions.ToList();
            foreach (var s in sessions)
            {
                var push = new JObject
                {
                    ["pushKey"] = Guid.NewGuid().ToString("N"),
                    ["pushId"] = DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref _pushCount),
                    ["action"] = action,
                    ["data"] = data
                };
                lock (_lock) _pushes[(string)push["pushKey"]] = push;
                Reply(s.Value.EndPoint, new JObject { ["command"] = "push", ["sessionId"] = s.Value.SessionId, ["data"] = push });
                Record("pushes.jsonl", new JObject { ["time"] = DateTime.Now, ["clientId"] = s.Key, ["push"] = push });
                sent.Add(push);
            }
            Console.WriteLine(sent.Count == 0 ? "push " + action + ": no client logged in" : "push " + action + " sent to " + sent.Count + " client(s)");
            return sent;
        }

        /// <summary>A control line: "&lt;action&gt; &lt;data&gt;", for upload_testdata "upload_testdata &lt;databaseKey&gt; &lt;sql&gt;".</summary>
        public IList<JObject> Command(string line)
        {
            var words = (line ?? "").Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2)
            {
                Console.WriteLine("usage: upload_log ALL|<yyyy-MM-dd>  |  upload_testdata <databaseKey> <sql>");
                return new List<JObject>();
            }
            var data = words[1].Trim();
            if (words[0] == "upload_testdata")
            {
                var args = data.Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                data = new JObject { ["sql"] = args.Length > 1 ? args[1] : "", ["databaseKey"] = args[0] }.ToString(Formatting.None);
            }
            return Push(words[0], data);
        }

        private void ReadDropFile()
        {
            var file = Path.Combine(DataDir, "push.txt");
            try
            {
                if (!File.Exists(file)) return;
                var lines = File.ReadAllLines(file);
                File.Delete(file);
                foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l))) Command(line);
            }
            catch (Exception ex)
            {
                Console.WriteLine("push.txt: " + ex.Message);
            }
        }

        private void Receive()
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] packet;
                try { packet = _udp.Receive(ref from); }
                catch (ObjectDisposedException) { return; }
                catch (SocketException) { if (_udp.Client == null) return; continue; }
                try
                {
                    Handle(JObject.Parse(Encoding.UTF8.GetString(packet)), from);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(from + ": " + ex.Message);
                }
            }
        }

        private void Handle(JObject message, IPEndPoint from)
        {
            var clientId = (string)message["clientId"] ?? "";
            var command = (string)message["command"];
            var sessionId = (string)message["sessionId"];
            Session session;
            lock (_lock) _sessions.TryGetValue(clientId, out session);
            switch (command)
            {
                case "login":
                    session = new Session { SessionId = Guid.NewGuid().ToString("N"), EndPoint = from };
                    lock (_lock) _sessions[clientId] = session;
                    Console.WriteLine("login " + clientId + " from " + from + " " + message["param"]?.ToString(Formatting.None) + " -> session " + session.SessionId);
                    Reply(from, new JObject { ["command"] = "login", ["sessionId"] = session.SessionId });
                    break;
                case "heartbeat":
                    if (session == null || session.SessionId != sessionId)
                    {
                        Console.WriteLine("heartbeat " + clientId + " with unknown session " + sessionId + ": no answer");
                        return;
                    }
                    session.EndPoint = from;
                    Console.WriteLine("heartbeat " + clientId);
                    Reply(from, new JObject { ["command"] = "heartbeat", ["sessionId"] = sessionId });
                    break;
                case "respondPush":
                    var pushKey = (string)message["param"]?["pushKey"];
                    JObject push;
                    lock (_lock) _pushes.TryGetValue(pushKey ?? "", out push);
                    Console.WriteLine("respondPush " + clientId + " " + pushKey + (push == null ? " (unknown push)" : " " + push["action"]));
                    Record("responds.jsonl", new JObject
                    {
                        ["time"] = DateTime.Now, ["clientId"] = clientId, ["sessionId"] = sessionId, ["pushKey"] = pushKey,
                        ["pushId"] = push?["pushId"], ["action"] = push?["action"], ["sessionKnown"] = session != null && session.SessionId == sessionId
                    });
                    break;
                default:
                    Console.WriteLine("unknown command " + command + " from " + clientId);
                    break;
            }
        }

        private void Reply(IPEndPoint to, JObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            _udp.Send(bytes, bytes.Length, to);
        }

        private void Record(string name, JObject line)
        {
            lock (_lock) File.AppendAllText(Path.Combine(DataDir, name), line.ToString(Formatting.None) + Environment.NewLine);
        }

        private sealed class Session
        {
            public string SessionId;
            public IPEndPoint EndPoint;
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 18090;
            var server = UdpPushServer.Start(port, args.Length > 1 ? args[1] : "udppush");
            Console.WriteLine("UDP push stand-in on 127.0.0.1:" + server.Port + ", data in " + server.DataDir
                + "; control lines on stdin or in push.txt there: upload_log ALL|<date>, upload_testdata <databaseKey> <sql>");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!string.IsNullOrWhiteSpace(line)) server.Command(line);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
