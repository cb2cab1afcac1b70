/*
 * Prepares a program directory for the AI recognition engines and drives them, either directly
 * through AiJob_SF and AiJob_Yoyo or through host commands sent to Km_ScaleFun.OpenIni.
 * AiEnv.Setup rewrites kmjxc.ini, puts the SF plugin executable and a YoYo SDK marker file in
 * place, deletes each engine's saved data and points iot_url at an in-process upgrade server whose
 * port is chosen once. Modal forms are answered by a WinForms timer that WhenOpen arms before the
 * blocking command. Pump keeps the message loop running while a test waits on sockets, ini values
 * or time. The SF plugin and its watchdog carry over between runs, so each SF run ends by waiting
 * in SfStopped before the next one starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using Km_CalculateWeightScale;
using Km_CalculateWeightScale.AIScale20;
using Km_CalculateWeightScale.AIScale20.AIFactory;
using Km_CalculateWeightScale.Entity;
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
        /// <summary>
        /// Setup also makes this the current directory, so files resolved through
        /// Environment.CurrentDirectory land here as well.
        /// </summary>
        public static readonly string AppDir = Application.StartupPath;
        /// <summary>
        /// Null until IotUrl is first read; after that every Setup writes the same URL.
        /// </summary>
        private static string iotUrl;

        public static readonly List<ItemImaPath> Items = new List<ItemImaPath> { new ItemImaPath { Itemno = "1001", ItemName = "苹果" }, new ItemImaPath { Itemno = "1002", ItemName = "香蕉" } };
        public static readonly LocalItemInfo Apple = new LocalItemInfo { ItemNo = "1001", ItemName = "苹果", BAR = 1, ItemSubno = "6901001" };

        public static string IotUrl
        {
            get
            {
                // The server is started only on the first read. To choose a port, the code binds
                // loopback port 0 so the OS assigns a free port, reads that port number, releases
                // the listener and passes the number to the upgrade server.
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
            // The plugin executable is shipped next to the test assembly. It is copied only when
            // AppDir is a different directory, because File.Copy onto the same file throws.
            string plugin = Path.Combine(Path.GetDirectoryName(typeof(AiEnv).Assembly.Location), "ScaleAIFileSF", "SFScalePlugin.exe");
            if (Path.GetFullPath(plugin) != Path.GetFullPath(Path.Combine(sf, "SFScalePlugin.exe")))
            {
                File.Copy(plugin, Path.Combine(sf, "SFScalePlugin.exe"), true);
            }
            // Deleting the plugin's data file resets what it remembers, such as the trial start.
            // Sf_TrialOver writes this file after Setup so the plugin reads it at launch.
            File.Delete(Path.Combine(sf, "sfplugin-data.json"));
            Directory.CreateDirectory(Path.Combine(AppDir, "YoYoSDK"));
            // Only the file's presence counts for the YoYo engine; its content is irrelevant.
            File.WriteAllText(Path.Combine(AppDir, "YoYoSDK", "yutooaisdk.exe"), "sdk");
            File.Delete(Path.Combine(AppDir, "YoYoSDK", "yoyo-standin.json"));
            Directory.CreateDirectory(Path.Combine(AppDir, "ScaleAIFile", "wmdigitImages"));
            File.Delete(Path.Combine(AppDir, "ScaleAIFile", "ItemAndImagePath.xml"));

            // The ini is deleted first so keys written by an earlier test, such as MatchItems or
            // MatchCnt, cannot leak into this one.
            File.Delete(Path.Combine(AppDir, "kmjxc.ini"));
            Km_IniFile ini = new Km_IniFile(Path.Combine(AppDir, "kmjxc.ini"));
            // ItemHandle 4242 is the handle the ScaleFun tests expect in posted messages. ItemNo
            // 1001 is the item that 计件标记 and 取重 act on.
            foreach (KeyValuePair<string, string> pair in new Dictionary<string, string> { { "ScaleType", "ZhiQi_PC" }, { "ScalePort", "COM2" }, { "BaudRate", "9600" }, { "HideWindow", "1" }, { "ItemHandle", "4242" }, { "ItemNo", "1001" } })
            {
                ini.IniWriteValue("SCALE", pair.Key, pair.Value);
            }
            ini.IniWriteValue("AIScale", "AIType", aiType);
            ini.IniWriteValue("AIScale", "Ym_snno", snno);
            // HandleSet 77 is the handle that receives the restart message asserted in the
            // settings test ("PostMessage 77 5103 5 5").
            ini.IniWriteValue("AIScale", "HandleSet", "77");
            ini.IniWriteValue("AIScale", "iot_url", IotUrl);
            // ReadIni loads the freshly written [AIScale] values into Km_WmAceSetting's static
            // fields. Afterwards SyncItemFlag is forced to false so a test can see 开启识别V2 set it,
            // and the ERP item lists are set directly instead of being loaded.
            Km_WmAceSetting.ReadIni();
            Km_WmAceSetting.SyncItemFlag = false;
            Km_WmAceSetting.ERPItems = new List<LocalItemInfo> { Apple, new LocalItemInfo { ItemNo = "1002", ItemName = "香蕉", BAR = 2 } };
            Km_WmAceSetting.ERPItemsPath = Items.Select(i => new ItemImaPath { Itemno = i.Itemno, ItemName = i.ItemName }).ToList();
            // The scale starts stable at 0.350. The file goes into the current directory, which is
            // AppDir since the start of Setup.
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "zqebsdk_state.txt"), "weight=0.350\nstable=1\n");
            return ini;
        }

        /// <summary>
        /// 秤上的重量（由图识别时取 Km_ScaleFun.ScaleParm）
        /// </summary>
        public static Km_ScaleFun Tray(string weight)
        {
            // Reuses the shared Km_ScaleCommon.km_scalefun when one exists, so the YoYo job reads
            // this weight. The weight is set in ScaleParm only; the scale state file is left
            // unchanged.
            Km_ScaleFun fun = Km_ScaleCommon.km_scalefun ?? new Km_ScaleFun();
            fun.ScaleParm.Weight = weight;
            fun.ScaleParm.Stable = "True";
            return fun;
        }

        /// <summary>
        /// The call must return 0. Product codes come back in rsp.Data order, and rsp is passed out
        /// so the caller can send feedback against its MatchingId.
        /// </summary>
        public static List<string> Recognise(IAiJob job, out Km_MatchRsp rsp)
        {
            rsp = new Km_MatchRsp();
            Assert.Equal(0, job.MachingItem(ref rsp));
            return rsp.Data.Select(d => d.ProductCode).ToList();
        }

        /// <summary>
        /// 试用中同步商品、识别（未学过为空）、人工标记苹果：再识别即为苹果
        /// </summary>
        public static void LearnApple(IAiJob job)
        {
            // The order matters. The trial starts before items are synced. The first recognition
            // is empty because nothing has been learned yet. Feedback on that recognition's
            // MatchingId teaches Apple, so the second recognition returns exactly "1001".
            Assert.Equal(0, job.Probation());
            Assert.Equal(0, job.SysnItem(Items));
            Assert.Empty(Recognise(job, out Km_MatchRsp rsp));
            Assert.Equal(0, job.FeedBack_Hand(rsp.MatchingId, Apple));
            Assert.Equal(new[] { "1001" }, Recognise(job, out _));
        }

        /// <summary>
        /// 起食方插件做 body，再释放。插件进程与看门狗是静态的：看门狗连上插件后才释放，等插件退出、看门狗收手，下一次才能再起
        /// </summary>
        public static void Sf(Action<AiJob_SF> body)
        {
            // Before the body runs, the code waits up to 10 s for the watchdog connection. The
            // finally block releases the job and waits for shutdown even when an assertion in body
            // fails, so the next test can start the plugin again.
            AiJob_SF job = new AiJob_SF();
            try
            {
                Assert.Equal(0, job.Init());
                Pump(10000, WatchdogConnected);
                body(job);
            }
            finally
            {
                job.UnInit();
                SfStopped();
            }
        }

        public static void SfStopped()
        {
            // Waits up to 10 s until nothing accepts on port 5567 and no established connection
            // uses local port 5566. It then asserts that the plugin has gone, and pumps another
            // 500 ms before returning.
            Pump(10000, () => !PluginListening() && !WatchdogConnected());
            Assert.False(PluginListening());
            Pump(500);
        }

        private static bool WatchdogConnected()
        {
            // Counts as connected when any established TCP connection on this machine has local
            // port 5566.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Any(c => c.LocalEndPoint.Port == 5566 && c.State == TcpState.Established);
        }

        private static bool PluginListening()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    // A successful connect means something is listening on 5567; the client is
                    // disposed straight away. A refused connection throws SocketException and
                    // yields false.
                    client.Connect(IPAddress.Loopback, 5567);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// 识别设置窗口打开后由 person 操作，再按确定
        /// </summary>
        public static void InForm(Action<Form> person)
        {
            // Must be called before the command that opens the settings form, because that command
            // blocks in the modal loop. The form is matched by type, person acts on it, and then
            // btnOK is clicked; btnOK is found by searching all nested controls.
            WhenOpen(f => f is Km_WmAceSetting, form =>
            {
                person(form);
                ((Button)form.Controls.Find("btnOK", true)[0]).PerformClick();
            });
        }

        /// <summary>
        /// 模态窗口打开后（消息循环里）对第一个符合 match 的窗口做 person
        /// </summary>
        public static void WhenOpen(Func<Form, bool> match, Action<Form> person)
        {
            // A System.Windows.Forms.Timer ticks only while messages are pumped, which a modal
            // dialog does while the command blocks. The timer polls every 200 ms and stops at the
            // first match, so person runs once. If no form matches, the timer keeps polling.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (form == null) return;
                timer.Stop();
                person(form);
            };
            timer.Start();
        }

        /// <summary>
        /// 窗口上按算法显示的按钮
        /// </summary>
        public static List<Button> Buttons(Form form)
        {
            // Returns the buttons in pnlButtons in control-collection order; the settings test
            // compares this exact order.
            return form.Controls.Find("pnlButtons", true)[0].Controls.OfType<Button>().ToList();
        }

        /// <summary>
        /// 导出时的“选择文件夹”窗口：选 dir 并按确定
        /// </summary>
        public static void AnswerFolderDialog(string dir)
        {
            // The folder dialog is recognised as any open form that holds a TreeView. The dialog
            // object is read from the private "owner" field by reflection, its SelectedPath is
            // set, and the form's AcceptButton is clicked. This must be armed before job.Export.
            WhenOpen(f => f.Controls.OfType<TreeView>().Any(), form =>
            {
                // Mono 的对话框窗体在 owner 字段里记着 FolderBrowserDialog
                FolderBrowserDialog dialog = (FolderBrowserDialog)form.GetType().GetField("owner", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form);
                dialog.SelectedPath = dir;
                ((Button)form.AcceptButton).PerformClick();
            });
        }

        /// <summary>
        /// Runs until ms elapses or until returns true, calling DoEvents and sleeping 20 ms each
        /// turn. A condition that is already true returns at once; with until null the full time is
        /// spent. Timeouts are not reported, so callers assert afterwards.
        /// </summary>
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
            // A GUID name gives each call its own empty folder under the temp path.
            string dir = Path.Combine(Path.GetTempPath(), "scale-ai-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// 食方插件（替身 SFScalePlugin.exe，由 AiJob_SF 启动、看门狗守着，经 HTTP 5567 驱动）：激活码一律不收，试用 30 天
    /// </summary>
    public class AiJobSfTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets a fresh ini and cleared
        /// plugin data.
        /// </summary>
        public AiJobSfTests()
        {
            AiEnv.Setup("SF", "");
        }

        [Fact]
        public void Sf_ActivationRefused_RecognitionStaysRefused()
        {
            AiEnv.Sf(job =>
            {
                // Any activation code is refused with -8003. With no trial started, recognition
                // then fails with -8010.
                Assert.Equal(-8003, job.BindPos("SF-TEST-0001"));
                Km_MatchRsp rsp = new Km_MatchRsp();
                Assert.Equal(-8010, job.MachingItem(ref rsp));
            });
        }

        [Fact]
        public void Sf_TrialOver_TrialAndRecognitionRefused()
        {
            // 插件记着的试用开始（sfplugin-data.json）拨回 31 天
            long start = (long)(DateTime.UtcNow.AddDays(-31) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            File.WriteAllText(Path.Combine(AiEnv.AppDir, "ScaleAIFileSF", "sfplugin-data.json"), "{\"trialStart\":\"\\/Date(" + start + ")\\/\"}");
            AiEnv.Sf(job =>
            {
                Assert.Equal(-8011, job.Probation());
                Km_MatchRsp rsp = new Km_MatchRsp();
                Assert.Equal(-8010, job.MachingItem(ref rsp));
            });
        }

        [Fact]
        public void Sf_ExportClearImport_RestoresLearnedData()
        {
            AiEnv.Sf(job =>
            {
                AiEnv.LearnApple(job);
                // The folder dialog is armed before Export because Export shows it. The exported
                // file must sit in the chosen folder, Clear must forget Apple, and importing the
                // file must bring Apple back.
                string dir = AiEnv.TempDir();
                AiEnv.AnswerFolderDialog(dir);
                Assert.Equal(0, job.Export(out string path));
                Assert.Equal(dir, Path.GetDirectoryName(path));
                Assert.Equal(0, job.Clear());
                Assert.Empty(AiEnv.Recognise(job, out _));
                Assert.Equal(0, job.Import(path));
                Assert.Equal(new[] { "1001" }, AiEnv.Recognise(job, out _));
            });
        }

        [Fact]
        public void Sf_DelItem_ForgetsTheItem()
        {
            AiEnv.Sf(job =>
            {
                AiEnv.LearnApple(job);
                Assert.Equal(0, job.DelItem(AiEnv.Apple));
                Assert.Empty(AiEnv.Recognise(job, out _));
            });
        }

        [Fact]
        public void Sf_CameraArea_SavedAndReadBack()
        {
            AiEnv.Sf(job =>
            {
                // Corners of a 290 by 180 rectangle. Only RightBottom is read back, as a check
                // that the saved area round-trips.
                CameraPointSetting area = new CameraPointSetting { LeftTop = new Point(10, 20), RightTop = new Point(300, 20), LeftBottom = new Point(10, 200), RightBottom = new Point(300, 200) };
                Assert.Equal(0, job.SaveCameraPoint(area));
                Assert.Equal(new Point(300, 200), job.GetCameraPoint().RightBottom);
            });
        }

        [Fact]
        public void Sf_GetBitmap_DecodesTheCameraFrame()
        {
            AiEnv.Sf(job =>
            {
                // The returned bytes must decode as an image.
                Assert.Equal(0, job.GetBitmap(out byte[] pic));
                Assert.NotNull(Image.FromStream(new MemoryStream(pic)));
            });
        }

        [Fact]
        public void Sf_DownImag_SavesTheItemPicture()
        {
            AiEnv.Sf(job =>
            {
                string image = "";
                Assert.Equal(0, job.DownImag("1001", "苹果", ref image));
                // The picture is saved under ScaleAIFile, named after the item name. The returned
                // path is relative and uses a backslash separator.
                Assert.Equal("wmdigitImages\\苹果.jpg", image);
                Assert.NotNull(Image.FromFile(Path.Combine(AiEnv.AppDir, "ScaleAIFile", "wmdigitImages", "苹果.jpg")));
            });
        }
    }

    /// <summary>
    /// 由图 SDK（替身 YoYo.YuTooAiSDK）：激活码一律不收，没有试用
    /// </summary>
    public class AiJobYoYoTests
    {
        [Fact]
        public void YoYo_ActivationRefused_RecognitionStaysRefused()
        {
            // No constructor runs Setup here, so each test calls it. Tray sets the weight before
            // Init, because this engine reads the weight from Km_ScaleFun.ScaleParm.
            AiEnv.Setup("YoYo", "");
            AiEnv.Tray("0.350");
            AiJob_Yoyo job = new AiJob_Yoyo();
            Assert.Equal(0, job.Init());
            // Activation is refused with -8001, and recognition then fails with -7001.
            Assert.Equal(-8001, job.BindPos("YY-TEST-0001"));
            Km_MatchRsp rsp = new Km_MatchRsp();
            Assert.Equal(-7001, job.MachingItem(ref rsp));
            Assert.Equal(0, job.UnInit());
        }

        [Fact]
        public void YoYo_FramePicturesUnbindRelease()
        {
            AiEnv.Setup("YoYo", "");
            AiJob_Yoyo job = new AiJob_Yoyo();
            Assert.Equal(0, job.Init());
            Assert.True(job.OpenCameraAreaOut());
            Assert.Equal(0, job.GetBitmap(out _));

            Assert.Equal(0, job.GetBatchMatchImages());
            string image = "";
            // Unlike the SF engine, this picture is named after the item number and saved as .png.
            Assert.Equal(0, job.DownImag_new("1001", "苹果", ref image));
            Assert.Equal("wmdigitImages\\1001.png", image);
            Assert.NotNull(Image.FromFile(Path.Combine(AiEnv.AppDir, "ScaleAIFile", "wmdigitImages", "1001.png")));
            DownImageMultiResponse multi = job.DownImageMulti("1002", "香蕉");
            Assert.Equal(0, multi.RetCode);
            // multi.Path is relative to ScaleAIFile.
            Assert.True(File.Exists(Path.Combine(AiEnv.AppDir, "ScaleAIFile", multi.Path)));

            // This engine offers no trial, so the trial button is hidden. After UnBindPos and
            // UnInit, recognition fails with -7001 again.
            Assert.False(job.GetUIInfo().ProbationVisible);
            Assert.Equal(0, job.UnBindPos(""));
            Assert.Equal(0, job.UnInit());
            Km_MatchRsp rsp = new Km_MatchRsp();
            Assert.Equal(-7001, job.MachingItem(ref rsp));
        }
    }

    /// <summary>
    /// 主机经 Km_ScaleFun.OpenIni 发的 AI 命令（识别设置、开启/关闭识别V2、计件标记、取重）
    /// </summary>
    public class AiCommandTests
    {
        private readonly Km_IniFile ini;
        private readonly Km_ScaleFun fun;

        public AiCommandTests()
        {
            // Setup selects the SF engine. The item list for the host commands is placed in
            // ScaleAIFile/ScaleIteminfo.txt as JSON.
            ini = AiEnv.Setup("SF", "");
            File.WriteAllText(Path.Combine(AiEnv.AppDir, "ScaleAIFile", "ScaleIteminfo.txt"), "[{\"ItemNo\":\"1001\",\"ItemName\":\"苹果\",\"BAR\":1},{\"ItemNo\":\"1002\",\"ItemName\":\"香蕉\",\"BAR\":2}]");
            fun = new Km_ScaleFun();
        }

        private double Run(string funcTion)
        {
            // The command is written to [SCALE] FuncTion and also passed to OpenIni in C/S mode;
            // the other arguments stay empty.
            ini.IniWriteValue("SCALE", "FuncTion", funcTion);
            return fun.OpenIni("CS", funcTion, "", "", "", "", "", "", "", "", "", "", "", "", "");
        }

        /// <summary>
        /// 取下秤盘上的货再放上，等识别一次，返回候选商品（[AIScale] MatchItems）
        /// </summary>
        private string Recognise()
        {
            // MatchItems is set to "?" as a marker. Emptying the tray and then loading 0.350 gives
            // recognition a new load. The method waits up to 8 s for the marker to change and
            // returns "?" if nothing arrived.
            ini.IniWriteValue("AIScale", "MatchItems", "?");
            Tray("0.000");
            AiEnv.Pump(1000);
            Tray("0.350");
            AiEnv.Pump(8000, () => ini.ReadString("AIScale", "MatchItems") != "?");
            return ini.ReadString("AIScale", "MatchItems");
        }

        /// <summary>
        /// 秤替身上的重量（保留它记着的连接、零点、皮重）
        /// </summary>
        private static void Tray(string weight)
        {
            string state = Path.Combine(Environment.CurrentDirectory, "zqebsdk_state.txt");
            // Only the weight line is replaced; the other lines are kept and the new weight line
            // is appended at the end.
            File.WriteAllLines(state, File.ReadAllLines(state).Where(l => !l.StartsWith("weight=")).Concat(new[] { "weight=" + weight }));
        }

        [Fact]
        public void Settings_FormTrialButton_ThenSyncRecogniseMarkConfirm()
        {
            List<string> buttons = null;
            // InForm is armed before Run because 识别设置 blocks on the modal form. The button texts
            // are captured, and 试用 is clicked to start the trial.
            AiEnv.InForm(form =>
            {
                buttons = AiEnv.Buttons(form).Select(b => b.Text).ToList();
                AiEnv.Buttons(form).Find(b => b.Text == "试用").PerformClick();
            });
            try
            {
                Assert.Equal(1.0, Run("识别设置"));
                Assert.Equal(new[] { "下载算法SDK文件", "导出", "导入", "画面", "识别区域", "试用", "清空", "解绑", "预匹配配图" }, buttons);
                // 开启识别时上传商品；试用中识别，未学过无候选
                Run("开启识别V2");
                Assert.True(Km_WmAceSetting.SyncItemFlag);
                Assert.Equal("", Recognise());
                Run("计件标记");
                Assert.Equal("1001", Recognise());
                // 1002 不在候选中：人工标记；再取重 1001，在候选中：确认（取重后识别暂停到秤盘清空）
                ini.IniWriteValue("SCALE", "ItemNo", "1002");
                Run("计件标记");
                // Newly marked 1002 is listed before 1001. After 1001 is confirmed by 取重, the
                // order becomes "1001,1002".
                Assert.Equal("1002,1001", Recognise());
                ini.IniWriteValue("SCALE", "ItemNo", "1001");
                Run("取重");
                Assert.Equal("1001,1002", Recognise());
            }
            finally
            {
                // UnInit releases the engine that 开启识别V2 started. SfStopped waits for the plugin
                // to exit so later SF tests can launch it.
                fun.UnInit();
                AiEnv.SfStopped();
            }
        }

        [Fact]
        public void Settings_DownloadButtonStartsEngine_ChangedEngineSavedAndRestartPosted()
        {
            AiEnv.Setup("YoYo", "");
            // The SDK folder is removed so the download button has to fetch it again. The message
            // log is deleted so the assertion sees only messages posted by this test.
            Directory.Delete(Path.Combine(AiEnv.AppDir, "YoYoSDK"), true);
            string messages = Path.Combine(Environment.CurrentDirectory, "user32_messages.txt");
            File.Delete(messages);
            AiEnv.InForm(form =>
            {
                AiEnv.Buttons(form).Find(b => b.Text == "下载算法SDK文件").PerformClick();
                ((ComboBox)form.Controls.Find("cbAIType", true)[0]).SelectedItem = "SF";
                form.Controls.Find("txtMatchCnt", true)[0].Text = "3";
            });
            try
            {
                Assert.Equal(1.0, Run("识别设置"));
                Assert.True(File.Exists(Path.Combine(AiEnv.AppDir, "YoYoSDK", "yutooaisdk.exe")));
                Assert.Equal("SF", ini.ReadString("AIScale", "AIType"));
                Assert.Equal("3", ini.ReadString("AIScale", "MatchCnt"));
                Assert.Contains("PostMessage 77 5103 5 5", File.ReadAllText(messages));
            }
            finally
            {
                fun.UnInit();
            }
        }
    }
}
