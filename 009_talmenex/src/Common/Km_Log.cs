/*
 * Appends timestamped lines to a per-day UTF-8 file in a log folder under the application base
 * directory, creating the folder when needed. Each line holds the time to the millisecond, then
 * the message, then the method name and the exception's full text when given. A static lock keeps
 * writes in this process from interleaving. Every exception inside is swallowed, so logging never
 * throws to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace Vallanor.Common
{
    /// <summary>
    /// 日志：按天写入程序目录下 log\yyyyMMdd.log
    /// </summary>
    public class Km_Log
    {
        private static readonly object LogLock = new object();

        /// <summary>
        /// 程序目录
        /// </summary>
        public static string AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');

        public static void WriteLog(string str, string errorMethod = "", Exception ex = null)
        {
            try
            {
                string dir = Path.Combine(AppDir, "log");
                string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + str
                    + (string.IsNullOrEmpty(errorMethod) ? "" : "  " + errorMethod)
                    + (ex == null ? "" : "  " + ex) + Environment.NewLine;
                lock (LogLock)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"), text, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
