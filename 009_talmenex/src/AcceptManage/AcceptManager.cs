/*
 * Decides whether the application is still inside its acceptance trial and what notice to show.
 * GetAccept evaluates once through DoAccept and caches the result in a static field shared by all
 * AcceptManager instances, so later calls return the same status until ResetAccept clears it.
 * DoAccept keeps the trial start date AES-encrypted in an ini file beside the executable and sorts
 * the days left into an ACCEPTSTATUS.
 */
using talmenex._AES;
using Vallanor.Common;
using System;

namespace talmenex.AcceptManage
{
    /// <summary>
    /// Trial states in increasing severity; DoAccept yields NORMAL when no check applies, otherwise
    /// one of the other three.
    /// </summary>
    public enum ACCEPTSTATUS
    {
        NORMAL = 1,
        TIP = 2,
        WARN = 3,
        FORBID = 4
    }

    public class AcceptInfo
    {
        /// <summary>
        /// 状态
        /// </summary>
        public ACCEPTSTATUS STA = ACCEPTSTATUS.NORMAL;

        /// <summary>
        /// 开始日期
        /// </summary>
        public DateTime BeginDate { get; set; }

        /// <summary>
        /// 结束日期
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// 提示内容
        /// </summary>
        public string TipContent { get; set; }
    }

    /// <summary>
    /// 验收转换管理
    /// </summary>
    public class AcceptManager
    {
        /// <summary>
        /// 是否检查验收严格模式
        /// </summary>
        private readonly static bool CHECKFLAG = true;

        /// <summary>
        /// AES Key
        /// </summary>
        private const string AESKEY = "AES_KEY_PLACEHOLDER_0000";

        /// <summary>
        /// 警告天数
        /// </summary>
        private const int WARN_CNT = 7;

        /// <summary>
        /// 总天数
        /// </summary>
        private const int ALL_CNT = 30;

        /// <summary>
        /// 单点进度对象
        /// </summary>
        private static AcceptInfo Info = null;

        /// <summary>
        /// 获取进度对象
        /// </summary>
        /// <returns></returns>
        public AcceptInfo GetAccept()
        {
            // The first call, or the first after ResetAccept, runs the full check, which may write
            // to the ini file.
            if(Info == null)
            {
                Info = DoAccept();
            }
            return Info;
        }

        /// <summary>
        /// 验收进度
        /// </summary>
        /// <returns></returns>
        private AcceptInfo DoAccept()
        {
            AcceptInfo accept = new AcceptInfo() { STA = ACCEPTSTATUS.NORMAL };
            if (!CHECKFLAG) return accept; //不检查严格模式
            // Without pay configuration, or once acceptance is flagged, no trial applies and
            // NORMAL is returned with no dates set.
            if (Km_UnionCommon.km_payfun == null || Km_UnionCommon.km_payfun.UnionPay == null) return accept;
            if (Km_UnionCommon.km_payfun.UnionPay.AcceptFlag) return accept;
            //获取验收日期
            Km_IniFile ini = new Km_IniFile(System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini");
            string iniValue = ini.ReadString("UNIONPAY", "ACCEPTDATE", "");
            // A missing or empty value means a first run: the trial starts now and today's date is
            // stored encrypted.
            if (string.IsNullOrEmpty(iniValue))
            {
                accept.BeginDate = System.DateTime.Now;
                ini.WriteString("UNIONPAY", "ACCEPTDATE",Km_UnionAES.AES_EncryptECB_base64(System.DateTime.Now.ToString("yyyy-MM-dd"), AESKEY));
            }
            else
            {
                iniValue = Km_UnionAES.AES_DecryptECB_base64(iniValue, AESKEY);
                DateTime checkDate;
                // Decrypted text that is not a parsable date is overwritten, so the trial then
                // restarts from today.
                if (!DateTime.TryParse(iniValue, out checkDate))
                {
                    checkDate = System.DateTime.Now;
                    ini.WriteString("UNIONPAY", "ACCEPTDATE", Km_UnionAES.AES_EncryptECB_base64(System.DateTime.Now.ToString("yyyy-MM-dd"), AESKEY));
                }
                accept.BeginDate = checkDate;
            }
            // Example: a start on the 1st at midnight gives an end on the 31st. Checked on the
            // 20th, about 11 days remain (TIP); on the 26th, about 5 (WARN); after the 31st the
            // count is negative (FORBID).
            accept.EndDate = accept.BeginDate.AddDays(30);
            double dayCnt = (accept.EndDate - System.DateTime.Now).TotalDays;
            if(dayCnt > 7)
            {
                accept.STA = ACCEPTSTATUS.TIP;
                accept.TipContent = "测试版本，请于" + accept.EndDate.ToString("yyyy-MM-dd") + "前验收并获取正式版本";               
            }
            else if(dayCnt>=0 && dayCnt<=7)
            {
                accept.STA = ACCEPTSTATUS.WARN;
                accept.TipContent = "测试版本，请于" + accept.EndDate.ToString("yyyy-MM-dd") + "前验收并获取正式版本";
            }
            else
            {
                accept.STA = ACCEPTSTATUS.FORBID;
                accept.TipContent = "当前版本已失效，请联系管理员获取正式版本";
            }
            return accept;
        }

        /// <summary>
        /// 重置验收
        /// </summary>
        public void ResetAccept()
        {
            // The next GetAccept reads the ini file again and re-evaluates.
            Info = null;
        }        
    }
}
