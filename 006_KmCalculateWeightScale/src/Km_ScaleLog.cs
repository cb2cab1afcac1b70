using System;

namespace Km_CalculateWeightScale
{
    /// <summary>
    /// Description of Km_ScaleLog.
    /// </summary>
    public class Km_ScaleLog
    {
        /// <summary>
        /// 写日志
        /// </summary>
        /// <param name="str">日志内容</param>
        /// <param name="errorMethod">消息</param>
        /// <param name="ex">异常对象</param>
        public static void WriteLog(string str, string errorMethod = "", Exception ex = null)
        {
            // Info lines are written only when the WriteLog setting is "1". This reads the shared
            // km_scalefun, which must already be set.
            if (Km_ScaleCommon.km_scalefun.ScaleParm.WriteLog == "1")
            {
                AIScale20.LoggerAI.LogInfo(str + "  " + errorMethod + "   " + (ex != null ? ex.Message : null));
            }
        }

        /// <summary>
        /// 写错误日志
        /// </summary>
        /// <param name="str"></param>
        public static void WriteLog_Err(string str)
        {
            // Error lines are always written, whatever the WriteLog setting says.
            AIScale20.LoggerAI.LogError(str);
        }

    }
}
