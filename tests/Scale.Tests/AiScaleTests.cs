using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Km_CalculateWeightScale;
using Km_CalculateWeightScale.AIScale20;
using Km_CalculateWeightScale.AIScale20.AIFactory;
using Km_CalculateWeightScale.Entity;
using Newtonsoft.Json.Linq;
using Vallanor.Common;
using Xunit;

namespace Scale.Tests
{
    /// <summary>
    /// AI 识别的测试环境：程序目录（Application.StartupPath）下装好算法（食方插件替身、由图 SDK 标记文件），
    /// IOT 升级服务替身在本进程里，kmjxc.ini [AIScale] iot_url 指向它
    /// </summary>
    internal static class AiEnv
    {
        public static readonly string AppDir = Application.StartupPath;
        private static string iotUrl;

        public static readonly List<ItemImaPath> Items = new List<ItemImaPath> { new ItemImaPath { Itemno = "1001", ItemName = "苹果" }, new ItemImaPath { Itemno = "1002", ItemName = "香蕉" } };
        public static readonly LocalItemInfo Apple = new LocalItemInfo { ItemNo = "1001", ItemName = "苹果", BAR = 1, ItemSubno = "6901001" };

        public static string IotUrl
        {
            get
            {
                if (iotUrl == null)
                {
                    TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                    free.Start();
                    int port = ((IPEndPoint)free.LocalEndpoint).Port;
                    free.Stop();
                    iotUrl = IotUpgradeStandIn.Server.Start(port);
                }
                return iotUrl;
            }
        }

        /// <summary>
        /// 新的 kmjxc.ini（秤与 [AIScale]），算法文件就位，算法替身的状态清空
        /// </summary>
        public static Km_IniFile Setup(string aiType, string snno)
        {
            // 由图算法初始化时把当前目录换成程序目录（秤替身的 zqebsdk_state.txt 随当前目录），这里先换好
            Directory.SetCurrentDirectory(AppDir);
            string sf = Path.Combine(AppDir, "ScaleAIFileSF");
            Directory.CreateDirectory(sf);
            string plugin = Path.Combine(Environment.CurrentDirectory, "ScaleAIFileSF", "SFScalePlugin.exe");
            if (Path.GetFullPath(plugin) != Path.GetFullPath(Path.Combine(sf, "SFScalePlugin.exe")))
            {
                File.Copy(plugin, Path.Combine(sf, "SFScalePlugin.exe"), true);
            }
            File.Delete(Path.Combine(sf, "sfplugin-data.json"));
            Directory.CreateDirectory(Path.Combine(AppDir, "YoYoSDK"));
            File.WriteAllText(Path.Combine(AppDir, "YoYoSDK", "yutooaisdk.exe"), "sdk");
            File.Delete(Path.Combine(AppDir, "YoYoSDK", "yoyo-standin.json"));
            Directory.CreateDirectory(Path.Combine(AppDir, "ScaleAIFile", "wmdigitImages"));
            File.Delete(Path.Combine(AppDir, "ScaleAIFile", "ItemAndImagePath.xml"));

            File.Delete(Path.Combine(AppDir, "kmjxc.ini"));
            Km_IniFile ini = new Km_IniFile(Path.Combine(AppDir, "kmjxc.ini"));
            foreach (KeyValuePair<string, string> pair in new Dictionary<string, string> { { "ScaleType", "ZhiQi_PC" }, { "ScalePort", "COM2" }, { "BaudRate", "9600" }, { "HideWindow", "1" }, { "ItemHandle", "4242" }, { "ItemNo", "1001" } })
            {
                ini.IniWriteValue("SCALE", pair.Key, pair.Value);
            }
            ini.IniWriteValue("AIScale", "AIType", aiType);
            ini.IniWriteValue("AIScale", "Ym_snno", snno);
            ini.IniWriteValue("AIScale", "HandleSet", "77");
            ini.IniWriteValue("AIScale", "iot_url", IotUrl);
            Km_WmAceSetting.ReadIni();
            Km_WmAceSetting.SyncItemFlag = false;
            Km_WmAceSetting.ERPItems = new List<LocalItemInfo> { Apple, new LocalItemInfo { ItemNo = "1002", ItemName = "香蕉", BAR = 2 } };
            Km_WmAceSetting.ERPItemsPath = Items.Select(i => new ItemImaPath { Itemno = i.Itemno, ItemName = i.ItemName }).ToList();
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "zqebsdk_state.txt"), "weight=0.350\nstable=1\n");
            return ini;
        }

        /// <summary>
        /// 秤上的重量（由图识别时取 Km_ScaleFun.ScaleParm）
        /// </summary>
        public static Km_ScaleFun Tray(string weight)
        {
            Km_ScaleFun fun = Km_ScaleCommon.km_scalefun ?? new Km_ScaleFun();
            fun.ScaleParm.Weight = weight;
            fun.ScaleParm.Stable = "True";
            return fun;
        }

        public static List<string> Recognise(IAiJob job, out Km_MatchRsp rsp)
        {
            rsp = new Km_MatchRsp();
            Assert.Equal(0, job.MachingItem(ref rsp));
            return rsp.Data.Select(d => d.ProductCode).ToList();
        }

        /// <summary>
        /// 导出时的“选择文件夹”窗口：选 dir 并按确定
        /// </summary>
        public static void AnswerFolderDialog(string dir)
        {
            Timer person = new Timer { Interval = 200 };
            person.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<TreeView>().Any());
                if (form == null) return;
                person.Stop();
                // Mono 的对话框窗体在 owner 字段里记着 FolderBrowserDialog
                FolderBrowserDialog dialog = (FolderBrowserDialog)form.GetType().GetField("owner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                dialog.SelectedPath = dir;
                ((Button)form.AcceptButton).PerformClick();
            };
            person.Start();
        }

        public static void Pump(int ms, Func<bool> until = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms && (until == null || !until()))
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "scale-ai-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// 食方插件（替身 SFScalePlugin.exe，由 AiJob_SF 启动、看门狗守着，经 HTTP 5567 驱动）。
    /// 插件进程与看门狗是静态的，停了马上再起会与旧看门狗相争，所以一个测试里走完一次启动到释放
    /// </summary>
    public class AiJobSfTests
    {
        [Fact]
        public void Sf_Jobs_FromInitToRelease()
        {
            AiEnv.Setup("SF", "");
            AiJob_SF job = new AiJob_SF();
            try
            {
                Assert.Equal(0, job.Init());
                // 激活、同步商品、识别（未学过为空）、人工标记、再识别、确认
                Assert.Equal(0, job.BindPos("SF-TEST-0001"));
                Assert.Equal(0, job.SysnItem(AiEnv.Items));
                Assert.Empty(AiEnv.Recognise(job, out Km_MatchRsp rsp));
                Assert.Equal(0, job.FeedBack_Hand(rsp.MatchingId, AiEnv.Apple));
                Assert.Equal(new[] { "1001" }, AiEnv.Recognise(job, out rsp));
                Assert.Equal(0, job.FeedBack(AiEnv.Apple, rsp));

                // 导出、清空、导入、删除商品
                string dir = AiEnv.TempDir();
                AiEnv.AnswerFolderDialog(dir);
                Assert.Equal(0, job.Export(out string path));
                Assert.Equal(dir, Path.GetDirectoryName(path));
                Assert.Equal(0, job.Clear());
                Assert.Empty(AiEnv.Recognise(job, out rsp));
                Assert.Equal(0, job.Import(path));
                Assert.Equal(new[] { "1001" }, AiEnv.Recognise(job, out rsp));
                Assert.Equal(0, job.DelItem(AiEnv.Apple));
                Assert.Empty(AiEnv.Recognise(job, out rsp));

                // 解绑后不能识别；试用开始后可以
                Assert.Equal(0, job.UnBindPos(""));
                Assert.Equal(-8010, job.MachingItem(ref rsp));
                Assert.Equal("插件未激活", rsp.RetMsg);
                Assert.Equal(0, job.Probation());
                AiEnv.Recognise(job, out rsp);

                // 识别区域、相机画面、配图
                CameraPointSetting area = new CameraPointSetting { LeftTop = new Point(10, 20), RightTop = new Point(300, 20), LeftBottom = new Point(10, 200), RightBottom = new Point(300, 200) };
                Assert.Equal(0, job.SaveCameraPoint(area));
                Assert.Equal(new Point(300, 200), job.GetCameraPoint().RightBottom);
                Assert.True(job.OpenCameraAreaOut());
                Assert.Equal(0, job.GetBitmap(out byte[] pic));
                using (Image frame = Image.FromStream(new MemoryStream(pic)))
                {
                    Assert.Equal(640, frame.Width);
                }
                string image = "";
                Assert.Equal(0, job.DownImag("1001", "苹果", ref image));
                Assert.Equal("wmdigitImages\\苹果.jpg", image);
                Assert.NotNull(Image.FromFile(Path.Combine(AiEnv.AppDir, "ScaleAIFile", "wmdigitImages", "苹果.jpg")));
            }
            finally
            {
                Assert.Equal(0, job.UnInit());
            }
            // 释放后插件退出，不再听 5567
            AiEnv.Pump(10000, () => !PluginListening());
            Assert.False(PluginListening());
        }

        private static bool PluginListening()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, 5567);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 由图 SDK（替身 YoYo.YuTooAiSDK，按重量学习）
    /// </summary>
    public class AiJobYoYoTests
    {
        [Fact]
        public void YoYo_InitActivateSyncRecogniseMarkConfirm()
        {
            AiEnv.Setup("YoYo", "");
            AiEnv.Tray("0.350");
            AiJob_Yoyo job = new AiJob_Yoyo();
            Assert.Equal(0, job.Init());
            Km_MatchRsp refused = new Km_MatchRsp();
            Assert.Equal(-7001, job.MachingItem(ref refused));
            Assert.Equal(0, job.BindPos("YY-TEST-0001"));
            Assert.Equal(0, job.SysnItem(AiEnv.Items));
            Assert.Empty(AiEnv.Recognise(job, out Km_MatchRsp first));
            Assert.Equal(0, job.FeedBack_Hand(first.MatchingId, AiEnv.Apple));
            Assert.Equal(new[] { "1001" }, AiEnv.Recognise(job, out Km_MatchRsp second));
            Assert.Equal(0, job.FeedBack(AiEnv.Apple, second));
            Assert.Equal(0, job.UnInit());
        }

        [Fact]
        public void YoYo_ExportClearImportDelete()
        {
            AiEnv.Setup("YoYo", "");
            AiEnv.Tray("0.350");
            AiJob_Yoyo job = new AiJob_Yoyo();
            Assert.Equal(0, job.Init());
            Assert.Equal(0, job.BindPos("YY-TEST-0001"));
            Assert.Equal(0, job.SysnItem(AiEnv.Items));
            AiEnv.Recognise(job, out Km_MatchRsp rsp);
            Assert.Equal(0, job.FeedBack_Hand(rsp.MatchingId, AiEnv.Apple));

            string dir = AiEnv.TempDir();
            AiEnv.AnswerFolderDialog(dir);
            Assert.Equal(0, job.Export(out string path));
            Assert.Equal(32, Path.GetFileNameWithoutExtension(path).Length);
            Assert.Equal(0, job.Clear());
            Assert.Equal(0, job.SysnItem(AiEnv.Items));
            Assert.Empty(AiEnv.Recognise(job, out rsp));
            Assert.Equal(0, job.Import(path));
            Assert.Equal(new[] { "1001" }, AiEnv.Recognise(job, out rsp));
            Assert.Equal(0, job.DelItem(AiEnv.Apple));
            Assert.Equal(0, job.UnInit());
        }

        [Fact]
        public void YoYo_FramePicturesUnbindRelease()
        {
            AiEnv.Setup("YoYo", "");
            AiJob_Yoyo job = new AiJob_Yoyo();
            Assert.Equal(0, job.Init());
            Assert.True(job.OpenCameraAreaOut());
            Assert.Equal(0, job.GetBitmap(out byte[] pic));
            using (Image frame = Image.FromStream(new MemoryStream(pic)))
            {
                Assert.Equal(320, frame.Width);
            }

            Assert.Equal(0, job.GetBatchMatchImages());
            string image = "";
            Assert.Equal(0, job.DownImag_new("1001", "苹果", ref image));
            Assert.Equal("wmdigitImages\\1001.png", image);
            Assert.NotNull(Image.FromFile(Path.Combine(AiEnv.AppDir, "ScaleAIFile", "wmdigitImages", "1001.png")));
            DownImageMultiResponse multi = job.DownImageMulti("1002", "香蕉");
            Assert.Equal(0, multi.RetCode);
            Assert.True(File.Exists(Path.Combine(AiEnv.AppDir, "ScaleAIFile", multi.Path)));

            Assert.False(job.GetUIInfo().ProbationVisible);
            Assert.Equal(0, job.UnBindPos(""));
            Assert.Equal(0, job.UnInit());
            Km_MatchRsp rsp = new Km_MatchRsp();
            Assert.Equal(-7001, job.MachingItem(ref rsp));
        }
    }

    /// <summary>
    /// 主机经 Km_ScaleFun.OpenIni 发的 AI 命令（识别设置、开启/关闭识别V2、上传商品V2、计件标记、取重）
    /// </summary>
    public class AiCommandTests
    {
        private readonly Km_IniFile ini;
        private readonly Km_ScaleFun fun;

        public AiCommandTests()
        {
            ini = AiEnv.Setup("YoYo", "YY-TEST-0001");
            File.WriteAllText(Path.Combine(AiEnv.AppDir, "ScaleAIFile", "ScaleIteminfo.txt"), "[{\"ItemNo\":\"1001\",\"ItemName\":\"苹果\",\"BAR\":1},{\"ItemNo\":\"1002\",\"ItemName\":\"香蕉\",\"BAR\":2}]");
            fun = new Km_ScaleFun();
        }

        private double Run(string funcTion)
        {
            ini.IniWriteValue("SCALE", "FuncTion", funcTion);
            return fun.OpenIni("CS", funcTion, "", "", "", "", "", "", "", "", "", "", "", "", "");
        }

        /// <summary>
        /// 由图 SDK 替身记着的状态（激活码、商品、学习样本）
        /// </summary>
        private static JObject Sdk()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AiEnv.AppDir, "YoYoSDK", "yoyo-standin.json")));
        }

        [Fact]
        public void Settings_DownloadsSdkAndActivates_ThenOnUploadRecogniseMarkOff()
        {
            Directory.Delete(Path.Combine(AiEnv.AppDir, "YoYoSDK"), true);
            try
            {
                Assert.Equal(1.0, Run("识别设置"));
                Assert.True(File.Exists(Path.Combine(AiEnv.AppDir, "YoYoSDK", "yutooaisdk.exe")));
                Assert.Equal("1", ini.ReadString("AIScale", "AIState"));
                Assert.Equal("YY-TEST-0001", (string)Sdk()["CdKey"]);

                Run("开启识别V2");
                Assert.True(Km_WmAceSetting.SyncItemFlag);
                Assert.Equal(new[] { "苹果", "香蕉" }, Sdk()["Plus"].Select(p => (string)p["Plu"]["Name"]));
                AiEnv.Pump(8000, () => ini.ReadString("AIScale", "MatchItems", null) != null);
                Assert.Equal("", ini.ReadString("AIScale", "MatchItems", null));
                Run("计件标记");
                Assert.Equal("350 1001", string.Join(";", Sdk()["Samples"].Select(x => x["Weight"] + " " + x["Code"])));

                Run("关闭识别V2");
                Run("上传商品V2");
                Run("开启识别V2");
                AiEnv.Pump(8000, () => ini.ReadString("AIScale", "MatchItems") == "1001");
                Assert.Equal("1001", ini.ReadString("AIScale", "MatchItems"));
                Run("取重");
                Assert.Equal("350 1001;350 1001", string.Join(";", Sdk()["Samples"].Select(x => x["Weight"] + " " + x["Code"])));
            }
            finally
            {
                fun.UnInit();
            }
        }
    }
}
