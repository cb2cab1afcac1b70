/*
 * Downloads a patch archive and unpacks it into the process's current directory, driven by an
 * extraction code the user types. Clicking the button checks that no run is in progress and that
 * no process named kmjxc or pos is open, then starts a background thread. That thread calls
 * GetUpdateInfo to look up the patch, then AutoDown to download and extract it. GetUpdateInfo
 * fills the static Km_DownParm fields (DownUrl, FileName, UpdateVersion, file_desc), and
 * DeownloadFile and AutoDown read them, so the lookup must run first. Progress and messages go
 * through SetProgressBar and ShowInfo, which pass each update to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Vallanor.Common;
namespace km_down
{
    public class Km_DownForm : Form
    {
        #region 外部函数引用
        /// <summary>
        /// P/Invoke declaration for user32 FindWindow, which looks up a top-level window by class
        /// name and window title.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindWindow(string strClass, string strWindow);
        #endregion
        //下载补丁

        public Km_DownForm()
        {
            // Must run first: the lines below write to textBox1 and tbx_pwd, which only exist
            // after the designer code creates them.
            InitializeComponent();
            // Turns off the cross-thread control check for the whole application. GetUpdateInfo
            // reads tbx_pwd.Text and calls Focus from the worker thread, which would otherwise
            // throw when a debugger is attached.
            Control.CheckForIllegalCrossThreadCalls = false;

            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            // All three paths come from the process's current directory, not from the executable's
            // folder. The archive is extracted into that directory itself, and downloads go to its
            // downfile subfolder.
            Km_DownParm.DecomFileDir = System.Environment.CurrentDirectory;
            Km_DownParm.FilePath = System.Environment.CurrentDirectory + "\\downfile";
            Km_DownParm.IniPath = System.Environment.CurrentDirectory + "\\kmjxc.ini";

            // Directory.CreateDirectory creates the folder if it is missing and does nothing if it
            // already exists.
            DirectoryInfo di = Directory.CreateDirectory(Km_DownParm.FilePath);
            if (!di.Exists)
            {
                di.Create();
            }
            di = Directory.CreateDirectory(Km_DownParm.DecomFileDir);
            if (!di.Exists)
            {
                di.Create();
            }
            // AutoDown writes the memo key of the [downfile] section after each successful
            // download, so on the next start it shows as the last patch.
            Km_IniFile iniff = new Km_IniFile(Km_DownParm.IniPath);
            string iniinfo = iniff.ReadString("downfile", "memo","");
            if (iniinfo.Trim() != "")
            {
                textBox1.Text = "上次升级补丁:" + iniinfo + "\r\n";
            }
            this.tbx_pwd.Focus();
        }
        //设置进度
        delegate void SetPos(int ipos);

        /// <summary>
        /// When called from the worker thread, Invoke runs the assignment on the UI thread and
        /// waits for it. The value must stay within the bar's default range of 0–100, or the
        /// ProgressBar throws; callers cap it at 100.
        /// </summary>
        private void SetProgressBar(int ipos)
        {
            if (this.InvokeRequired)
            {
                //匿名方式
                SetPos set = (i) => 
                {
                    progressBar1.Value = Convert.ToInt32(i);
                };
                this.Invoke(set, new object[] { ipos });
            }
            else
            {
                progressBar1.Value = Convert.ToInt32(ipos);
            }
        }
        /// <summary>
        /// Reset to false at the start of each download and checked before each block is written.
        /// When it is true the download returns false and leaves the partial file in place for a
        /// later resume.
        /// </summary>
        private bool Stop = false;

        /// <summary>
        /// True while the worker thread from UpdateFile is running; button6_Click refuses to start
        /// a second run while it is set.
        /// </summary>
        private bool Excecute = false;  

        //获取长度
        private static long GetHttpLength(string url)
        {
            // Sends a HEAD request with a 5-second timeout and returns the response's
            // ContentLength when the status is 200, otherwise 0. A WebException is logged and also
            // gives 0.
            long length = 0;
            try
            {
                //必须添加 
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.CreateDefault(new Uri(url));
                req.Method = "HEAD";
                req.Timeout = 5 * 1000;
                HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
                if (rsp.StatusCode == HttpStatusCode.OK)
                {
                    length = rsp.ContentLength;
                }
                rsp.Close();
                return length;
            }
            catch (WebException ex)
            {
                Km_Log.WriteLog("获取文件长度时异常：" + ex.Message);
                return 0;
            }
        }

        //下载文件
        private bool DeownloadFile(string sourceFile, string desFile)
        {
            // desFile is the download folder, not a file. The method returns true only after the
            // response stream has been read to its end. Stop, an exception, or a zero length all
            // give false.
            bool success = false;
            long downloadedFilelength = 0;//已成功下载到本地文件长度
            FileStream fs = null;
            Stream stream = null;
            ShowInfo("1.开始下载......");
            Stop = false;

            DirectoryInfo di = Directory.CreateDirectory(desFile);
            if (!di.Exists)
            {
                di.Create();
            }
            //创建下载文件对象
            string downloadpath = desFile;
            string jstr = Km_DownParm.FileName;//文件名称
            // Appends FileName to the folder, adding a backslash if needed. For example,
            // "C:\app\downfile" and "3.5.zip" give "C:\app\downfile\3.5.zip".
            if (!desFile.EndsWith("\\"))
            {
                desFile = desFile + "\\" + jstr;
            }
            else
            {
                desFile = desFile + jstr;
            }
            //删除下载目录中的运行程序
            try
            {
                // Deletes every file in the download folder except the one with the current
                // archive name, so only a partial download of the same version survives to be
                // resumed. Any failure here is ignored.
                List<string> filelst = Directory.GetFiles(downloadpath).ToList();
                for (int i = 0; i < filelst.Count; i++)
                {
                    string tmpfname = filelst[i];
                    if (Path.GetFileName(tmpfname) != jstr)
                    {
                        File.Delete(tmpfname);
                    }
                }
            }
            catch
            {
            }
            try
            {

                //文件要下载源的长度
                long size = GetHttpLength(sourceFile);
                // A zero length means the HEAD request failed or did not return 200.
                if (size == 0)
                {
                    ShowInfo("  文件请求长度是0无法下载");
                    return false;
                }
                if (File.Exists(desFile))
                {
                    // File.OpenWrite opens at position 0 without truncating, so the later Seek
                    // from Current moves to the end of the existing data. For example, with size
                    // 1000 and 400 bytes on disk, writing resumes at byte 400. With 1000 or more
                    // bytes on disk, the file is deleted and the download starts again from 0.
                    fs = File.OpenWrite(desFile);
                    downloadedFilelength = fs.Length;

                    if (downloadedFilelength >= size)
                    {
                        ShowInfo("  重新下载！");
                        fs.Close();
                        //如果已下载的文件长度超过了或等于要下载的文件的长度，则重新下载整个文件
                        File.Delete(desFile);
                        fs = new FileStream(desFile, FileMode.Create);
                        downloadedFilelength = 0;
                    }
                    else
                    {
                        //继续下载文件
                        fs.Seek(downloadedFilelength, SeekOrigin.Current);
                    }
                }
                else
                {
                    //新文件下载
                    fs = new FileStream(desFile, FileMode.Create);
                    downloadedFilelength = 0;
                }
                //创建下载请求
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(sourceFile);
                request.ProtocolVersion = HttpVersion.Version11;

                //添加下载范围
                request.AddRange("bytes", downloadedFilelength, size);//"bytes"是指纯字节方式，后面是几到几字节，不是几到几kb
                // The Range header asks only for the bytes from the length already on disk onward,
                // so a resumed download fetches just the remainder.
                stream = request.GetResponse().GetResponseStream();

                //开始循环下载
                byte[] btArry = new byte[512];
                int contentSze = 0;
                contentSze = stream.Read(btArry, 0, 512);//读取返回的文档
                // tmplong counts the bytes on disk, including any resumed bytes, and the
                // percentage is computed from it. Data is read in 512-byte blocks.
                long tmplong = downloadedFilelength;
                while (contentSze > 0)
                {
                    if (Stop)
                    {
                        ShowInfo("手工暂停!");
                        return false;
                    }
                    tmplong = tmplong + contentSze;

                    // 通过文件长度计算百分比
                    if (Convert.ToInt32(100 * Math.Round((tmplong * 1.0 / (size * 1.0)) * 1.0, 2)) == 100)
                    {
                        SetProgressBar(98);
                    }
                    else
                    {
                        if (Convert.ToInt32(100 * Math.Round((tmplong * 1.0 / (size * 1.0)) * 1.0, 2)) > 100)
                        {
                            SetProgressBar(100);
                        }
                        else
                        {
                            SetProgressBar(Convert.ToInt32(100 * Math.Round((tmplong * 1.0 / (size * 1.0)) * 1.0, 2)));
                        }
                    }
                    fs.Write(btArry, 0, contentSze);
                    contentSze = stream.Read(btArry, 0, 512);//读取返回的文档

                }
                SetProgressBar(100);
                ShowInfo("  下载完成！");
                success = true;
            }
            catch (Exception ex)
            {
                ShowInfo("  下载文件时异常：" + ex.Message);
            }
            finally
            {
                // Runs on every path once the file or the stream exists, including the Stop
                // return, so a partial file is closed with its data kept.
                if (stream != null)
                {
                    stream.Close();
                    stream.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
            return success;
        }

        /// <summary>
        /// Puts the last-write date of km_downfile.exe from the current directory into the title
        /// bar; any failure leaves the designer's title unchanged.
        /// </summary>
        private void Km_UpdateForm_Load(object sender, EventArgs e)
        {
            string str = "";
            try
            {
                str = Environment.CurrentDirectory + "\\km_downfile.exe";
                DateTime t = System.IO.File.GetLastWriteTime(str);
                str = "升级补丁文件下载" + t.ToString("yyyy-MM-dd");
                this.Text = str;
            }
            catch
            {

            }
            // The designer starts the form minimized, so the form is restored and shown here. The
            // input controls are then raised above the group boxes that overlap them.
            this.WindowState = FormWindowState.Normal;
            this.Visible = true;
            label1.BringToFront();
            button6.BringToFront();
            progressBar1.BringToFront();
            tbx_pwd.BringToFront();
        }

        /// <summary>
        /// Runs on the worker thread. Returns true only when the service reports success and
        /// supplies a non-empty download URL.
        /// </summary>
        private bool GetUpdateInfo()
        {
            string Url = "";
            string pwdstr = "";

            pwdstr = tbx_pwd.Text.Trim();
            if (pwdstr == "")
            {
                MessageBox.Show("请输入提取码", "提示信息");
                tbx_pwd.Focus();
                return false;
            }
            // The service address is read from the updateurl key in the ini file, with a built-in
            // default. The trimmed extraction code is appended as the product query parameter. A
            // non-empty value returned through Url is treated as an error message.
            string tmpstr = Km_HttpHelper.SendRequest(new Km_IniFile(Km_DownParm.IniPath).ReadString("downfile", "updateurl", "http://updates.example/weixinjishufuWS/OSSService.asmx/GetProductUpdateUrl") + "?product=" + pwdstr, ref Url);

            // Cleared before parsing so that a failed lookup leaves AutoDown nothing to download.
            Km_DownParm.DownUrl = "";
            Km_DownParm.FileName = "";

            if (Url != "")
            {
                ShowInfo("获取补丁文件信息:" + Url);
                return false;
            }
            else
            {
                
                // For ResultCode "1", each product entry overwrites the same fields, so the last
                // entry wins. The archive name is version_no plus ".zip"; for example, version
                // "3.5" gives "3.5.zip". An empty product list leaves DownUrl empty and shows the
                // prompt to check the code.
                Rootobject AppVersion = JsonConvert.DeserializeObject<Rootobject>(tmpstr);
                switch (AppVersion.ResultCode)
                {
                    case "1":
                        foreach (Product proitm in AppVersion.product)
                        {
                            Km_DownParm.DownUrl = proitm.file_url;
                            Km_DownParm.FileName = proitm.version_no + ".zip";
                            Km_DownParm.UpdateVersion = proitm.version_no;
                            Km_DownParm.file_desc = proitm.file_desc;
                        }
                        if (Km_DownParm.DownUrl == "")
                        {
                            MessageBox.Show("没有获取升级补丁信息,请确认输入的提取码是否正确!", "提示信息");
                            ShowInfo("没有获取升级补丁信息,请确认输入的提取码是否正确!");
                            return false;
                        }
                        return true; 
                    default:
                        ShowInfo("获取版本信息:");
                        return false;
                }
            }
        }
        /// <summary>
        /// A call from another thread re-enters itself on the UI thread through a blocking Invoke.
        /// The timestamped line is then appended to textBox1 and also written to the log.
        /// </summary>
        public void ShowInfo(string msg)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(ShowInfo), new object[] { msg });
                return;
            }
            textBox1.Text += DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss fff   ") + msg + "\r\n";
            Km_Log.WriteLog(msg);
        }

        /// <summary>
        /// The outer loop retries the download up to four times in total, and retries only when
        /// DeownloadFile returns false. After a successful download it either returns on success or
        /// breaks, so it never downloads again. x serves as both the outer and the inner counter.
        /// </summary>
        public void AutoDown()
        {
            
            string decomdir = Km_DownParm.DecomFileDir;//解压最新版本目录
            string filepath = Km_DownParm.FilePath + "\\" + Km_DownParm.FileName;
            int x = 0;
            string flist= Km_DownParm.FilePath;
            bool ifsuccess = false;
            if (Km_DownParm.DownUrl != "")
            {

                do
                {
                    if (DeownloadFile(Km_DownParm.DownUrl, Km_DownParm.FilePath))
                    {
                        //下载完成启动解压
                        SetProgressBar(75);
                        ShowInfo("2.正在解压......");

                        //解压方式
                        ShowInfo("  压缩包路径：" + filepath);                      
                        ShowInfo("  解压路径：" + decomdir);

                        Km_IniFile iniff = new Km_IniFile(Km_DownParm.IniPath);
                        // The memo is written before extraction, so it records the patch
                        // description even if extraction later fails.
                        iniff.WriteString("downfile", "memo", Km_DownParm.file_desc);
                        //以解压到程序所在目录为例
                        if (!ifsuccess)
                        {
                            // At most two extraction attempts. After the first failure, decomdir
                            // is deleted if it appears among the subfolders of the download
                            // folder, and extraction is tried again. A second failure, or a failed
                            // delete, ends the loop.
                            x = 0;
                            do
                            {
                                ifsuccess = ZipHelper.DecomparessFile(filepath, decomdir);
                                if (ifsuccess)
                                {
                                    ShowInfo("  解压完成！");
                                    break;
                                }
                                else
                                {
                                    ifsuccess = false;
                                }
                                x++;
                                if (x == 1)
                                {
                                    try
                                    {
                                        for (int i = 0; i < Directory.GetDirectories(flist).ToList().Count; i++)
                                        {
                                            if (Directory.GetDirectories(flist)[i] == decomdir)
                                            {
                                                Directory.Delete(decomdir, true);
                                            }
                                        }
                                    }
                                    catch
                                    {
                                        ShowInfo("  删除文件失败！");
                                        ShowInfo("  解压失败！");
                                        break;
                                    }
                                }
                                else
                                {
                                    ShowInfo("  解压失败！");
                                    break;
                                }
                            } while (x < 3);

                        }
                        if (ifsuccess)
                        {
                            
                            SetProgressBar(100);
                            ShowInfo("  升级成功！");
                            MessageBox.Show("升级成功!", "提示信息");
                            // Close has to run on the UI thread; closing the form raises
                            // FormClosed, which exits the application.
                            if (InvokeRequired) Invoke(new Action(Close)); else Close();
                            return;
                        }
                        break;
                    }
                    x++;
                } while (x < 4);

            }
        }
        private void Km_UpdateForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing this form ends the whole application, including any background download
            // thread.
            Application.Exit();
        }
        public void UpdateFile()
        {
            // A background thread keeps the form responsive during network and disk work, and it
            // does not keep the process alive after Application.Exit.
            Thread t = new Thread(() =>
            {
                Excecute = true;
                if (GetUpdateInfo())
                {
                    AutoDown();
                }
                Excecute = false;
            });
            t.IsBackground = true;
            t.Start();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {

        }
 
    #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private ProgressBar progressBar1;
        /// <summary>
        /// The log box that ShowInfo appends to and the constructor preloads with the previous
        /// patch memo.
        /// </summary>
        private TextBox textBox1;
        private GroupBox groupBox1;
        private System.Windows.Forms.Timer timer1;
        private Button button6;
        private Label label1;
        /// <summary>
        /// Holds the extraction code that GetUpdateInfo sends as the product parameter.
        /// </summary>
        private TextBox tbx_pwd;
        private GroupBox groupBox2;
        private GroupBox groupBox3;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            progressBar1 = new ProgressBar();
            textBox1 = new TextBox();
            groupBox1 = new GroupBox();
            timer1 = new System.Windows.Forms.Timer(components);
            button6 = new Button();
            label1 = new Label();
            tbx_pwd = new TextBox();
            groupBox2 = new GroupBox();
            groupBox3 = new GroupBox();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // progressBar1
            // 
            progressBar1.Location = new Point(19, 133);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new Size(455, 23);
            progressBar1.TabIndex = 1;
            // 
            // textBox1
            // 
            textBox1.Location = new Point(6, 17);
            textBox1.Multiline = true;
            textBox1.Name = "textBox1";
            textBox1.ScrollBars = ScrollBars.Both;
            textBox1.Size = new Size(456, 181);
            textBox1.TabIndex = 7;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(textBox1);
            groupBox1.Location = new Point(12, 178);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(468, 204);
            groupBox1.TabIndex = 8;
            groupBox1.TabStop = false;
            groupBox1.Text = "提示信息";
            // 
            // timer1
            // 
            timer1.Tick += new EventHandler(timer1_Tick);
            // 
            // button6
            // 
            button6.Location = new Point(333, 34);
            button6.Name = "button6";
            button6.Size = new Size(138, 39);
            button6.TabIndex = 10;
            button6.Text = "下载";
            button6.UseVisualStyleBackColor = true;
            button6.Click += new EventHandler(button6_Click);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Font = new Font("宋体", 14.25F, FontStyle.Regular, GraphicsUnit.Point, 134);
            label1.Location = new Point(16, 45);
            label1.Name = "label1";
            label1.Size = new Size(76, 19);
            label1.TabIndex = 11;
            label1.Text = "提取码:";
            // 
            // tbx_pwd
            // 
            tbx_pwd.Font = new Font("宋体", 12F, FontStyle.Regular, GraphicsUnit.Point, 134);
            tbx_pwd.Location = new Point(97, 41);
            tbx_pwd.Name = "tbx_pwd";
            tbx_pwd.Size = new Size(211, 26);
            tbx_pwd.TabIndex = 12;
            // 
            // groupBox2
            // 
            groupBox2.Location = new Point(12, 108);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(469, 61);
            groupBox2.TabIndex = 13;
            groupBox2.TabStop = false;
            groupBox2.Text = "操作进度";
            // 
            // groupBox3
            // 
            groupBox3.Location = new Point(12, 7);
            groupBox3.Name = "groupBox3";
            groupBox3.Size = new Size(469, 91);
            groupBox3.TabIndex = 14;
            groupBox3.TabStop = false;
            // 
            // Km_DownForm
            // 
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(492, 396);
            Controls.Add(tbx_pwd);
            Controls.Add(label1);
            Controls.Add(button6);
            Controls.Add(groupBox1);
            Controls.Add(progressBar1);
            Controls.Add(groupBox2);
            Controls.Add(groupBox3);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "Km_DownForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "升级补丁文件下载";
            WindowState = FormWindowState.Minimized;
            FormClosed += new FormClosedEventHandler(Km_UpdateForm_FormClosed);
            Load += new EventHandler(Km_UpdateForm_Load);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion
        /// <summary>
        /// 意外错误，先记日志
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            // Only the message is logged; a UI-thread exception handled here lets the application
            // keep running.
            Km_Log.WriteLog(e.Exception.Message);
        }
        /// <summary>
        /// 处理异常 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only the message is logged; for an unhandled exception the process still terminates
            // after this handler returns.
            Km_Log.WriteLog((e.ExceptionObject as System.Exception).Message);
        }

        private void button6_Click(object sender, EventArgs e)
        {
            // Guards against starting a second worker thread while one is still downloading or
            // extracting.
            if (Excecute)
            {
                MessageBox.Show("正在执行中请稍后！", "提示信息");
                return;
            }
            int cnt = 0;
            try
            {
                Process[] myprocess = Process.GetProcesses();
                foreach (Process pro in myprocess)
                {
                    // Process names are compared in lower case, so any running process named kmjxc
                    // or pos blocks the update. If the process list cannot be read, the error is
                    // ignored and the update goes ahead.
                    if (pro.ProcessName.ToLower() == "kmjxc" || pro.ProcessName.ToLower() == "pos")
                    {
                        cnt = cnt + 1;
                    }
                }
                if (cnt >= 1)
                {
                    MessageBox.Show("请先退出ERP前台或后台系统，否则容易出现升级失败！", "提示信息");
                    return;
                }
            }
            catch
            {
            }
            UpdateFile();
        }
    }
}
