// Stand-in for the vendor's Lib_Common.dll (UnionDLL\Lib_Common.dll): only the members the AI engines call —
// Lib_Common.Control.MessageBoxEx.ShowAlert / MsgBox.ShowYesNo, Lib_Common.RegHelper.SetRegValue, Lib_Common.ImageHelper.GetImageFromFile.
// Dialogs: when the environment variable LIB_COMMON_DIALOG is set, no window is shown: the text is written to stdout
// ("[Lib_Common] ...") and ShowYesNo answers Yes if LIB_COMMON_DIALOG is "yes" (any case), otherwise No. Unset: a MessageBox is shown.
// RegHelper keeps values under HKEY_CURRENT_USER\Software\Lib_Common (Mono keeps its registry in ~/.mono/registry).
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Lib_Common.Control
{
    public class MessageBoxEx
    {
        public static void ShowAlert(string text, IWin32Window owner)
        {
            if (Environment.GetEnvironmentVariable("LIB_COMMON_DIALOG") != null)
            {
                Console.WriteLine("[Lib_Common] " + text);
                return;
            }
            MessageBox.Show(owner, text, "提示");
        }
    }

    public class MsgBox
    {
        public static DialogResult ShowYesNo(string text)
        {
            string answer = Environment.GetEnvironmentVariable("LIB_COMMON_DIALOG");
            if (answer != null)
            {
                DialogResult result = answer.Equals("yes", StringComparison.OrdinalIgnoreCase) ? DialogResult.Yes : DialogResult.No;
                Console.WriteLine("[Lib_Common] " + text + " -> " + result);
                return result;
            }
            return MessageBox.Show(text, "提示", MessageBoxButtons.YesNo);
        }
    }
}

namespace Lib_Common
{
    public class RegHelper
    {
        public static void SetRegValue(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Lib_Common"))
            {
                key.SetValue(name, value);
            }
        }
    }

    public class ImageHelper
    {
        /// <summary>
        /// 读图片（不锁文件），不是图片或读不到时为 null
        /// </summary>
        public static Image GetImageFromFile(string path)
        {
            try
            {
                return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
