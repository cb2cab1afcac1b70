using System;
using System.Diagnostics;

namespace vallanor.collect.plugins.core.Helper
{
    public static class PerformanceHelper
    {
        /// <summary>
        /// 本进程占用物理内存(MB)
        /// </summary>
        public static long UsePhysicalMemory => Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024;

        /// <summary>
        /// CPU使用率(%)，取不到时为0
        /// </summary>
        public static float UtilizationOfCpu
        {
            get
            {
                try
                {
                    using (var counter = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
                    {
                        counter.NextValue();
                        System.Threading.Thread.Sleep(500);
                        return counter.NextValue();
                    }
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }
    }
}
