// Stand-in for the collect service's cloud API: the control host (client.xml ConfigHost, /epr/plugin/...) and
// the data host (queryConfig's dataFlowApi, here the same server). An HttpListener on 127.0.0.1:<port>.
// It has its own RSA key pair (made on first start in the data folder); the service reads its public key from
// the appSettings ControlFlowPublicKey / DataFlowPublicKey of its exe.config (Program writes them when given
// the path). Sign-in: {Token: RSA(aesKey), CipherData: AES(json)} -> data = AES({signKey, clientSerialNo});
// every other call must carry headers clientSerialNo and sign = md5(body + signKey), checked against the keys
// issued to that client. Replies are {code, data[, msg]}, code 0 = success.
// What it receives is kept in the data folder: binds.json (clients and their databases), breakpoints.json,
// monitors/client.jsonl and monitors/script.jsonl, received/data/<databaseKey>/<file> (+ uploads.jsonl) and
// received/logs/<pushId>_<file>. Update packages it offers are read from packages/<version>.<ext>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CloudApiStandIn
{
    /// <summary>
    /// Runs a background thread that accepts each request and hands it to the thread pool. Handle
    /// serves /packages/ files directly and passes every other path to Route, which answers either
    /// sign-in path without a signature and checks the sign header on the known routes before
    /// dispatching them. Sign-in, bind, breakpoint, monitor and upload handlers share one lock over
    /// the two JSON objects and the files in DataDir, and save binds.json and breakpoints.json
    /// after each change. Uploads grow a partial file per upload id until its MD5 matches the
    /// expected one, and only then move it into received.
    /// </summary>
    public sealed class CloudApi : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly AsymmetricKeyParameter _privateKey;
        private readonly JObject _binds, _breakPoints;

        public int Port { get; }
        public string DataDir { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>Base64 SubjectPublicKeyInfo, the value for ControlFlowPublicKey and DataFlowPublicKey.</summary>
        public string PublicKey { get; }
        /// <summary>What queryConfig answers as udpPort (0: no UDP server, the client then skips its UDP login).</summary>
        public int UdpPort { get; set; }

        public static CloudApi Start(int port, string dataDir, int udpPort = 0) => new CloudApi(port, dataDir, udpPort);

        private CloudApi(int port, string dataDir, int udpPort)
        {
            Port = port;
            UdpPort = udpPort;
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            PublicKey = LoadOrCreateKeys(out _privateKey);
            _binds = LoadJson("binds.json");
            _breakPoints = LoadJson("breakpoints.json");
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "CloudApiStandIn" }.Start();
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                byte[] body;
                using (var ms = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                var path = context.Request.Url.AbsolutePath.TrimEnd('/');
                byte[] output;
                if (path.StartsWith("/packages/", StringComparison.OrdinalIgnoreCase))
                {
                    var file = Path.Combine(DataDir, "packages", Path.GetFileName(Uri.UnescapeDataString(path.Substring(10))));
                    output = File.Exists(file) ? File.ReadAllBytes(file) : null;
                    response.ContentType = "application/octet-stream";
                }
                else
                {
                    var reply = Route(path.ToLowerInvariant(), context.Request, body);
                    output = reply == null ? null : Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                    response.ContentType = "application/json; charset=utf-8";
                }
                if (output == null)
                {
                    response.StatusCode = 404;
                    output = Encoding.UTF8.GetBytes("not found");
                }
                response.OutputStream.Write(output, 0, output.Length);
            }
            catch (Exception ex)
            {
                try
                {
                    response.StatusCode = 500;
                    var bytes = Encoding.UTF8.GetBytes(Fail(500, ex.Message).ToString(Formatting.None));
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception) { }
            }
            finally
            {
                try { response.Close(); } catch (Exception) { }
            }
        }

        private static readonly HashSet<string> Routes = new HashSet<string>(new[]
        {
            "queryconfig", "queryscriptinfo", "queryscriptjobgroupinfo", "databasebind", "queryscriptbreakpoints",
            "uploadscriptbreakpoints", "deletescriptbreakpoints", "clientupdate"
        }.Select(r => "/epr/plugin/collect/script/" + r).Concat(new[]
        {
            "/epr/plugin/collect/monitor/uploadclientmonitor", "/epr/plugin/collect/monitor/uploadscriptmonitor",
            "/bigdata/collect/getappendinfo", "/data/collect/getappendinfo", "/assistant/getappendinfo",
            "/bigdata/collect/appenduploadstream", "/data/collect/appenduploadstream", "/assistant/appenduploadstream"
        }));

        private JObject Route(string path, HttpListenerRequest request, byte[] body)
        {
            if (path == "/epr/plugin/collect/script/merchantbindnew") return SignIn(body, true);
            if (path == "/assistant/authorize") return SignIn(body, false);
            if (!Routes.Contains(path)) return null;

            // Uploads are multipart: the signed text is the "param" part.
            Dictionary<string, Part> parts = null;
            string text;
            if ((request.ContentType ?? "").StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
            {
                parts = Multipart(body, request.ContentType);
                text = parts.TryGetValue("param", out var param) ? Encoding.UTF8.GetString(param.Data) : "";
            }
            else
            {
                text = Encoding.UTF8.GetString(body);
            }
            var serial = request.Headers["clientSerialNo"];
            if (!Verify(serial, text, request.Headers["sign"])) return Fail(401, "sign error");
            var json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);

            switch (path)
            {
                case "/epr/plugin/collect/script/queryconfig":
                    return Ok(new JObject { ["udpServer"] = "127.0.0.1", ["udpPort"] = UdpPort, ["dataFlowApi"] = BaseUrl });
                case "/epr/plugin/collect/script/queryscriptinfo":
                    return Ok(Scripts.For(json["databaseScripts"] as JArray));
                case "/epr/plugin/collect/script/queryscriptjobgroupinfo":
                    return Ok(Scripts.JobGroups());
                case "/epr/plugin/collect/script/databasebind":
                    return Ok(BindDatabases(serial, json));
                case "/epr/plugin/collect/script/queryscriptbreakpoints":
                    lock (_lock) return Ok(_breakPoints[BreakPointKey(json)]?.DeepClone());
                case "/epr/plugin/collect/script/uploadscriptbreakpoints":
                    return Ok(SaveBreakPoint(json, false));
                case "/epr/plugin/collect/script/deletescriptbreakpoints":
                    return Ok(SaveBreakPoint(json, true).ToString().ToLowerInvariant());
                case "/epr/plugin/collect/script/clientupdate":
                    return Ok(ClientUpdate(json));
                case "/epr/plugin/collect/monitor/uploadclientmonitor":
                    return Ok(AppendLine(Path.Combine("monitors", "client.jsonl"), json, serial));
                case "/epr/plugin/collect/monitor/uploadscriptmonitor":
                    return Ok(AppendLine(Path.Combine("monitors", "script.jsonl"), json, serial));
                case "/bigdata/collect/getappendinfo":
                case "/data/collect/getappendinfo":
                    return Ok(new JObject { ["position"] = PartLength("data", (string)json["filemd5"]) });
                case "/assistant/getappendinfo":
                    return Ok(new JObject { ["position"] = PartLength("logs", json["pushId"] + "_" + json["filemd5"]) });
                case "/bigdata/collect/appenduploadstream":
                case "/data/collect/appenduploadstream":
                    return Receive("data", (string)json["fileMd5"], json, parts, (string)json["wrapMetaInfo"]?["fileMd5"],
                        Path.Combine((string)json["databaseKey"] ?? "unknown", "{0}"));
                case "/assistant/appenduploadstream":
                    return Receive("logs", json["pushId"] + "_" + json["fileMd5"], json, parts, (string)json["fileMd5"], json["pushId"] + "_{0}");
                default:
                    return null;
            }
        }

        private static JObject Ok(JToken data)
        {
            var reply = new JObject { ["code"] = 0, ["msg"] = "ok" };
            if (data != null && data.Type != JTokenType.Null) reply["data"] = data;
            return reply;
        }

        private static JObject Fail(int code, string msg) => new JObject { ["code"] = code, ["msg"] = msg };

        #region sign-in and signatures

        private JObject SignIn(byte[] body, bool control)
        {
            var request = JObject.Parse(Encoding.UTF8.GetString(body));
            string aesKey;
            JObject info;
            try
            {
                var token = Convert.FromBase64String((string)Field(request, "Token"));
                var cipher = new Pkcs1Encoding(new RsaEngine());
                cipher.Init(false, _privateKey);
                aesKey = Encoding.UTF8.GetString(cipher.ProcessBlock(token, 0, token.Length));
                info = JObject.Parse(Aes(false, (string)Field(request, "CipherData"), aesKey));
            }
            catch (Exception ex)
            {
                return Fail(1, "cannot decrypt: " + ex.Message);
            }

            var signKey = Guid.NewGuid().ToString("N");
            string serial;
            lock (_lock)
            {
                var clients = Section(_binds, "clients");
                if (control)
                {
                    // A client is known by its MAC address and type; a new one gets a new serial number.
                    var known = clients.Properties().FirstOrDefault(p => (string)p.Value["macAddress"] == (string)info["macAddress"]
                        && (int?)p.Value["clientType"] == (int?)info["clientType"]);
                    serial = known?.Name ?? Guid.NewGuid().ToString("N");
                    var client = (JObject)info.DeepClone();
                    client["clientSerialNo"] = serial;
                    client["controlSignKey"] = signKey;
                    client["dataSignKey"] = known?.Value["dataSignKey"];
                    client["signInTime"] = DateTime.Now;
                    clients[serial] = client;
                }
                else
                {
                    serial = (string)info["clientSerialNo"];
                    if (string.IsNullOrEmpty(serial) || !(clients[serial] is JObject client)) return Fail(2, "unknown client");
                    client["dataSignKey"] = signKey;
                }
                SaveJson("binds.json", _binds);
            }
            var data = new JObject { ["signKey"] = signKey, ["clientSerialNo"] = serial }.ToString(Formatting.None);
            return new JObject { ["code"] = 0, ["msg"] = "ok", ["data"] = Aes(true, data, aesKey) };
        }

        private bool Verify(string serial, string text, string sign)
        {
            if (string.IsNullOrEmpty(serial) || string.IsNullOrEmpty(sign)) return false;
            lock (_lock)
            {
                if (!(Section(_binds, "clients")[serial] is JObject client)) return false;
                return new[] { (string)client["controlSignKey"], (string)client["dataSignKey"] }
                    .Any(key => key != null && string.Equals(Md5(Encoding.UTF8.GetBytes(text + key)), sign, StringComparison.OrdinalIgnoreCase));
            }
        }

        private static JToken Field(JObject o, string name) => o.GetValue(name, StringComparison.OrdinalIgnoreCase);

        /// <summary>AES-256/ECB/PKCS7 with the UTF-8 bytes of the client's 32-character key, Base64 text.</summary>
        private static string Aes(bool encrypt, string text, string key)
        {
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                var input = encrypt ? Encoding.UTF8.GetBytes(text) : Convert.FromBase64String(text);
                using (var transform = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    var output = transform.TransformFinalBlock(input, 0, input.Length);
                    return encrypt ? Convert.ToBase64String(output) : Encoding.UTF8.GetString(output);
                }
            }
        }

        private string LoadOrCreateKeys(out AsymmetricKeyParameter privateKey)
        {
            string privateFile = Path.Combine(DataDir, "rsa-private.txt"), publicFile = Path.Combine(DataDir, "rsa-public.txt");
            if (!File.Exists(privateFile) || !File.Exists(publicFile))
            {
                var generator = new RsaKeyPairGenerator();
                generator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
                var pair = generator.GenerateKeyPair();
                File.WriteAllText(privateFile, Convert.ToBase64String(PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private).GetDerEncoded()));
                File.WriteAllText(publicFile, Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded()));
            }
            privateKey = PrivateKeyFactory.CreateKey(Convert.FromBase64String(File.ReadAllText(privateFile).Trim()));
            return File.ReadAllText(publicFile).Trim();
        }

        #endregion

        #region control host state

        private bool BindDatabases(string serial, JObject json)
        {
            lock (_lock)
            {
                var databases = Section(_binds, "databases");
                foreach (var db in (json["databases"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    db["clientSerialNo"] = serial;
                    db["bindTime"] = DateTime.Now;
                    databases[(string)db["databaseKey"] ?? ""] = db;
                }
                SaveJson("binds.json", _binds);
            }
            return true;
        }

        private static string BreakPointKey(JObject json) => json["databaseKey"] + "/" + json["scriptName"];

        private bool SaveBreakPoint(JObject json, bool delete)
        {
            lock (_lock)
            {
                var key = BreakPointKey(json);
                var found = _breakPoints.Remove(key);
                if (!delete) _breakPoints[key] = json;
                SaveJson("breakpoints.json", _breakPoints);
                return delete ? found : true;
            }
        }

        /// <summary>Offers the highest packages/&lt;version&gt;.* file; forced when it is newer than the client's version.</summary>
        private JObject ClientUpdate(JObject json)
        {
            var dir = Path.Combine(DataDir, "packages");
            var newest = (Directory.Exists(dir) ? Directory.GetFiles(dir) : new string[0])
                .Select(f => new { File = f, Version = ParseVersion(Path.GetFileNameWithoutExtension(f)) })
                .Where(p => p.Version != null).OrderByDescending(p => p.Version).FirstOrDefault();
            if (newest == null) return new JObject { ["forceUpdate"] = false, ["url"] = "", ["size"] = 0 };
            var current = ParseVersion((string)json["ver"]);
            return new JObject
            {
                ["forceUpdate"] = current == null || newest.Version > current,
                ["url"] = BaseUrl + "/packages/" + Uri.EscapeDataString(Path.GetFileName(newest.File)),
                ["size"] = (new FileInfo(newest.File).Length + 1023) / 1024,
                ["version"] = newest.Version.ToString()
            };
        }

        private static Version ParseVersion(string text) => Version.TryParse(text ?? "", out var v) ? v : null;

        private bool AppendLine(string relativeFile, JObject json, string serial)
        {
            json["receivedTime"] = DateTime.Now;
            json["headerClientSerialNo"] = serial;
            lock (_lock)
            {
                var file = Path.Combine(DataDir, relativeFile);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllText(file, json.ToString(Formatting.None) + Environment.NewLine);
            }
            return true;
        }

        #endregion

        #region data host: resumable uploads

        private string PartFile(string kind, string id) =>
            Path.Combine(DataDir, "received", kind, ".parts", Regex.Replace(id ?? "", @"[^\w\-]", "_"));

        private long PartLength(string kind, string id)
        {
            lock (_lock)
            {
                var file = PartFile(kind, id);
                return File.Exists(file) ? new FileInfo(file).Length : 0;
            }
        }

        /// <summary>
        /// Writes the "file" part at param.startPosition into the partial file of this upload id; once its MD5
        /// equals the expected one it is moved to received/&lt;kind&gt;/&lt;nameFormat with the sent file name&gt;.
        /// </summary>
        private JObject Receive(string kind, string id, JObject json, Dictionary<string, Part> parts, string expectedMd5, string nameFormat)
        {
            if (parts == null || !parts.TryGetValue("file", out var file) || string.IsNullOrEmpty(id)) return Fail(3, "no file");
            var start = (long?)json["startPosition"] ?? 0;
            lock (_lock)
            {
                var partFile = PartFile(kind, id);
                Directory.CreateDirectory(Path.GetDirectoryName(partFile));
                using (var fs = new FileStream(partFile, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    if (start > fs.Length) return Fail(4, "position " + start + " beyond " + fs.Length);
                    fs.SetLength(start);
                    fs.Seek(start, SeekOrigin.Begin);
                    fs.Write(file.Data, 0, file.Data.Length);
                }
                string md5;
                using (var fs = File.OpenRead(partFile)) md5 = Md5(fs);
                // Not all there yet (or damaged): the part stays, getAppendInfo then answers its length.
                if (!string.IsNullOrEmpty(expectedMd5) && !string.Equals(md5, expectedMd5, StringComparison.OrdinalIgnoreCase))
                    return Fail(5, "incomplete: " + new FileInfo(partFile).Length + " bytes, md5 " + md5);
                var target = Path.Combine(DataDir, "received", kind, string.Format(nameFormat, Path.GetFileName(file.FileName ?? id)));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target)) File.Delete(target);
                File.Move(partFile, target);
                json["storedFile"] = target;
                json["receivedTime"] = DateTime.Now;
                File.AppendAllText(Path.Combine(DataDir, "received", kind, "uploads.jsonl"), json.ToString(Formatting.None) + Environment.NewLine);
            }
            return Ok(true);
        }

        private sealed class Part
        {
            public string FileName;
            public byte[] Data;
        }

        private static Dictionary<string, Part> Multipart(byte[] body, string contentType)
        {
            var parts = new Dictionary<string, Part>(StringComparer.OrdinalIgnoreCase);
            var boundaryMatch = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!boundaryMatch.Success) return parts;
            var boundary = Encoding.ASCII.GetBytes("--" + boundaryMatch.Groups[1].Value);
            var headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");
            var pos = IndexOf(body, boundary, 0);
            while (pos >= 0)
            {
                var start = pos + boundary.Length;
                if (start + 2 > body.Length || (body[start] == '-' && body[start + 1] == '-')) break;
                var headersEnd = IndexOf(body, headerEnd, start);
                var next = headersEnd < 0 ? -1 : IndexOf(body, boundary, headersEnd + 4);
                if (next < 0) break;
                var headers = Encoding.UTF8.GetString(body, start, headersEnd - start);
                var name = Regex.Match(headers, "(?:^|;)\\s*name=\"?([^\";\\r\\n]+)\"?", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var fileName = Regex.Match(headers, "(?:^|;)\\s*filename=\"?([^\";\\r\\n]+)\"?", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                var data = new byte[Math.Max(0, next - 2 - (headersEnd + 4))];
                Array.Copy(body, headersEnd + 4, data, 0, data.Length);
                if (name.Success) parts[name.Groups[1].Value] = new Part { FileName = fileName.Success ? fileName.Groups[1].Value : null, Data = data };
                pos = next;
            }
            return parts;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        #endregion

        private static string Md5(byte[] bytes) { using (var md5 = MD5.Create()) return Hex(md5.ComputeHash(bytes)); }

        private static string Md5(Stream stream) { using (var md5 = MD5.Create()) return Hex(md5.ComputeHash(stream)); }

        private static string Hex(byte[] hash) => string.Concat(hash.Select(b => b.ToString("x2")));

        private static JObject Section(JObject root, string name) => root[name] as JObject ?? (JObject)(root[name] = new JObject());

        private JObject LoadJson(string name)
        {
            var file = Path.Combine(DataDir, name);
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
        }

        private void SaveJson(string name, JObject value) => File.WriteAllText(Path.Combine(DataDir, name), value.ToString(Formatting.Indented));
    }
}
