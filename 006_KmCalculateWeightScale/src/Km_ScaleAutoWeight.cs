/*
 * Polls the scale on a WinForms timer. Each tick stops the timer and calls AutoGetWeight on the
 * shared Km_ScaleFun unless the status is OFF. Any exception is logged, and the timer is started
 * again afterwards.
 */
using System;
using System.Windows.Forms;

namespace Km_CalculateWeightScale
{
    /// <summary>
    /// 自动取重
    /// </summary>
    public class Km_ScaleAutoWeight
    {
        private Timer tmAuto;
        private AIScale20.ScaleOF OF = AIScale20.ScaleOF.ON;

        /// <summary>
        /// 自动取重
        /// </summary>
        public Km_ScaleAutoWeight()
        {
            tmAuto = new Timer();
            // The configured interval is clamped to 100–500 ms. For example, 50 becomes 100, 800
            // becomes 500 and 300 stays 300.
            int weightSpan = AIScale20.Km_WmAceSetting.WeightTimer;
            if (weightSpan > 500)
            {
                weightSpan = 500;
            }
            else if (weightSpan < 100)
            {
                weightSpan = 100;
            }
            AIScale20.LoggerAI.LogInfo(string.Format("开启周期取重，取重间隔为{0}ms", weightSpan));
            tmAuto.Interval = weightSpan;
            tmAuto.Tick += TmAuto_Tick;
        }

        /// <summary>
        /// 设置自动取重的状态
        /// </summary>
        /// <param name="_of"></param>
        public void SetStatus(AIScale20.ScaleOF _of)
        {
            OF = _of;
            if (OF == AIScale20.ScaleOF.ON)
            {
                tmAuto.Start();
            }
        }
        private void TmAuto_Tick(object sender, EventArgs e)
        {
            // Stopping first means no tick fires during a read, so the gap between reads is the
            // read time plus the interval.
            tmAuto.Stop();
            try
            {
                // This return skips the Start at the end, so SetStatus(OFF) takes effect at the
                // next tick and polling stays stopped until SetStatus(ON) starts the timer again.
                if (OF == AIScale20.ScaleOF.OFF)
                {
                    return;
                }
                Km_ScaleCommon.km_scalefun.AutoGetWeight();
            }
            catch (Exception ex)
            {
                Km_ScaleLog.WriteLog_Err("取重模块异常：" + ex.Message);
            }
            tmAuto.Start();
        }
    }
}
