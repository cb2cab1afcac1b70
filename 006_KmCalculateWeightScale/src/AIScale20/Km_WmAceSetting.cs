/*
 * Holds the AI scale settings in static fields that the rest of the program reads, and provides a
 * dialog for editing them. ReadIni fills the fields from the AI section of the INI file at
 * COMMONCONST.Path_INI. The constructor copies whatever the fields hold at that moment into its
 * controls, so ReadIni must run first if the file's values should appear. The job passed in
 * decides, through GetUIInfo, which action buttons and whether the candidate-count row are shown;
 * each button calls the matching job method and reports its return code. Save writes every control
 * back with WriteIni and then calls ReadIni, so the static fields end up matching what was stored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Km_CalculateWeightScale.AIScale20.AIFactory;
using Km_CalculateWeightScale.Common;
using Km_CalculateWeightScale.Entity;
using Km_CalculateWeightScale.IOT;
using Lib_Common.Control;
using Vallanor.Common;

namespace Km_CalculateWeightScale.AIScale20
{
    /// <summary>
    /// AI 秤设置（kmjxc.ini [AIScale]）：静态字段为当前设置；窗口（识别设置打开）选算法、填激活码，
    /// 按钮调所选算法的功能（按 GetUIInfo 显示），确定后存入 [AIScale]
    /// </summary>
    public class Km_WmAceSetting : Form
    {
        /// <summary>
        /// 周期取重间隔（毫秒）
        /// </summary>
        public static int WeightTimer = 300;
        /// <summary>
        /// 由 INI（C/S）方式调用
        /// </summary>
        public static bool SysCs;
        /// <summary>
        /// 下位机已同步商品给 AI
        /// </summary>
        public static bool SyncItemFlag;
        /// <summary>
        /// 识别算法：SF 食方插件，YoYo 由图 SDK
        /// </summary>
        public static string AIType = "SF";
        /// <summary>
        /// POS 机号
        /// </summary>
        public static string Ym_poscode = "";
        /// <summary>
        /// 算法激活码
        /// </summary>
        public static string Ym_snno = "";
        /// <summary>
        /// 商户号
        /// </summary>
        public static string MerId = "";
        /// <summary>
        /// 1 以秤条码（BAR）识别，0 以商品编码识别
        /// </summary>
        public static int MATCHBAR;
        /// <summary>
        /// 识别候选数
        /// </summary>
        public static int MatchCnt = 5;
        /// <summary>
        /// 本地商品
        /// </summary>
        public static List<LocalItemInfo> ERPItems = new List<LocalItemInfo>();
        /// <summary>
        /// 商品配图
        /// </summary>
        public static List<ItemImaPath> ERPItemsPath = new List<ItemImaPath>();

        /// <summary>
        /// Every button acts on this algorithm object for the whole life of the dialog, so picking
        /// another entry in cbAIType changes only what is saved, not which job the buttons call.
        /// </summary>
        private readonly IAiJob job;
        /// <summary>
        /// Called only after a successful SDK download; a false result is added to the message as
        /// an initialisation failure.
        /// </summary>
        private readonly Func<IAiJob, bool> start;
        /// <summary>
        /// Only these two entries exist, so an AIType value outside them leaves the combo
        /// unselected when the dialog opens.
        /// </summary>
        private readonly ComboBox cbAIType = new ComboBox { Name = "cbAIType", DropDownStyle = ComboBoxStyle.DropDownList, Items = { "SF", "YoYo" } };
        private readonly TextBox txtSnno = new TextBox { Name = "txtSnno" };
        private readonly TextBox txtMatchCnt = new TextBox { Name = "txtMatchCnt" };
        private readonly TextBox txtWeightTimer = new TextBox { Name = "txtWeightTimer" };
        private readonly TextBox txtPoscode = new TextBox { Name = "txtPoscode" };
        private readonly TextBox txtMerId = new TextBox { Name = "txtMerId" };
        private readonly CheckBox chkMatchBar = new CheckBox { Name = "chkMatchBar", Text = "以秤条码识别", AutoSize = true };
        private readonly Label lblTip = new Label { Name = "lblTip", AutoSize = true, ForeColor = Color.Red };
        private readonly FlowLayoutPanel pnlButtons = new FlowLayoutPanel { Name = "pnlButtons", Location = new Point(380, 10), Size = new Size(210, 180) };
        /// <summary>
        /// Shows the frame fetched by ShowPicture; Zoom scales it into the 210×125 box without
        /// distorting it.
        /// </summary>
        private readonly PictureBox picture = new PictureBox { Name = "picture", Location = new Point(380, 195), Size = new Size(210, 125), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };

        /// <summary>
        /// 设置窗口：job 为所选算法，start 初始化它（算法SDK下载后）
        /// </summary>
        public Km_WmAceSetting(IAiJob job, Func<IAiJob, bool> start)
        {
            this.job = job;
            this.start = start;
            Text = "慧眼AI设置";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(600, 330);
            cbAIType.SelectedItem = AIType;
            txtSnno.Text = Ym_snno;
            txtMatchCnt.Text = MatchCnt.ToString();
            txtWeightTimer.Text = WeightTimer.ToString();
            txtPoscode.Text = Ym_poscode;
            txtMerId.Text = MerId;
            // Only the value 1 checks the box; 0 and any other stored number show it unchecked.
            chkMatchBar.Checked = MATCHBAR == 1;
            UIInfo ui = job.GetUIInfo();
            Dictionary<string, Control> rows = new Dictionary<string, Control> { { "识别算法", cbAIType }, { "激活码", txtSnno }, { "识别候选数", txtMatchCnt }, { "取重间隔(毫秒)", txtWeightTimer }, { "POS机号", txtPoscode }, { "商户号", txtMerId } };
            // Removing the row before layout lets the later rows move up with no gap. txtMatchCnt
            // is then never added to the form, but Save still writes its text, which is the
            // MatchCnt loaded when the dialog opened.
            if (!ui.MatchCntVisible)
            {
                rows.Remove("识别候选数");
            }
            // Each row sits 32 px below the previous one: label at x 10, control at x 100. Six
            // rows leave top at 202, five rows at 170, and everything placed after the loop moves
            // with it.
            int top = 10;
            foreach (KeyValuePair<string, Control> row in rows)
            {
                Controls.Add(new Label { Text = row.Key, Location = new Point(10, top + 3), AutoSize = true });
                row.Value.Location = new Point(100, top);
                row.Value.Width = 180;
                Controls.Add(row.Value);
                top += 32;
            }
            // Uses txtSnno.Top, so it must come after the layout loop that positions txtSnno. The
            // 4 px offset lines the button up with the text box.
            Button btnBind = new Button { Name = "btnBind", Text = "激活", AutoSize = true, Location = new Point(290, txtSnno.Top - 4) };
            // Binds with the code currently typed in the box, not the saved Ym_snno.
            btnBind.Click += (s, e) => Report("激活", job.BindPos(txtSnno.Text));
            chkMatchBar.Location = new Point(100, top);
            lblTip.Text = job.GetVerTip();
            lblTip.Location = new Point(10, top + 30);
            Controls.AddRange(new Control[] { btnBind, chkMatchBar, lblTip, pnlButtons, picture });

            // The SDK download button is always created; the other buttons depend on the UIInfo
            // flags.
            AddButton("下载算法SDK文件", true, Download);
            AddButton("导出", ui.ExportVisible, () => Report("导出", job.Export(out string path), path));
            AddButton("导入", ui.ImportVisible, Import);
            AddButton("画面", ui.ImageVisible, ShowPicture);
            AddButton("识别区域", ui.ImageVisible, () => job.OpenCameraAreaOut());
            // Probation returning 1 means already active and is mapped to 0 so it reports success
            // with "已激活". Returning 0 reports success with the remaining probation days. Any other
            // code is reported as a failure, e.g. ret 1 → Report("试用", 0, "已激活").
            AddButton("试用", ui.ProbationVisible, () => { int ret = job.Probation(); Report("试用", ret == 1 ? 0 : ret, ret == 0 ? "试用期" + job.GetProbationNum() + "天" : "已激活"); });
            AddButton("清空", ui.ClearVisible, () => Report("清空", job.Clear()));
            AddButton("解绑", ui.UnBindVisible, () => Report("解绑", job.UnBindPos(txtSnno.Text)));
            // GetLocalPic runs first and its result is ignored; only the code from
            // GetBatchMatchImages is reported.
            AddButton("预匹配配图", ui.PreMatchVisible, () => { job.GetLocalPic(); Report("预匹配配图", job.GetBatchMatchImages()); });

            Button btnOK = new Button { Name = "btnOK", Text = "确定", AutoSize = true, Location = new Point(110, top + 60) };
            Button btnCancel = new Button { Name = "btnCancel", Text = "取消", AutoSize = true, Location = new Point(200, top + 60), DialogResult = DialogResult.Cancel };
            // btnOK has no DialogResult of its own, so the dialog closes only when Save sets one.
            btnOK.Click += (s, e) => Save();
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        /// <summary>
        /// A hidden button is never created, so the FlowLayoutPanel packs the visible ones together
        /// without gaps.
        /// </summary>
        private void AddButton(string text, bool visible, Action click)
        {
            if (visible)
            {
                Button btn = new Button { Text = text, AutoSize = true };
                btn.Click += (s, e) => click();
                pnlButtons.Controls.Add(btn);
            }
        }

        private void Report(string what, int ret, string detail = "")
        {
            // Zero counts as success and appends detail. Any other code is turned into text by
            // job.ConvertMsgByCode, and detail is dropped.
            MessageBoxEx.ShowAlert(what + (ret == 0 ? "成功 " + detail : "失败:" + job.ConvertMsgByCode(ret)), this);
        }

        /// <summary>
        /// 下载算法SDK（IOT 升级服务给的包），下载后初始化算法
        /// </summary>
        private void Download()
        {
            SDKDownParm parm = job.GetDownParm();
            string msg = parm.ErrMsg;
            // An empty DownUrl fails before any download is tried and shows parm.ErrMsg. Otherwise
            // a failure shows the message DownSdk returns through out.
            if (string.IsNullOrEmpty(parm.DownUrl) || !IOT_Job.DownSdk(parm, out msg))
            {
                MessageBoxEx.ShowAlert("下载算法SDK失败:" + msg, this);
                return;
            }
            lblTip.Text = job.GetVerTip();
            // start runs only after a successful download; the suffix is appended only when it
            // returns false.
            MessageBoxEx.ShowAlert("算法SDK已下载到 " + parm.DownDir + (start(job) ? "" : "，算法初始化失败"), this);
        }

        private void Import()
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                // If the file dialog is cancelled, nothing is imported and nothing is reported.
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    Report("导入", job.Import(ofd.FileName));
                }
            }
        }

        private void ShowPicture()
        {
            int ret = job.GetBitmap(out byte[] pic);
            // On a non-zero code the previous picture stays in place.
            if (ret != 0)
            {
                Report("取画面", ret);
                return;
            }
            picture.Image = Image.FromStream(new MemoryStream(pic));
        }

        /// <summary>
        /// 确定：存入 [AIScale]，再照读设置时一样读回
        /// </summary>
        private void Save()
        {
            // The check box is stored as "1" or "0". The numeric boxes are stored as typed text
            // and become numbers only when ReadIni reads them back with ReadInt.
            foreach (KeyValuePair<string, string> pair in new Dictionary<string, string> { { "AIType", (string)cbAIType.SelectedItem }, { "Ym_snno", txtSnno.Text }, { "MATCHBAR", chkMatchBar.Checked ? "1" : "0" }, { "MatchCnt", txtMatchCnt.Text }, { "WeightTimer", txtWeightTimer.Text }, { "Ym_poscode", txtPoscode.Text }, { "MerId", txtMerId.Text } })
            {
                WriteIni(pair.Key, pair.Value);
            }
            // Reading back makes the static fields hold exactly what ReadInt and ReadString return
            // for the stored text, not the raw control values.
            ReadIni();
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// 读 [AIScale] 设置
        /// </summary>
        public static void ReadIni()
        {
            Km_IniFile ini = new Km_IniFile(COMMONCONST.Path_INI);
            string sec = COMMONCONST.INI_AISection;
            // The defaults match the field initialisers, so a missing key gives the same value as
            // a fresh start.
            AIType = ini.ReadString(sec, "AIType", "SF");
            Ym_poscode = ini.ReadString(sec, "Ym_poscode", "");
            Ym_snno = ini.ReadString(sec, "Ym_snno", "");
            MerId = ini.ReadString(sec, "MerId", "");
            MATCHBAR = ini.ReadInt(sec, "MATCHBAR", 0);
            MatchCnt = ini.ReadInt(sec, "MatchCnt", 5);
            WeightTimer = ini.ReadInt(sec, "WeightTimer", 300);
        }

        /// <summary>
        /// Reads any section and key from the same INI file, opening a new Km_IniFile on every
        /// call.
        /// </summary>
        public static int ReadIni_Int(string section, string key, int def)
        {
            return new Km_IniFile(COMMONCONST.Path_INI).ReadInt(section, key, def);
        }

        public static string ReadIni_String(string section, string key, string def)
        {
            return new Km_IniFile(COMMONCONST.Path_INI).ReadString(section, key, def);
        }

        /// <summary>
        /// Writes only into the AI section; the other sections can only be read through ReadIni_Int
        /// and ReadIni_String.
        /// </summary>
        public static void WriteIni(string key, string value)
        {
            new Km_IniFile(COMMONCONST.Path_INI).IniWriteValue(COMMONCONST.INI_AISection, key, value);
        }
    }
}
