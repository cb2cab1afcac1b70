using System.Collections.Generic;
using Km_CalculateWeightScale.Common;
using Km_CalculateWeightScale.Entity;
using Vallanor.Common;

namespace Km_CalculateWeightScale.AIScale20
{
    /// <summary>
    /// AI 秤设置（kmjxc.ini [AIScale]）
    /// </summary>
    public class Km_WmAceSetting
    {
        /// <summary>
        /// 周期取重间隔（毫秒）
        /// </summary>
        public static int WeightTimer = 300;
        /// <summary>
        /// 由 INI（C/S）方式调用
        /// </summary>
        public static bool SysCs;
        /// <summary>
        /// 下位机已同步商品给 AI
        /// </summary>
        public static bool SyncItemFlag;
        /// <summary>
        /// 识别算法：SF 食方插件，YoYo 由图 SDK
        /// </summary>
        public static string AIType = "SF";
        /// <summary>
        /// POS 机号
        /// </summary>
        public static string Ym_poscode = "";
        /// <summary>
        /// 算法激活码
        /// </summary>
        public static string Ym_snno = "";
        /// <summary>
        /// 商户号
        /// </summary>
        public static string MerId = "";
        /// <summary>
        /// 1 以秤条码（BAR）识别，0 以商品编码识别
        /// </summary>
        public static int MATCHBAR;
        /// <summary>
        /// 识别候选数
        /// </summary>
        public static int MatchCnt = 5;
        /// <summary>
        /// 本地商品
        /// </summary>
        public static List<LocalItemInfo> ERPItems = new List<LocalItemInfo>();
        /// <summary>
        /// 商品配图
        /// </summary>
        public static List<ItemImaPath> ERPItemsPath = new List<ItemImaPath>();

        /// <summary>
        /// 读 [AIScale] 设置
        /// </summary>
        public static void ReadIni()
        {
            Km_IniFile ini = new Km_IniFile(COMMONCONST.Path_INI);
            string sec = COMMONCONST.INI_AISection;
            AIType = ini.ReadString(sec, "AIType", "SF");
            Ym_poscode = ini.ReadString(sec, "Ym_poscode", "");
            Ym_snno = ini.ReadString(sec, "Ym_snno", "");
            MerId = ini.ReadString(sec, "MerId", "");
            MATCHBAR = ini.ReadInt(sec, "MATCHBAR", 0);
            MatchCnt = ini.ReadInt(sec, "MatchCnt", 5);
            WeightTimer = ini.ReadInt(sec, "WeightTimer", 300);
        }

        public static int ReadIni_Int(string section, string key, int def)
        {
            return new Km_IniFile(COMMONCONST.Path_INI).ReadInt(section, key, def);
        }

        public static string ReadIni_String(string section, string key, string def)
        {
            return new Km_IniFile(COMMONCONST.Path_INI).ReadString(section, key, def);
        }

        public static void WriteIni(string key, string value)
        {
            new Km_IniFile(COMMONCONST.Path_INI).IniWriteValue(COMMONCONST.INI_AISection, key, value);
        }
    }
}
