// Stand-in for the servers kmdown (007) talks to: the patch lookup service (GET .../GetProductUpdateUrl?product=<extraction code>),
// the resource-list API (POST .../queryList) and the file host (HEAD with Content-Length, GET with Range).
// Usage: mono KmDownServer.exe <port>   (listens on http://127.0.0.1:<port>/, logs each request on stdout)
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

static class Program
{
    // 提取码 → 补丁版本
    static readonly Dictionary<string, string> Codes = new Dictionary<string, string> { { "KM2612A", "2026.12.01" }, { "KM2612B", "2026.12.08" } };
    static readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    static string Base;

    static void Main(string[] args)
    {
        Base = "http://127.0.0.1:" + int.Parse(args[0]) + "/";
        foreach (string version in Codes.Values)
            Files[version + ".zip"] = Zip(new Dictionary<string, byte[]>
            {
                { "kmjxc.ver", Encoding.UTF8.GetBytes(version) },
                { "patch/readme.txt", Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("patch " + version + "\r\n", 200))) },
            });
        string shell = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMCommunity.Assistant.Shell.exe");
        Files["assistant.zip"] = Zip(new Dictionary<string, byte[]> { { "KMCommunity.Assistant.Shell.exe", File.ReadAllBytes(shell) } });

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(Base);
        listener.Start();
        Console.WriteLine("listening " + Base);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            try { Handle(ctx.Request, ctx.Response); }
            catch (Exception ex) { Console.WriteLine("error " + ex.Message); }
            finally { try { ctx.Response.Close(); } catch { } }
        }
    }

    static byte[] Zip(Dictionary<string, byte[]> entries)
    {
        using (MemoryStream ms = new MemoryStream())
        {
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var e in entries)
                    using (Stream s = zip.CreateEntry(e.Key).Open())
                        s.Write(e.Value, 0, e.Value.Length);
            return ms.ToArray();
        }
    }

    static void Handle(HttpListenerRequest req, HttpListenerResponse rsp)
    {
        string path = req.Url.AbsolutePath;
        Console.WriteLine(req.HttpMethod + " " + req.Url.PathAndQuery + (req.Headers["Range"] != null ? " Range: " + req.Headers["Range"] : ""));
        if (path.EndsWith("/GetProductUpdateUrl"))
        {
            string code = (req.QueryString["product"] ?? "").Trim();
            var product = Codes.TryGetValue(code, out string version)
                ? new[] { new { file_url = Base + "files/" + version + ".zip", version_no = version, file_desc = "补丁 " + version + " (" + code + ")" } }
                : new object[0];
            Json(rsp, new { ResultCode = "1", product });
        }
        else if (path.EndsWith("/queryList") && req.HttpMethod == "POST")
        {
            new StreamReader(req.InputStream).ReadToEnd();
            Json(rsp, new { code = 0, msg = "", data = new[] { new { name = "ERP助手", type = 2, url = Base + "files/assistant.zip", version = "1.0.0" } } });
        }
        else if (path.StartsWith("/files/") && Files.TryGetValue(path.Substring(7), out byte[] data))
        {
            long from = 0, to = data.Length - 1;
            string range = req.Headers["Range"];
            // Only the forms bytes=first-last and bytes=first- are read. HTTP range requests (RFC
            // 7233) also allow a suffix range such as bytes=-500, which asks for the last 500
            // bytes, and a comma-separated list of ranges. Neither is served here. A first byte
            // past the end of the file gets no 416 answer.
            if (range != null && range.StartsWith("bytes="))
            {
                string[] ft = range.Substring(6).Split('-');
                from = long.Parse(ft[0]);
                if (ft[1] != "") to = Math.Min(long.Parse(ft[1]), to);
                rsp.StatusCode = 206;
                rsp.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
            }
            rsp.ContentLength64 = to - from + 1;
            if (req.HttpMethod != "HEAD")
                rsp.OutputStream.Write(data, (int)from, (int)(to - from + 1));
        }
        else
            rsp.StatusCode = 404;
    }

    static void Json(HttpListenerResponse rsp, object body)
    {
        byte[] b = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
        rsp.ContentType = "application/json; charset=utf-8";
        rsp.ContentLength64 = b.Length;
        rsp.OutputStream.Write(b, 0, b.Length);
    }
}
