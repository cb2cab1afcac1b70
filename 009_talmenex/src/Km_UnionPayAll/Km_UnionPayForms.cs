/*
 * Provides the WinForms dialogs the payment interfaces use for payment codes, original-transaction
 * data, parameter setup, list choices and manual confirmation, plus a static waiting notice. Every
 * dialog derives from Km_UnionPayFormBase. Its ShowDialog skips the window when
 * Km_UnionCommon.Unattended is set and calls UseHostValues, so each subclass fills its results
 * from values the host put on the current Km_PayFun. Callers read the results from public fields
 * after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Vallanor.Common;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 支付窗体基类：无人值守时不弹出，取主程序传入的值
    /// </summary>
    public class Km_UnionPayFormBase : Form
    {
        /// <summary>
        /// Top-down flow with no wrapping puts each label, box and button on its own row, and
        /// AutoScroll covers content taller than the window.
        /// </summary>
        protected readonly FlowLayoutPanel Panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true, WrapContents = false };

        public Km_UnionPayFormBase(string title)
        {
            Text = title;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 260);
            Controls.Add(Panel);
        }

        /// <summary>
        /// 主程序传入的付款码/原交易号
        /// </summary>
        protected static string HostCode
        {
            // Any missing link in the chain yields "" rather than null.
            get { return Km_UnionCommon.km_payfun?.UnionParm?.AuthCode ?? ""; }
        }

        /// <summary>
        /// This hides Form.ShowDialog rather than overriding it, so the unattended path runs only
        /// when the call is made through this type or a subclass, not through a Form reference;
        /// that path returns DialogResult.None.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            if (Km_UnionCommon.Unattended)
            {
                UseHostValues();
                return DialogResult.None;
            }
            return base.ShowDialog();
        }

        /// <summary>
        /// 无人值守时取值
        /// </summary>
        protected virtual void UseHostValues()
        {
        }

        protected Label AddLabel(string text)
        {
            // A height of 0 in MaximumSize leaves the height free, so long text wraps at 390
            // pixels and grows downward.
            Label label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(390, 0) };
            Panel.Controls.Add(label);
            return label;
        }

        protected TextBox AddText(string text)
        {
            TextBox box = new TextBox { Text = text, Width = 390 };
            Panel.Controls.Add(box);
            return box;
        }

        protected Button AddButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, Width = 190 };
            button.Click += click;
            Panel.Controls.Add(button);
            return button;
        }
    }

    /// <summary>
    /// 付款码/原交易号输入（N 付款码，W 微信支付宝付款码，W1/R 原交易单号，A 全部）
    /// </summary>
    public class Km_UnionPaywayInfo : Km_UnionPayFormBase
    {
        /// <summary>输入值，取消时为空</summary>
        public string Returns = "";
        private readonly TextBox CodeBox;
        private Button CardButton;

        /// <summary>
        /// Modes "W1" and "R" ask for an original order number; every other mode asks for a payment
        /// code.
        /// </summary>
        public Km_UnionPaywayInfo(string mode) : base(mode == "W1" || mode == "R" ? "请输入原交易单号" : "请扫描付款码")
        {
            AddLabel(mode == "W1" || mode == "R" ? "原交易单号：" : "付款码：");
            CodeBox = AddText("");
            // AcceptButton makes Enter press OK and CancelButton makes Esc press Cancel; closing
            // with the window's X leaves Returns as "".
            AcceptButton = AddButton("确定", (s, e) => { Returns = CodeBox.Text.Trim(); Close(); });
            CancelButton = AddButton("取消", (s, e) => { Returns = ""; Close(); });
        }

        /// <summary>
        /// 允许刷卡（返回 PayCard）
        /// </summary>
        public void AlllowPayCard()
        {
            // The null check stops repeated calls from adding a second card button.
            if (CardButton == null) CardButton = AddButton("刷卡", (s, e) => { Returns = "PayCard"; Close(); });
        }

        protected override void UseHostValues()
        {
            // When unattended, the host's AuthCode, trimmed, becomes the result.
            Returns = HostCode.Trim();
        }
    }

    /// <summary>
    /// 接口参数设置（[UNIONPAY] 节）；ReTurn 为空表示已保存，否则为取消原因
    /// </summary>
    public class Km_UnionPayMsgInfo : Km_UnionPayFormBase
    {
        /// <summary>
        /// This stays set unless Save runs, so closing without saving reports this message.
        /// </summary>
        public string ReTurn = "取消接口参数设置！";
        private readonly string[] Keys;

        public Km_UnionPayMsgInfo(Km_UnionPayParm parm, string iniFile, string[] names, string[] keys, string memo = "", string[] desc = null) : base("接口参数设置")
        {
            // A null key list gives a form with no fields.
            Keys = keys ?? new string[0];
            ClientSize = new Size(440, 480);
            Km_IniFile ini = new Km_IniFile(iniFile);
            List<TextBox> boxes = new List<TextBox>();
            if (!string.IsNullOrEmpty(memo)) AddLabel(memo);
            for (int i = 0; i < Keys.Length; i++)
            {
                // Each label is the matching name, or the key itself when the names run out,
                // followed by its description if there is one.
                AddLabel((names != null && i < names.Length ? names[i] : Keys[i]) + (desc != null && i < desc.Length ? "  " + desc[i] : ""));
                // Fields start with the values currently in the UNIONPAY section of the ini file,
                // or empty.
                boxes.Add(AddText(ini.ReadString("UNIONPAY", Keys[i], "")));
            }
            AcceptButton = AddButton("保存", (s, e) =>
            {
                for (int i = 0; i < Keys.Length; i++) ini.WriteString("UNIONPAY", Keys[i], boxes[i].Text.Trim());
                // An empty ReTurn tells the caller the values were saved.
                ReTurn = "";
                Close();
            });
            CancelButton = AddButton("取消", (s, e) => Close());
        }

        protected override void UseHostValues()
        {
            // When unattended nothing is written, and the message lists the keys the host must set
            // in the ini file.
            ReTurn = "接口参数未设置，请在 [UNIONPAY] 中设置：" + string.Join(",", Keys);
        }
    }

    /// <summary>
    /// 退货原交易信息输入：spec 为 "名称_长度/名称_长度/"，def 为 "/" 分隔的默认值；确定时 Returns 为 "1"
    /// </summary>
    public class Km_UnionRetMemoBankForm_new : Km_UnionPayFormBase
    {
        public string Returns = "";
        public string OrgSerialNo = "";
        public string OrgAuthId = "";
        public string OrgReferNo = "";
        protected readonly List<TextBox> Boxes = new List<TextBox>();

        public Km_UnionRetMemoBankForm_new(Km_UnionPayParm parm, string spec, string def = "") : base("退货原交易信息")
        {
            string[] defs = (def ?? "").Split('/');
            int n = 0;
            // Empty pieces are dropped, so a trailing '/' in spec adds no field.
            foreach (string item in spec.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits at the last '_': "原参考号_12" gets the label before it and MaxLength 12; an
                // item with no '_' after its first character keeps its full text as the label and
                // has no length limit.
                int pos = item.LastIndexOf('_');
                AddLabel(pos > 0 ? item.Substring(0, pos) : item);
                TextBox box = AddText(n < defs.Length ? defs[n] : "");
                if (pos > 0 && int.TryParse(item.Substring(pos + 1), out int len)) box.MaxLength = len;
                Boxes.Add(box);
                n++;
            }
            // Values go to SetValues in field order.
            AcceptButton = AddButton("确定", (s, e) => { SetValues(Boxes.ConvertAll(b => b.Text.Trim()).ToArray()); Close(); });
            CancelButton = AddButton("取消", (s, e) => { Returns = ""; Close(); });
        }

        protected virtual void SetValues(string[] values)
        {
            OrgSerialNo = values.Length > 0 ? values[0] : "";
            OrgAuthId = values.Length > 1 ? values[1] : "";
            OrgReferNo = values.Length > 2 ? values[2] : "";
            // "1" means confirmed, and it is set only when the first field, the original serial
            // number, is not empty.
            Returns = OrgSerialNo == "" ? "" : "1";
        }

        protected override void UseHostValues()
        {
            // When unattended, the host's AuthCode is split on '/', so "123456/A1/999" fills the
            // serial, authorization and reference numbers in that order.
            SetValues(HostCode.Trim().Split('/'));
        }
    }

    /// <summary>
    /// 退货原交易信息输入
    /// </summary>
    public class Km_UnionRetMemoBankFormhp : Km_UnionRetMemoBankForm_new
    {
        public Km_UnionRetMemoBankFormhp(Km_UnionPayParm parm, string spec) : base(parm, spec)
        {
        }
    }

    /// <summary>
    /// 退货原交易信息输入（原流水号/原授权号/原参考号）
    /// </summary>
    public class Km_UnionRetMemoBankFormLZ : Km_UnionRetMemoBankForm_new
    {
        public Km_UnionRetMemoBankFormLZ(Km_UnionPayParm parm) : base(parm, "原交易流水号_6/原授权号_6/原参考号_12/")
        {
        }
    }

    /// <summary>
    /// 退货原交易信息输入，带支付渠道：Param1 原订单号，Param4 渠道（wx/zfb/其他）
    /// </summary>
    public class Km_UnionRetMemoBankFormQCT : Km_UnionRetMemoBankForm_new
    {
        public string Param1 = "";
        public string Param4 = "";
        private ComboBox Channel;

        public Km_UnionRetMemoBankFormQCT(Km_UnionPayParm parm, string spec) : base(parm, spec)
        {
        }

        protected override void SetValues(string[] values)
        {
            base.SetValues(values);
            Param1 = OrgSerialNo;
            // Index 0 gives "wx", index 1 gives "zfb" and the third choice gives "". When
            // unattended, OnLoad never runs, so Channel is null and the last '/'-separated value
            // becomes the channel: "123/wx" gives Param1 "123" and Param4 "wx", and "wx" also
            // lands in OrgAuthId.
            if (Channel != null) Param4 = Channel.SelectedIndex == 0 ? "wx" : Channel.SelectedIndex == 1 ? "zfb" : "";
            else if (values.Length > 1) Param4 = values[values.Length - 1];
        }

        protected override void OnLoad(EventArgs e)
        {
            Channel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
            Channel.Items.AddRange(new object[] { "微信", "支付宝", "银联" });
            Channel.SelectedIndex = 0;
            Panel.Controls.Add(Channel);
            // Each field added a label and a box, so index Boxes.Count*2 places the combo after
            // the last field and before the buttons; with 3 fields that is index 6.
            Panel.Controls.SetChildIndex(Channel, Boxes.Count * 2);
            base.OnLoad(e);
        }
    }

    /// <summary>
    /// 列表选择；Returns 为所选项，取消为空
    /// </summary>
    public class Km_UnionPayway3 : Km_UnionPayFormBase
    {
        public string Returns = "";
        private readonly string Default;
        private readonly List<string> Items;

        public Km_UnionPayway3(string title, List<string> items, string def) : base(title)
        {
            Default = def;
            Items = items;
            ListBox list = new ListBox { Width = 390, Height = 160 };
            list.Items.AddRange(items.ToArray());
            list.SelectedItem = def;
            Panel.Controls.Add(list);
            // Pressing OK with nothing selected returns "".
            AcceptButton = AddButton("确定", (s, e) => { Returns = list.SelectedItem as string ?? ""; Close(); });
            CancelButton = AddButton("取消", (s, e) => { Returns = ""; Close(); });
        }

        /// <summary>
        /// 无人值守时取主程序传入的交易类型（UnionParm.RetType，须为列表中的一项），否则取默认项
        /// </summary>
        protected override void UseHostValues()
        {
            string chosen = Km_UnionCommon.km_payfun?.UnionParm?.RetType ?? "";
            // A host value that is not in the list falls back to the default item, or to "" if
            // there is none.
            Returns = Items.Contains(chosen) ? chosen : Default ?? "";
        }
    }

    /// <summary>
    /// 支付方式选择；Returns 为所选按钮文字，取消为空
    /// </summary>
    public class Km_UnionPayway : Km_UnionPayFormBase
    {
        public string Returns = "";

        public Km_UnionPayway(Km_UnionPayParm parm) : base("支付方式选择")
        {
            // Each button closes with its own text as Returns, because the lambda captures a
            // separate foreach variable on each iteration.
            foreach (string way in new[] { "银行卡(F1)", "微信支付宝(F2)" })
                AddButton(way, (s, e) => { Returns = way; Close(); });
            CancelButton = AddButton("取消", (s, e) => { Returns = ""; Close(); });
        }
    }

    /// <summary>
    /// 收银员人工确认交易结果
    /// </summary>
    public class FrmEndOrderByCasher : Km_UnionPayFormBase
    {
        /// <summary>true：交易成功</summary>
        public bool Union_Result = false;
        /// <summary>收银员录入的交易单号</summary>
        public string Union_OrderNo = "";

        public FrmEndOrderByCasher(string msg) : base("人工确认交易结果")
        {
            AddLabel(msg);
            AddLabel("交易单号：");
            TextBox box = AddText("");
            AddButton("交易成功", (s, e) => { Union_Result = true; Union_OrderNo = box.Text.Trim(); Close(); });
            // Only the failure button is the CancelButton, so closing with Esc or the window's X
            // also leaves Union_Result false. With no UseHostValues override, it also stays false
            // when unattended.
            CancelButton = AddButton("交易失败", (s, e) => { Union_Result = false; Close(); });
        }
    }

    /// <summary>
    /// 交易等待提示
    /// </summary>
    public static class Km_PayLoading
    {
        /// <summary>
        /// Only one notice is shown at a time, because StartLoadingExt closes any earlier one
        /// first.
        /// </summary>
        private static Form LoadingForm;

        public static void StartLoading()
        {
            StartLoadingExt("正在交易，请稍候.....");
        }

        public static void StartLoadingExt(string msg)
        {
            EndLoading();
            // Unattended hosts get no notice window.
            if (Km_UnionCommon.Unattended) return;
            try
            {
                LoadingForm = new Form { Text = "提示", StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedToolWindow, ClientSize = new Size(300, 60), TopMost = true, ControlBox = false };
                LoadingForm.Controls.Add(new Label { Text = msg, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                LoadingForm.Show();
                // Processes pending messages so the notice paints before the caller starts
                // blocking work.
                Application.DoEvents();
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("加载窗体异常:" + e.Message);
                // Setting the field to null makes later EndLoading and Sleep calls skip the failed
                // form.
                LoadingForm = null;
            }
        }

        public static void EndLoading()
        {
            if (LoadingForm == null) return;
            try
            {
                LoadingForm.Close();
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("关闭窗体异常:" + e.Message);
            }
            // The field is cleared even when Close threw, so the next start is not blocked.
            LoadingForm = null;
        }

        /// <summary>
        /// 等待若干秒（提示窗体显示时保持刷新）
        /// </summary>
        public static void Sleep(int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // Waits in 100 ms steps and pumps messages only while a notice is shown; zero or
            // negative seconds return at once.
            while (DateTime.Now < end)
            {
                System.Threading.Thread.Sleep(100);
                if (LoadingForm != null) Application.DoEvents();
            }
        }
    }
}
