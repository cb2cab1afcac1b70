/*
 * A small topmost "trading, please wait" window with no control box, shown around a payment call.
 * BeginLoading shows it modelessly and runs Application.DoEvents so the label paints before the
 * caller blocks. In unattended mode BeginLoading leaves it hidden. EndLoading closes it in either
 * case.
 */
using System.Drawing;
using System.Windows.Forms;

namespace talmenex.ApiPayLoading
{
    /// <summary>
    /// 交易加载提示窗体
    /// </summary>
    public class FrmApiPayLoading : Form
    {
        public FrmApiPayLoading()
        {
            Text = "提示";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            TopMost = true;
            ClientSize = new Size(300, 60);
            Controls.Add(new Label { Text = "正在交易，请稍候.....", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
        }

        public void BeginLoading()
        {
            if (Km_UnionCommon.Unattended) return;
            Show();
            Application.DoEvents();
        }

        public void EndLoading()
        {
            Close();
        }
    }
}
