// Stand-in for the SF (食方) recognition plugin ScaleAIFileSF\SFScalePlugin.exe that AiJob_SF starts and drives:
// HTTP POST http://127.0.0.1:5567/cmd/ with {"cmd":n,...} → {"cmd":n,"status":0|1,"message":...,...}, and TCP 127.0.0.1:5566,
// which the watchdog connects to (frames FEEE_<json>_EEEF get the same answers). Commands: 100 init, 103 option window,
// 200 recognise, 201 confirm, 202 activate, 203 activation state, 204 camera frame, 207 remove learned data (all / one code),
// 208 deactivate, 211 export, 212 import, 213 item picture, 214/215 set/get recognition area, 219 quit, 220 product list,
// 228 licence state, 229 free trial.
// State (products, learned data, area, trial start) is kept in sfplugin-data.json beside the exe.
// Recognition rule (the stand-in has no camera): 200 answers the products confirmed (201) most recently, newest first,
// each once, only those still in the product list (220), at most topK; nothing learned → empty list.
// Activation (202) refuses every licence, as the vendor's licence server does for a key nobody bought; recognising needs the
// 30-day trial (229, once, counted from its start).
// The process exits on 219, when the watchdog's TCP connection closes, or when nobody connects within 60 s.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

[assembly: AssemblyFileVersion("3.5.203.551")]

public class Learned
{
    public string code { get; set; }
    public string name { get; set; }
    public DateTime time { get; set; }
}

public class PluginData
{
    public List<Dictionary<string, object>> products { get; set; } = new List<Dictionary<string, object>>();
    public List<Learned> learned { get; set; } = new List<Learned>();
    public Dictionary<string, object> area { get; set; }
    public DateTime? trialStart { get; set; }
}

static class Program
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sfplugin-data.json");
    static readonly object Lock = new object();
    static readonly HashSet<string> Requests = new HashSet<string>();
    static PluginData data;
    static bool inited;
    static bool connected;

    static void Main()
    {
        data = File.Exists(DataFile) ? Json.Deserialize<PluginData>(File.ReadAllText(DataFile)) : new PluginData();
        HttpListener http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:5567/cmd/");
        http.Start();
        TcpListener tcp = new TcpListener(IPAddress.Loopback, 5566);
        tcp.Start();
        new Thread(() => Watchdog(tcp)) { IsBackground = true }.Start();
        new Thread(() => { Thread.Sleep(60000); if (!connected) Environment.Exit(0); }) { IsBackground = true }.Start();
        Console.WriteLine("SFScalePlugin stand-in on 127.0.0.1:5567 and :5566");
        while (true)
        {
            HttpListenerContext ctx = http.GetContext();
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            string reply = Handle(body, out bool quit);
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            ctx.Response.ContentType = "application/json; charset=UTF-8";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
            if (quit) Environment.Exit(0);
        }
    }

    // 看门狗的连接：断开即退出；收到的帧照 HTTP 一样回答
    static void Watchdog(TcpListener tcp)
    {
        using (Socket s = tcp.AcceptSocket())
        {
            connected = true;
            byte[] buffer = new byte[1 << 20];
            string pending = "";
            int n;
            while ((n = s.Receive(buffer)) > 0)
            {
                pending += Encoding.UTF8.GetString(buffer, 0, n);
                int end;
                while (pending.StartsWith("FEEE_") && (end = pending.IndexOf("_EEEF")) > 0)
                {
                    string reply = Handle(pending.Substring(5, end - 5), out bool quit);
                    pending = pending.Substring(end + 5);
                    s.Send(Encoding.UTF8.GetBytes("FEEE_" + reply + "_EEEF"));
                    if (quit) Environment.Exit(0);
                }
            }
        }
        Environment.Exit(0);
    }

    static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }

    static string Str(Dictionary<string, object> o, string key) { return o != null && o.TryGetValue(key, out object v) && v != null ? v.ToString() : ""; }

    static string Handle(string body, out bool quit)
    {
        quit = false;
        Dictionary<string, object> req = Obj(Json.DeserializeObject(body));
        int cmd = int.Parse(Str(req, "cmd"));
        Dictionary<string, object> rsp = new Dictionary<string, object> { { "cmd", cmd }, { "status", 0 }, { "message", "" } };
        lock (Lock)
        {
            string error = Run(cmd, req, rsp, ref quit);
            if (error != null)
            {
                rsp["status"] = 1;
                rsp["message"] = error;
            }
            File.WriteAllText(DataFile, Json.Serialize(data));
        }
        Console.WriteLine(cmd + " -> " + rsp["status"] + " " + rsp["message"]);
        return Json.Serialize(rsp);
    }

    static int TrialDaysLeft() { return data.trialStart == null ? -1 : 30 - (int)(DateTime.Now - data.trialStart.Value).TotalDays; }

    /// <summary>处理一条命令，出错时返回错误信息</summary>
    static string Run(int cmd, Dictionary<string, object> req, Dictionary<string, object> rsp, ref bool quit)
    {
        switch (cmd)
        {
            case 100:
                if (Str(req, "appAuth") == "") return "授权码为空";
                inited = true;
                return null;
            case 103:
                return null;
            case 200:
                if (!inited) return "插件未初始化";
                if (TrialDaysLeft() < 0) return "插件未激活";
                string id = Guid.NewGuid().ToString("N");
                Requests.Add(id);
                int topK = int.TryParse(Str(req, "topK"), out int k) && k > 0 ? k : 5;
                rsp["requestId"] = id;
                rsp["data"] = data.learned.OrderByDescending(l => l.time).Select(l => l.code).Distinct()
                    .Select(c => data.products.Find(p => Str(p, "code") == c)).Where(p => p != null).Take(topK).ToList();
                return null;
            case 201:
                if (!Requests.Contains(Str(req, "requestId"))) return "识别请求不存在";
                Dictionary<string, object> item = Obj(req["data"]);
                if (Str(item, "code") == "") return "商品编码为空";
                data.learned.Add(new Learned { code = Str(item, "code"), name = Str(item, "name"), time = DateTime.Now });
                return null;
            case 202:
                return "激活码无效";
            case 203:
                rsp["data"] = new Dictionary<string, object> { { "activated", "0" }, { "license", "" } };
                return null;
            case 204:
                rsp["img"] = Convert.ToBase64String(Frame());
                return null;
            case 207:
                string code = Str(req, "code");
                if (req.ContainsKey("code"))
                {
                    data.learned.RemoveAll(l => l.code == code);
                    data.products.RemoveAll(p => Str(p, "code") == code);
                }
                else
                {
                    data.learned.Clear();
                }
                return null;
            case 208:
                return "插件未激活";
            case 211:
                string dir = Str(req, "outputDir");
                if (!Directory.Exists(dir)) return "导出目录不存在";
                string file = Path.Combine(dir, "sf-learned-" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".json");
                File.WriteAllText(file, Json.Serialize(data.learned));
                rsp["file"] = file;
                return null;
            case 212:
                if (!File.Exists(Str(req, "file"))) return "导入文件不存在";
                data.learned = Json.Deserialize<List<Learned>>(File.ReadAllText(Str(req, "file")));
                return null;
            case 213:
                string save = Str(req, "savefile");
                Directory.CreateDirectory(Path.GetDirectoryName(save));
                File.WriteAllBytes(save, Draw(96, 96, Str(req, "name"), ImageFormat.Jpeg, null));
                return null;
            case 214:
                data.area = Obj(req["data"]);
                return null;
            case 215:
                rsp["data"] = data.area ?? Area(0, 0, 640, 480);
                return null;
            case 219:
                quit = true;
                return null;
            case 220:
                data.products = ((IEnumerable)req["data"]).Cast<object>().Select(Obj).Where(p => Str(p, "code") != "").ToList();
                return null;
            case 228:
                int days = TrialDaysLeft();
                rsp["data"] = new Dictionary<string, object> { { "state", days < 0 && data.trialStart == null ? "2" : days < 0 ? "3" : "1" }, { "remainingDays", Math.Max(days, 0) } };
                return null;
            case 229:
                if (data.trialStart != null) return "已试用过，试用期" + (TrialDaysLeft() < 0 ? "已结束" : "未结束");
                data.trialStart = DateTime.Now;
                return null;
        }
        return "不支持的命令:" + cmd;
    }

    static Dictionary<string, object> Point(int x, int y) { return new Dictionary<string, object> { { "x", x }, { "y", y } }; }

    static Dictionary<string, object> Area(int l, int t, int r, int b)
    {
        return new Dictionary<string, object> { { "topLeft", Point(l, t) }, { "topRight", Point(r, t) }, { "bottomLeft", Point(l, b) }, { "bottomRight", Point(r, b) } };
    }

    // 相机画面：识别区域框与商品/学习数
    static byte[] Frame()
    {
        Dictionary<string, object> a = data.area ?? Area(0, 0, 640, 480);
        Point[] pts = new[] { "topLeft", "topRight", "bottomRight", "bottomLeft" }.Select(k => new Point(int.Parse(Str(Obj(a[k]), "x")), int.Parse(Str(Obj(a[k]), "y")))).ToArray();
        return Draw(640, 480, "products " + data.products.Count + ", learned " + data.learned.Count, ImageFormat.Png, pts);
    }

    static byte[] Draw(int width, int height, string text, ImageFormat format, Point[] polygon)
    {
        using (Bitmap bmp = new Bitmap(width, height))
        using (Graphics g = Graphics.FromImage(bmp))
        using (MemoryStream ms = new MemoryStream())
        {
            g.Clear(Color.White);
            if (polygon != null) g.DrawPolygon(Pens.Red, polygon);
            g.DrawString(text, SystemFonts.DefaultFont, Brushes.Black, 2, 2);
            bmp.Save(ms, format);
            return ms.ToArray();
        }
    }
}
