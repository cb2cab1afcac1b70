/*
 * Dialog that edits the serial settings in Km_ScaleCommon.km_scalefun.ScaleParm in place. The
 * constructor fills the type list from ScaleList and copies the current values into the controls.
 * Save writes the values back into the same object; only when SystemType is "CS" does it also
 * write the SCALE section of the INI file at Km_ScaleFun.IniFileStr. Cancelling leaves the
 * parameters untouched, because only Save changes them.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Km_CalculateWeightScale
{
    /// <summary>
    /// 电子秤设置窗口：选择秤类型和串口参数，确定后存入参数（C/S 方式同时写 kmjxc.ini）
    /// </summary>
    public class Km_ScaleSetting : Form
    {
        private readonly ComboBox cbScaleType = new ComboBox { Name = "cbScaleType", DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox txtPort = new TextBox { Name = "txtPort" };
        private readonly TextBox txtBaudRate = new TextBox { Name = "txtBaudRate" };
        private readonly TextBox txtByteSize = new TextBox { Name = "txtByteSize" };
        private readonly TextBox txtParity = new TextBox { Name = "txtParity" };
        private readonly TextBox txtStopBits = new TextBox { Name = "txtStopBits" };

        public Km_ScaleSetting()
        {
            Text = "电子秤设置";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(300, 250);
            Km_ScaleParm parm = Km_ScaleCommon.km_scalefun.ScaleParm;
            // Every key of every dictionary becomes an entry, so a key that appears in two
            // dictionaries is listed twice.
            foreach (Dictionary<string, string> item in Km_ScaleCommon.km_scalefun.ScaleList())
            {
                foreach (KeyValuePair<string, string> pair in item)
                {
                    cbScaleType.Items.Add(pair.Key);
                }
            }
            // If the stored ScaleType is not in the list, nothing is selected, and saving without
            // choosing one stores "".
            cbScaleType.SelectedItem = parm.ScaleType;
            txtPort.Text = parm.ScalePort;
            txtBaudRate.Text = parm.BaudRate;
            txtByteSize.Text = parm.ByteSize;
            txtParity.Text = parm.Parity;
            txtStopBits.Text = parm.StopBits;
            int top = 10;
            // Rows sit 32 px apart with controls at x 80. After six rows top is 202, and the
            // buttons go at 207.
            foreach (KeyValuePair<string, Control> row in new Dictionary<string, Control> { { "秤类型", cbScaleType }, { "端口", txtPort }, { "波特率", txtBaudRate }, { "数据位", txtByteSize }, { "校验", txtParity }, { "停止位", txtStopBits } })
            {
                Controls.Add(new Label { Text = row.Key, Location = new Point(10, top + 3), AutoSize = true });
                row.Value.Location = new Point(80, top);
                row.Value.Width = 200;
                Controls.Add(row.Value);
                top += 32;
            }
            Button btnOK = new Button { Name = "btnOK", Text = "确定", AutoSize = true, Location = new Point(110, top + 5) };
            Button btnCancel = new Button { Name = "btnCancel", Text = "取消", AutoSize = true, Location = new Point(200, top + 5), DialogResult = DialogResult.Cancel };
            btnOK.Click += (s, e) => Save();
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
        }

        private void Save()
        {
            Km_ScaleParm parm = Km_ScaleCommon.km_scalefun.ScaleParm;
            parm.ScaleType = cbScaleType.SelectedItem as string ?? "";
            // ScaleName is derived from the chosen type, not typed in.
            parm.ScaleName = Km_ScaleFun.ConvertToPbScaleName(parm.ScaleType);
            // The port and serial values are stored as raw text; nothing here checks that they are
            // numeric.
            parm.ScalePort = txtPort.Text;
            parm.BaudRate = txtBaudRate.Text;
            parm.ByteSize = txtByteSize.Text;
            parm.Parity = txtParity.Text;
            parm.StopBits = txtStopBits.Text;
            // In any other mode the changes live only in the shared ScaleParm and are not written
            // to a file.
            if (parm.SystemType == "CS")
            {
                Vallanor.Common.Km_IniFile ini = new Vallanor.Common.Km_IniFile(Km_ScaleFun.IniFileStr);
                ini.IniWriteValue("SCALE", "ScaleType", parm.ScaleType);
                ini.IniWriteValue("SCALE", "ScaleName", parm.ScaleName);
                ini.IniWriteValue("SCALE", "ScalePort", parm.ScalePort);
                ini.IniWriteValue("SCALE", "BaudRate", parm.BaudRate);
                ini.IniWriteValue("SCALE", "ByteSize", parm.ByteSize);
                ini.IniWriteValue("SCALE", "Parity", parm.Parity);
                ini.IniWriteValue("SCALE", "StopBits", parm.StopBits);
            }
            // Setting DialogResult closes the modal dialog with OK.
            DialogResult = DialogResult.OK;
        }
    }
}
