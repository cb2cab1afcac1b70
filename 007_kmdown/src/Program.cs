/*
 * Starts the UI with Km_ZTDownForm when any command-line argument is given, otherwise with
 * Km_DownForm.
 */
using System;
using System.Windows.Forms;

namespace km_down
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点：带参数时下载有数助手，否则按提取码下载补丁
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.Run(args.Length > 0 ? (Form)new Km_ZTDownForm() : new Km_DownForm());
        }
    }
}
