/*
 * Downloads a zip package whose address comes from a JSON service, extracts it and starts a
 * program from it, while a WinForms window shows a progress bar and a timestamped log. The
 * constructor stores folder and file paths in the shared static Km_DownParm and starts a
 * background thread running AutoDown; the download button starts the same thread again. AutoDown
 * calls GetUpdateInfo to fill Km_DownParm.DownUrl, then DeownloadFile, which sizes the file with a
 * HEAD request in GetHttpLength and resumes partial files through an HTTP range request. It then
 * extracts with ZipHelper, launches the executable and closes the form, and closing the form ends
 * the application. Worker-thread output reaches the UI only through ShowInfo and SetProgressBar,
 * which marshal onto the UI thread.
 */
namespace km_down
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Forms;
    using Vallanor.Common;

    public class Km_ZTDownForm : Form
    {
        /// <summary>
        /// Cancel flag read once per 512-byte chunk in DeownloadFile; that method sets it to false
        /// each time it starts.
        /// </summary>
        private bool Stop = false;
        /// <summary>
        /// True while a worker thread runs AutoDown; the constructor and the button check it before
        /// starting another thread.
        /// </summary>
        private bool Excecute = false;

        public Km_ZTDownForm()
        {
            this.InitializeComponent();
          
            // Turns off the exception WinForms raises when a control is touched from a thread
            // other than the one that created it.
            Control.CheckForIllegalCrossThreadCalls = false;
            Application.ThreadException += Application_ThreadException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // All paths are built from the process's current working directory, so the program's
            // location on disk does not affect where files go. The zip lands in the ztdownfile
            // subfolder and is extracted under the working directory itself.
            Km_DownParm.DecomFileDir = Environment.CurrentDirectory;
            Km_DownParm.FilePath = Environment.CurrentDirectory + "\\ztdownfile";
            Km_DownParm.IniPath = Environment.CurrentDirectory + "\\kmjxc.ini";
            Km_DownParm.FileName = "有数中台助手.zip";
            DirectoryInfo directory1 = Directory.CreateDirectory(Km_DownParm.FilePath);
            if (!directory1.Exists)
            {
                directory1.Create();
            }
            DirectoryInfo directory = Directory.CreateDirectory(Km_DownParm.DecomFileDir);
            if (!directory.Exists)
            {
                directory.Create();
            }

            if (Excecute == true)
            {
                MessageBox.Show("正在执行中请稍后！", "提示信息");
                return;
            }
            // Starts the download as soon as the form is built, with no click needed. As a
            // background thread it does not keep the process alive once the form closes.
            Thread workerThread = new Thread(() => { Excecute = true; AutoDown(); Excecute = false; }) { IsBackground = true };
            workerThread.Start();
        }

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr FindWindow(string strClass, string strWindow);

        /// <summary>
        /// 设置进度
        /// </summary>
        /// <param name="ipos"></param>
        private delegate void SetPos(int ipos);
        /// <summary>
        /// Sets the bar from any thread. When called off the UI thread it re-invokes itself through
        /// Invoke and waits for the UI thread. The value must stay within the bar's range, which is
        /// 0 to 100 by default.
        /// </summary>
        private void SetProgressBar(int ipos)
        {
            if (this.InvokeRequired)
            {
                SetPos sp = new SetPos(SetProgressBar);
                this.Invoke(sp, new object[] { ipos });
            }
            else
            {
                progressBar1.Value = Convert.ToInt32(ipos);
            }
        }

        /// <summary>
        /// Both handlers only log the exception message, so the stack trace is not recorded.
        /// </summary>
        private static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Km_Log.WriteLog(e.Exception.Message, "", null);
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Km_Log.WriteLog((e.ExceptionObject as Exception).Message, "", null);
        }

        private void button6_Click(object sender, EventArgs e)
        {
            if (Excecute == true)
            {
                MessageBox.Show("正在执行中请稍后！", "提示信息");
                return;
            }
            // Runs the whole download, extract and launch sequence again. Excecute is set inside
            // the thread, not before it starts.
            Thread workerThread = new Thread(() => { Excecute = true; AutoDown(); Excecute = false; }) { IsBackground = true };
            workerThread.Start();
        }

        /// <summary>
        /// Retries the download up to four times, with cont going 0 to 3, but only while
        /// DeownloadFile returns false. A successful download always leaves the loop, either by
        /// returning or by breaking after a failed extraction. If GetUpdateInfo finds no address,
        /// DownUrl stays empty and nothing is downloaded.
        /// </summary>
        public void AutoDown()
        {
            string compressdecompressDir = Km_DownParm.DecomFileDir + "\\ERP有数助手";
            string compressdecompress = Km_DownParm.FilePath + "\\" + Km_DownParm.FileName;

            int cont = 0;//重复下载计数
            DirectoryInfo directory = Directory.CreateDirectory(compressdecompressDir);
            if (!directory.Exists)
            {
                directory.Create();
            }
            string filepicdown = Km_DownParm.FilePath ;//下载目录
            bool Excesuccess = false;
            // GetUpdateInfo resets DownUrl to an empty string first, so any failure in the lookup
            // leaves the empty value tested on the next line.
            GetUpdateInfo();//获取文件下载地址
            if (Km_DownParm.DownUrl != "")
            {
                do
                {
                    if (DeownloadFile(Km_DownParm.DownUrl, Km_DownParm.FilePath))
                    {
                        //下载完成开始解压
                        SetProgressBar(75);
                        ShowInfo("2.正在解压......");
                        ShowInfo("  压缩包路径：" + compressdecompress);
                        ShowInfo("  解压路径：" + compressdecompressDir);

                        //解压
                        if (Excesuccess == false)
                        {
                            // cont is reused here as an extraction attempt counter. The first
                            // failure sets it to 1, the folder is removed and extraction runs once
                            // more. A second failure makes it 2 and ends the loop.
                            cont = 0;
                            while (true)
                            {
                                if (ZipHelper.DecomparessFile(compressdecompress, compressdecompressDir, null))
                                {
                                    Excesuccess = true;
                                    break;
                                }
                                Excesuccess = false;
                                cont++;
                                if (cont != 1)
                                {
                                    break;
                                }
                                try
                                {
                                    //删除文件夹
                                    List<string> fileList = Directory.GetDirectories(filepicdown).ToList();
                                    for (int i = 0; i < fileList.Count; i++)
                                    {
                                        // Deletes the extraction folder only if it is listed as a
                                        // subfolder of the download folder; otherwise nothing is
                                        // removed before the retry.
                                        if (Directory.GetDirectories(filepicdown)[i] == compressdecompressDir)
                                        {
                                            Directory.Delete(compressdecompressDir, true);
                                        }
                                    }
                                }
                                catch
                                {
                                    ShowInfo("  删除文件失败！");
                                    break;
                                }
                            }

                            if (Excesuccess == true)
                            {
                                ShowInfo("  解压完成！");
                            }
                            else
                            {
                                ShowInfo("  解压失败！");
                            }
                        }
                        if (Excesuccess == false)
                        {
                            break;
                        }
                        //下载解压成功
                        SetProgressBar(100);
                        ShowInfo("  有数中台组件下载成功！");
                        // The form closes only if the executable exists after extraction. If it is
                        // missing, the window stays open showing the path that was looked for.
                        if (File.Exists(compressdecompressDir + "\\KMCommunity.Assistant.Shell.exe"))
                        {
                            RunExeByProcess(compressdecompressDir + "\\KMCommunity.Assistant.Shell.exe", "", "");
                            // Close must run on the UI thread, and this method runs on the worker
                            // thread, so the call is marshalled with Invoke. Closing fires
                            // FormClosed, which calls Application.Exit.
                            if (InvokeRequired) Invoke(new Action(Close)); else Close();
                            return;
                        }
                        ShowInfo("  未找到有数助手:" + compressdecompressDir + "\\KMCommunity.Assistant.Shell.exe！");
                        return;
                    }
                    cont++;
                } while (cont < 4);
            }
        }
    
        /// <summary>
        /// Writes the file named by Km_DownParm.FileName into the folder desFile and returns true
        /// only after the response stream has been read to its end. On any exception it logs the
        /// message and returns false, and the finally block closes both streams.
        /// </summary>
        private bool DeownloadFile(string sourceFile, string desFile)
        {
            bool createdown = false;
            long startPosition = 0; // 上次下载的文件起始位置
            FileStream fs = null;
            Stream ns = null;
            ShowInfo("1.开始下载......");
            Stop = false;

            DirectoryInfo directory2 = Directory.CreateDirectory(desFile);
            if (!directory2.Exists)
            {
                directory2.Create();
            }
            string FilePath = desFile;
            string Filename = Km_DownParm.FileName;
            if (desFile.EndsWith("\\"))
            {
                desFile = desFile + Filename;
            }
            else
            {
                desFile = desFile + "\\" + Filename;
            }
            //判断文件目录是否有下载文件
            try
            {
                // Removes every other file in the download folder but keeps one with the target
                // name, so a partial file from an earlier run can be resumed. Any error here is
                // ignored.
                List<string> fileList = Directory.GetFiles(FilePath).ToList();
                for (int i = 0; i < fileList.Count; i++)
                {
                    string StrPath = Directory.GetFiles(FilePath)[i];
                    if (Path.GetFileName(StrPath) != Filename)
                    {
                        File.Delete(StrPath);
                    }
                }
            }
            catch
            {
            }
            try
            {
                long fileLength = GetHttpLength(sourceFile);//URL请求总长度
                // GetHttpLength returns 0 when the HEAD request throws a WebException or the
                // status is not 200, so either case stops the download here.
                if (fileLength == 0)
                {
                    ShowInfo("  文件请求长度是0无法下载");
                    return false;
                }

                // Resumes from the existing file's length. For example, with 4000 bytes on disk
                // and a total of 10000, writing continues at byte 4000 and the range request
                // starts there. A file as long as or longer than the total is deleted and
                // downloaded again from zero.
                if (File.Exists(desFile))
                {
                    fs = File.OpenWrite(desFile);
                    startPosition = fs.Length;
                    if (startPosition >= fileLength)
                    {
                        fs.Close();
                        File.Delete(desFile);
                        fs = new FileStream(desFile, FileMode.Create);
                        startPosition = 0;
                    }
                    else
                    {
                        // OpenWrite opens the stream at position 0, so seeking by startPosition
                        // from Current places it at the end of the existing data.
                        fs.Seek(startPosition, SeekOrigin.Current);
                    }
                }
                else
                {
                    fs = new FileStream(desFile, FileMode.Create);
                    startPosition = 0;
                }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sourceFile);
                //声明本次请求文件区域
                request.ProtocolVersion = HttpVersion.Version11;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                // Asks the server for the bytes from startPosition onward, so the response holds
                // only the part still missing from the local file.
                request.AddRange("bytes", startPosition, fileLength);
                ns = request.GetResponse().GetResponseStream();

                byte[] nbytes = new byte[512];
                int nReadSize = 0;

                nReadSize = ns.Read(nbytes, 0, 512);
                long total = startPosition;
                while (nReadSize > 0)
                {

                    if (Stop == true)
                    {
                        ShowInfo("手工暂停!");
                        return false;
                    }
                    total += nReadSize;
                    // Percentage is the fraction rounded to two decimals, times 100. For example,
                    // 5120 of 10240 bytes gives 0.50, so the bar shows 50. A result of exactly 100
                    // shows 98, and the bar reaches 100 only after the loop ends.
                    if (Convert.ToInt32(100 * Math.Round(total * 1.0 / fileLength * 1.0, 2)) == 100)
                    {
                        SetProgressBar(98);
                    }
                    else if (Convert.ToInt32(100 * Math.Round(total * 1.0 / fileLength * 1.0, 2)) > 100)
                    {
                        //文件下载结束
                        SetProgressBar(100);
                    }
                    else
                    {
                        SetProgressBar(Convert.ToInt32(100 * Math.Round(total * 1.0 / fileLength * 1.0, 2)));
                    }


                    fs.Write(nbytes, 0, nReadSize);
                    nReadSize = ns.Read(nbytes, 0, 512);
                }
                SetProgressBar(100);
                ShowInfo("  下载完成！");
                createdown = true;
            }
            catch (Exception ex)
            {
                ShowInfo("  下载文件时异常：" + ex.Message);
            }
            finally
            {
                if (ns != null)
                {
                    ns.Close();
                    ns.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            return createdown;
        }

        /// <summary>
        /// Sends a HEAD request with a 5-second timeout and returns the Content-Length of a 200
        /// response. Only WebException is caught here; other exceptions, such as a malformed URL,
        /// reach the try block in DeownloadFile.
        /// </summary>
        private static long GetHttpLength(string url)
        {
            long length = 0;
            try
            {
                // Allows TLS 1.0, 1.1 and 1.2. This is a process-wide ServicePointManager setting,
                // so it also affects every other request the program makes.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.CreateDefault(new Uri(url));

                req.Method = "HEAD";//只请求页面头部信息

                req.Timeout = 5000;

                //响应体
                HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
                if (rsp.StatusCode == HttpStatusCode.OK)
                {
                    length = rsp.ContentLength;//如果http头中包含Content-Length，则该返回Content-Length的值；否则为-1。 
                }
                rsp.Close();
                return length;
            }
            catch (WebException e)
            {
                Km_Log.WriteLog("获取文件长度时异常：" + e.Message, "", null);
                return 0;
            }
        }

        /// <summary>
        /// 显示信息
        /// </summary>
        /// <param name="msg"></param>
        public void ShowInfo(string msg)
        {
            // Can be called from any thread. Off the UI thread it re-invokes itself with Invoke
            // and returns, so each message is appended and logged only once.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(ShowInfo), new object[] { msg });
                return;
            }
            // Each line gets a millisecond timestamp. The whole text is reassigned on every call,
            // so the box keeps every message sent during the run.
            this.textBox1.Text += (DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff   ") + msg + "\r\n");
            Km_Log.WriteLog(msg, "", null);
        }
        /// <summary>
        /// Reads the service address from key resourceurl in section downfile of kmjxc.ini, falling
        /// back to the built-in address, and posts an empty JSON object. Any response code other
        /// than 0 is logged with its msg.
        /// </summary>
        private bool GetUpdateInfo()
        {
            string OutErr = "";
            string Inrul = Km_HttpHelper.SendPost(new Km_IniFile(Km_DownParm.IniPath).ReadString("downfile", "resourceurl", "https://resources-api.downloads.example/account/web/down/queryList"), ref OutErr, "{}", "application/json");

            Km_DownParm.DownUrl = "";
            if (OutErr != "")
            {
                ShowInfo("获取有数助手下载信息:" + OutErr);

            }
            else
            {
                Rootobjects dataarramy = Newtonsoft.Json.JsonConvert.DeserializeObject<Rootobjects>(Inrul);
                if (dataarramy.code == 0)
                {
                    foreach (Datum ntext in dataarramy.data)
                    {
                        // Every entry matching this name with type 2 is examined, and the last
                        // match decides DownUrl. A matching entry with an empty url has its
                        // version field logged.
                        if (ntext.name == "ERP助手" && ntext.type == 2)
                        {
                            Km_DownParm.DownUrl = ntext.url;
                            if (Km_DownParm.DownUrl == "")
                            {
                                ShowInfo(ntext.version);
                            }

                        }
                    }
                    if (Km_DownParm.DownUrl == "")
                    {
                        // Shows a modal message box from the calling thread; when called from the
                        // worker thread, that thread waits until the box is dismissed.
                        MessageBox.Show("没有获取有数助手信息!", "提示信息");
                        ShowInfo("没有获取有数助手信息!");
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    ShowInfo("获取有数助手:" + dataarramy.msg);
                    return false;
                }
            }
            return false;
        }

        private void Km_ZTDownForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Ends the message loop, so closing this window ends the whole application.
            Application.Exit();
        }
        /// <summary>
        /// Starts the program without the shell and with its input and output redirected, and does
        /// not wait for it. A non-empty windowstyle other than min or max hides the window. The
        /// method always returns 1.
        /// </summary>
        public static int RunExeByProcess(string exePath, string argument = "", string windowstyle = "")
        {
            Process Proc = new Process();
            Proc.StartInfo.FileName = exePath;
            Proc.StartInfo.Arguments = argument;
            Proc.StartInfo.UseShellExecute = false;    // 一定要为false，后面才能输出
            Proc.StartInfo.RedirectStandardOutput = true;  // 标准输出重定向
            Proc.StartInfo.RedirectStandardInput = true;
            if (windowstyle != "")
            {
                if (windowstyle == "min")
                {
                    Proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;//窗口最小化
                }
                else if (windowstyle == "max")
                {
                    Proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Maximized;//窗口最大化
                }
                else
                {
                    Proc.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;//隐藏
                }
            }
            Proc.Start();
            Proc.StandardInput.AutoFlush = true;
            return 1;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a progress bar at the top, a multiline log box in the middle and the
        /// download button below. The window is TopMost, so it stays above other windows.
        /// </summary>
        private void InitializeComponent()
        {
            this.button6 = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(174, 317);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(133, 39);
            this.button6.TabIndex = 15;
            this.button6.Text = "下载";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.textBox1);
            this.groupBox1.Location = new System.Drawing.Point(12, 100);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(468, 204);
            this.groupBox1.TabIndex = 14;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "提示信息";
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(6, 17);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBox1.Size = new System.Drawing.Size(456, 181);
            this.textBox1.TabIndex = 7;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.progressBar1);
            this.groupBox2.Location = new System.Drawing.Point(12, 22);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(469, 61);
            this.groupBox2.TabIndex = 16;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "操作进度";
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(8, 24);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(451, 23);
            this.progressBar1.TabIndex = 0;
            // 
            // Km_ZTDownForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 372);
            this.Controls.Add(this.button6);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.MaximizeBox = false;
            this.Name = "Km_ZTDownForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "有数通用件下载";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Km_ZTDownForm_FormClosed);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button button6;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ProgressBar progressBar1;
    }
}
