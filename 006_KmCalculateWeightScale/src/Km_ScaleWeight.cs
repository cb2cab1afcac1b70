/*
 * Shows a live scale reading in a fixed dialog and closes by itself once the reading is stable and
 * nonzero. A 200 ms WinForms timer, started on Shown and stopped on FormClosed, polls the shared
 * Km_ScaleCommon.km_scalefun object on the UI thread. When GetWeight does not return 1.0 the label
 * shows the scale's Message; otherwise it shows the Weight text, with " ~" added while unstable.
 * Callers read Returns after the dialog closes: 1 after an automatic close, otherwise its default
 * 0, as after Esc.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Km_CalculateWeightScale
{
    /// <summary>
    /// 称重窗口：读秤显示重量，重量稳定且不为零时自动确认关闭，Esc 取消
    /// </summary>
    public class Km_ScaleWeight : Form
    {
        /// <summary>
        /// 结果：1 已取到稳定重量，0 取消
        /// </summary>
        public double Returns;
        private readonly Label lblWeight = new Label();
        private readonly Timer tmWeight = new Timer();

        public Km_ScaleWeight()
        {
            Text = "称重";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(320, 120);
            KeyPreview = true;
            lblWeight.Dock = DockStyle.Fill;
            lblWeight.TextAlign = ContentAlignment.MiddleCenter;
            lblWeight.Font = new Font(FontFamily.GenericSansSerif, 24f);
            Controls.Add(lblWeight);
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            tmWeight.Interval = 200;
            tmWeight.Tick += TmWeight_Tick;
            Shown += (s, e) => tmWeight.Start();
            FormClosed += (s, e) => tmWeight.Stop();
        }

        private void TmWeight_Tick(object sender, EventArgs e)
        {
            Km_ScaleParm parm = Km_ScaleCommon.km_scalefun.ScaleParm;
            if (Km_ScaleCommon.km_scalefun.GetWeight() != 1.0)
            {
                lblWeight.Text = parm.Message;
                return;
            }
            lblWeight.Text = parm.Weight + (parm.Stable.ToLower() == "true" ? "" : " ~");
            // Stable is matched as the text "true" in any case. A Weight such as "0.000", or text
            // that won't parse, keeps the dialog polling.
            if (parm.Stable.ToLower() == "true" && decimal.TryParse(parm.Weight, out decimal weight) && weight != 0)
            {
                tmWeight.Stop();
                Returns = 1;
                Close();
            }
        }
    }
}
