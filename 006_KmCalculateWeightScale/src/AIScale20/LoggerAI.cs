/*
 * Appends timestamped log lines to one file per day in the COMMONCONST.SCALEAILOGDIR folder under
 * the application startup path. All three levels go through Write and differ only in their tag.
 */
using System;
using System.IO;

namespace Km_CalculateWeightScale.AIScale20
{
    /// <summary>
    /// 电子秤/AI 日志，写在程序目录 ScaleAI\yyyyMMdd.log
    /// </summary>
    public class LoggerAI
    {
        /// <summary>
        /// A single lock serialises writers within the process, so lines from different threads do
        /// not interleave.
        /// </summary>
        private static readonly object LogLock = new object();

        public static void LogInfo(string msg) { Write("INFO", msg); }

        public static void LogError(string msg) { Write("ERROR", msg); }

        public static void LogDetail(string msg) { Write("DETAIL", msg); }

        private static void Write(string level, string msg)
        {
            // Any failure is swallowed, so logging can never throw into the caller; a line that
            // cannot be written is lost.
            try
            {
                string dir = Path.Combine(System.Windows.Forms.Application.StartupPath, Common.COMMONCONST.SCALEAILOGDIR);
                lock (LogLock)
                {
                    Directory.CreateDirectory(dir);
                    // The file name comes from DateTime.Now at write time, so logging rolls over
                    // to a new file at local midnight. Each line looks like "HH:mm:ss.fff [LEVEL]
                    // msg".
                    File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("HH:mm:ss.fff") + " [" + level + "] " + msg + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
