/*
 * Keeps at most one API payment loading form through a static field. BeginLoading ends any
 * previous form before it creates and shows a new one. Both methods log exceptions instead of
 * passing them to the caller.
 */
using System;


namespace talmenex.ApiPayLoading
{
    public static class APIPAYCONFIG
    {
        /// <summary>
        /// 加载窗体
        /// </summary>
        private static FrmApiPayLoading FrmLoading;
        /// <summary>
        /// 开始消息
        /// </summary>
        public static void BeginLoading()
        {
            try
            {
                EndLoading();
                FrmLoading = new FrmApiPayLoading();
                FrmLoading.BeginLoading();
            }
            catch (System.Exception e)
            {
                Km_Log.WriteLog("APIPAYCONFIG 加载窗体异常:" + e.Message, "");
            }
        }

        /// <summary>
        /// 结束消息
        /// </summary>
        public static void EndLoading()
        {
            try
            {
                // Repeated calls do nothing harmful: with no form, or a disposed one, nothing is
                // called.
                if (FrmLoading != null && FrmLoading.IsDisposed == false)
                {
                    FrmLoading.EndLoading();
                }
            }
            catch (System.Exception e)
            {
                Km_Log.WriteLog("APIPAYCONFIG 关闭窗体异常:" + e.Message, "");
            }
        }
    }
}
