// Stand-in for the IOT upgrade server the AI scale (006 IOT_Job) asks: POST <base>/api/queryUpgradeVersion with
// {timestamp, terminalType, deviceId, localMac, sn, terminalId, reqData{appId, clerkId, mac, osType, version}, sign}
// → {code, msg, data{needUpgrade, version, fullUrl, remark, forceUpdate}}, and GET <base>/packages/<name>.zip.
// Usage: mono IotUpgradeStandIn.exe [port]   (default 18480; point kmjxc.ini [AIScale] iot_url at http://127.0.0.1:<port>/api/queryUpgradeVersion)
// Answers: appId SCALEAI20 (the AI scale program): needs upgrade when the asked version is below Latest["SCALEAI20"]
// (2.1.1.3, forced), remark = description, fullUrl = package scaleai20.zip (ScaleAIFile/aiscale-version.txt = that version).
// appId SCALEAI20SDK (algorithm SDK packages, chosen by the version the engine asks with, as the code does): 1.0.0.2 → sf-sdk.zip
// (the SF plugin stand-in SFScalePlugin.exe when found beside this server, and sdk-version.txt), 1.0.0.3 → yoyo-sdk.zip
// (yutooaisdk.exe, the file the YoYo SDK stand-in looks for, and sdk-version.txt); the URL comes in remark, as the code reads it.
// Other appIds/versions: no upgrade. The sign is required but not checked (the salt is not known here).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IotUpgradeStandIn
{
    public static class Server
    {
        /// <summary>appId → 最新版本</summary>
        public static readonly Dictionary<string, string> Latest = new Dictionary<string, string> { { "SCALEAI20", "2.1.1.3" } };
        /// <summary>SCALEAI20SDK 的请求版本 → 包名</summary>
        public static readonly Dictionary<string, string> SdkPackages = new Dictionary<string, string> { { "1.0.0.2", "sf-sdk" }, { "1.0.0.3", "yoyo-sdk" } };
        private static readonly Dictionary<string, byte[]> Packages = new Dictionary<string, byte[]>();
        private static HttpListener listener;
        private static string baseUrl;

        public static string Start(int port)
        {
            baseUrl = "http://127.0.0.1:" + port + "/";
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string plugin = new[] { Path.Combine(dir, "SFScalePlugin.exe"), Path.Combine(dir, "ScaleAIFileSF", "SFScalePlugin.exe") }.FirstOrDefaultExisting();
            Packages["sf-sdk"] = Zip(new Dictionary<string, byte[]> { { "sdk-version.txt", Encoding.UTF8.GetBytes("SF 1.0.0.2") }, { "SFScalePlugin.exe", plugin == null ? null : File.ReadAllBytes(plugin) } });
            Packages["yoyo-sdk"] = Zip(new Dictionary<string, byte[]> { { "sdk-version.txt", Encoding.UTF8.GetBytes("YoYo 1.0.0.3") }, { "yutooaisdk.exe", Encoding.UTF8.GetBytes("YoYo SDK stand-in: the SDK library runs in-process") } });
            Packages["scaleai20"] = Zip(new Dictionary<string, byte[]> { { "ScaleAIFile/aiscale-version.txt", Encoding.UTF8.GetBytes(Latest["SCALEAI20"]) } });
            listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return baseUrl + "api/queryUpgradeVersion";
        }

        private static string FirstOrDefaultExisting(this string[] paths)
        {
            foreach (string p in paths) if (File.Exists(p)) return p;
            return null;
        }

        private static byte[] Zip(Dictionary<string, byte[]> files)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create))
                {
                    foreach (KeyValuePair<string, byte[]> f in files)
                    {
                        if (f.Value == null) continue;
                        using (Stream s = zip.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
                    }
                }
                return ms.ToArray();
            }
        }

        private static void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                string path = ctx.Request.Url.AbsolutePath;
                byte[] body;
                if (path.StartsWith("/packages/") && path.EndsWith(".zip") && Packages.TryGetValue(path.Substring(10, path.Length - 14), out body))
                {
                    ctx.Response.ContentType = "application/zip";
                }
                else if (path == "/api/queryUpgradeVersion" && ctx.Request.HttpMethod == "POST")
                {
                    body = Encoding.UTF8.GetBytes(Query(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd()));
                    ctx.Response.ContentType = "application/json";
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                    body = new byte[0];
                }
                Console.WriteLine(ctx.Request.HttpMethod + " " + path + " -> " + ctx.Response.StatusCode);
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
        }

        private static string Query(string request)
        {
            JObject req = JObject.Parse(request);
            JObject data = req["reqData"] as JObject;
            if (string.IsNullOrEmpty((string)req["sign"]) || data == null)
            {
                return JsonConvert.SerializeObject(new { code = "290001", msg = "签名或业务参数缺失" });
            }
            string appId = (string)data["appId"], version = (string)data["version"];
            Console.WriteLine("queryUpgradeVersion " + appId + " " + version);
            if (appId == "SCALEAI20SDK" && SdkPackages.TryGetValue(version ?? "", out string package))
            {
                return JsonConvert.SerializeObject(new { code = "0", msg = "", data = new { needUpgrade = true, version, fullUrl = baseUrl + "packages/" + package + ".zip", remark = baseUrl + "packages/" + package + ".zip", forceUpdate = "0" } });
            }
            if (Latest.TryGetValue(appId ?? "", out string latest) && Version.TryParse(version, out Version asked) && asked < new Version(latest))
            {
                return JsonConvert.SerializeObject(new { code = "0", msg = "", data = new { needUpgrade = true, version = latest, fullUrl = baseUrl + "packages/scaleai20.zip", remark = "升级到 " + latest, forceUpdate = "1" } });
            }
            return JsonConvert.SerializeObject(new { code = "0", msg = "", data = new { needUpgrade = false, version } });
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            Console.WriteLine("IOT upgrade stand-in: " + Server.Start(args.Length > 0 ? int.Parse(args[0]) : 18480));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
