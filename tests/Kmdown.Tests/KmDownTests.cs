/*
 * Drives the patch download form and the assistant download form end to end against a local HTTP
 * server process, then checks the files they leave in a throwaway install folder. DownServer is an
 * xUnit class fixture, so one server process on a free loopback port serves every test in
 * KmDownTests, and each line it prints to standard output is queued as a request record. Each test
 * gets a fresh temp folder with a kmjxc.ini that points both download URLs at that port, and that
 * folder becomes the current directory. RunPatch fills the code box, invokes the private click
 * handler on a worker thread, reads and closes the resulting message box, and waits for the
 * download flag to clear.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using km_down;
using Xunit;

namespace Kmdown.Tests
{
    /// <summary>
    /// 启动下载服务的替身（stubs/KmDownServer），记录它收到的请求
    /// </summary>
    public sealed class DownServer : IDisposable
    {
        /// <summary>
        /// Free loopback port found by letting the OS pick one for a throwaway listener, then
        /// handed to the server process as its only command-line argument.
        /// </summary>
        public readonly int Port;
        /// <summary>
        /// Every stdout line from the server, in arrival order; tests search it for the readiness
        /// line and for request lines of the form method, path and Range header.
        /// </summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        private readonly Process proc;

        public DownServer()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            proc = new Process();
            proc.StartInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KmDownServer.exe");
            proc.StartInfo.Arguments = Port.ToString();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            // A null Data marks the end of the output stream, so only real lines are queued.
            proc.OutputDataReceived += (s, e) => { if (e.Data != null) Requests.Enqueue(e.Data); };
            proc.Start();
            proc.BeginOutputReadLine();
            // Blocks up to 20 seconds until a line beginning with "listening" has arrived, before
            // any test uses the port.
            SpinWait.SpinUntil(() => Requests.Any(r => r.StartsWith("listening")), 20000);
        }

        public void Dispose()
        {
            // Kill throws if the process has already exited; the empty catch keeps fixture
            // teardown from failing.
            try { proc.Kill(); } catch { }
        }
    }

    public class KmDownTests : IClassFixture<DownServer>, IDisposable
    {
        private readonly DownServer server;
        private readonly string install;

        public KmDownTests(DownServer server)
        {
            this.server = server;
            // Unique per test by GUID, so parallel or leftover runs never share files; removed in
            // Dispose.
            install = Path.Combine(Path.GetTempPath(), "kmdown-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(install);
            // Only the [downfile] section with the two URLs is written; the patch test later
            // expects a memo key added to this same file.
            File.WriteAllText(Path.Combine(install, "kmjxc.ini"),
                "[downfile]\nupdateurl=http://127.0.0.1:" + server.Port + "/weixinjishufuWS/OSSService.asmx/GetProductUpdateUrl\n"
                + "resourceurl=http://127.0.0.1:" + server.Port + "/account/web/down/queryList\n");
            // Tests look for downfile, patch and ztdownfile under this folder, so it must be
            // current before any form is constructed.
            Environment.CurrentDirectory = install;
        }

        public void Dispose()
        {
            // The working directory is moved away first because Windows will not delete a folder
            // that is some process's current directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            try { Directory.Delete(install, true); } catch { }
        }

        private static T Field<T>(object o, string name)
        {
            // Reads a private instance field by reflection; a wrong name makes GetField return
            // null and this line throw NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        private static Form MessageBoxShown()
        {
            // Returns null while no message box is open, which the caller's SpinUntil treats as
            // keep waiting.
            try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"); }
            catch (InvalidOperationException) { return null; } // 窗体列表正被另一线程改动
        }

        /// <summary>
        /// 按提取码点“下载”：等弹出提示框，读出文字后关掉，再等下载线程结束
        /// </summary>
        private static string RunPatch(Km_DownForm form, string code)
        {
            // Set before the click so the handler reads this code.
            Field<TextBox>(form, "tbx_pwd").Text = code;
            // 点击处理自己也会弹框，放在另一线程里点
            Thread click = new Thread(() => form.GetType().GetMethod("button6_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty }));
            // Invoke runs the handler synchronously on this worker thread, which then blocks in
            // its own message box until the box is closed below.
            click.Start();
            Form box = null;
            // On timeout the failure text includes the form's log box so the cause is visible.
            if (!SpinWait.SpinUntil(() => (box = MessageBoxShown()) != null, 30000))
                Assert.Fail("没有提示框：" + Field<TextBox>(form, "textBox1").Text);
            string shown = Field<string>(box, "msgbox_text");
            // Close is marshalled to the thread that owns the box; closing it releases the click
            // thread.
            box.Invoke((Action)box.Close);
            // Both the click thread and the background download (Excecute back to false) must
            // finish, each within 10 seconds, before any assertion touches files.
            Assert.True(click.Join(10000) && SpinWait.SpinUntil(() => !Field<bool>(form, "Excecute"), 10000));
            return shown;
        }

        [Fact]
        public void PatchByCode_UnzipsOverInstallAndWritesMemo()
        {
            File.WriteAllText(Path.Combine(install, "kmjxc.ver"), "old");
            Km_DownForm form = new Km_DownForm();

            string shown = RunPatch(form, "KM2612A");

            Assert.Equal("升级成功!", shown);
            Assert.Equal("2026.12.01", File.ReadAllText(Path.Combine(install, "kmjxc.ver")));
            Assert.True(File.Exists(Path.Combine(install, "patch", "readme.txt")));
            Assert.True(File.Exists(Path.Combine(install, "downfile", "2026.12.01.zip")));
            // Read with code page 936 because the memo contains Chinese text written in that
            // encoding.
            Assert.Contains("memo=补丁 2026.12.01 (KM2612A)", File.ReadAllText(Path.Combine(install, "kmjxc.ini"), System.Text.Encoding.GetEncoding(936)));
        }

        [Fact]
        public void Assistant_IsDownloadedUnzippedAndStarted()
        {
            // Only constructing the form starts the assistant download; nothing is shown or
            // clicked.
            new Km_ZTDownForm();

            string started = Path.Combine(install, "ERP有数助手", "started.txt");
            // started.txt is written by the launched assistant, so its presence covers download,
            // unzip and launch together.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(started), 30000), "助手未启动");
            Assert.True(File.Exists(Path.Combine(install, "ztdownfile", "有数中台助手.zip")));
        }

        [Fact]
        public void UnknownCode_ReportsAndChangesNothing()
        {
            Km_DownForm form = new Km_DownForm();

            string shown = RunPatch(form, "NOSUCH");

            Assert.Equal("没有获取升级补丁信息,请确认输入的提取码是否正确!", shown);
            Assert.Empty(Directory.GetFiles(Path.Combine(install, "downfile")));
            Assert.DoesNotContain("memo", File.ReadAllText(Path.Combine(install, "kmjxc.ini")));
            // Failure must leave exactly downfile and kmjxc.ini in the folder; the ordinal sort
            // makes the comparison independent of enumeration order.
            Assert.Equal(new[] { "downfile", "kmjxc.ini" }, Directory.GetFileSystemEntries(install).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void PartlyDownloadedFile_IsResumedWithRange()
        {
            // Fetches the whole file directly first, to know its length and content.
            byte[] whole = new WebClient().DownloadData("http://127.0.0.1:" + server.Port + "/files/2026.12.08.zip");
            Directory.CreateDirectory(Path.Combine(install, "downfile"));
            // Keeps the first half; a 1001-byte file would leave 500 bytes, so the resume must
            // request bytes=500-.
            File.WriteAllBytes(Path.Combine(install, "downfile", "2026.12.08.zip"), whole.Take(whole.Length / 2).ToArray());
            Km_DownForm form = new Km_DownForm();

            RunPatch(form, "KM2612B");

            Assert.Contains(server.Requests, r => r.StartsWith("GET /files/2026.12.08.zip Range: bytes=" + whole.Length / 2 + "-"));
            Assert.Equal(whole, File.ReadAllBytes(Path.Combine(install, "downfile", "2026.12.08.zip")));
            Assert.Equal("2026.12.08", File.ReadAllText(Path.Combine(install, "kmjxc.ver")));
        }
    }
}
