namespace Km_CalculateWeightScale.Common
{
    /// <summary>
    ///  公共常量
    /// </summary>
    public class COMMONCONST
    {
        /// <summary>
        /// 设备信息日志
        /// </summary>
        public const string DEVICEINFOPATH = "DeviceInfoPath.xml";
        /// <summary>
        /// 自选图文件
        /// </summary>
        public const string IMAGEPATH = "ItemAndImagePath.xml";
        /// <summary>
        ///  泪珠目录
        /// </summary>
        public const string SCALEAIDIR = "ScaleAIFile";
        /// <summary>
        /// 泪珠日志
        /// </summary>
        public const string SCALEAILOGDIR = "ScaleAI";
        /// <summary>
        /// 配置文件
        /// </summary>
        public const string INIFILE = "kmjxc.ini";
        /// <summary>
        /// 自定义
        /// </summary>
        public const string CUSTOMDIR = "自定义商品图片";
        /// <summary>
        /// 默认数字影像目录
        /// </summary>
        public const string DEFAULTIMAGEDIR = "wmdigitImages";
        /// <summary>
        /// 商品信息文件
        /// </summary>
        public const string ITEMINFOFILE = "ScaleIteminfo.txt";
        /// <summary>
        /// 配置文件中的AI配置节
        /// </summary>
        public const string INI_AISection = "AIScale";
        /// <summary>
        /// 泪珠路径
        /// </summary>
        public static string Path_ImageXML { get { return System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, SCALEAIDIR, IMAGEPATH); } }
        /// <summary>
        /// 自定义商品图片路径
        /// </summary>
        public static string Path_CUSTOMDIR { get { return System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, SCALEAIDIR, CUSTOMDIR); } }
        /// <summary>
        /// 配置文件路径
        /// </summary>
        public static string Path_INI { get { return System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, INIFILE); } }
        /// <summary>
        /// 双打条码后处理DLL版本
        /// </summary>
        public const string URL_AIBARPRINT = "https://download.example/script/Barcode.zip";
        /// <summary>
        /// vc运行安装包
        /// </summary>
        public const string URL_VC = "https://downloads.example/tongyongAPP/%E5%85%B6%E4%BB%96%EF%BC%88%E4%BC%A0%E7%A7%A4%E5%B7%A5%E5%85%B7%EF%BC%89%E3%80%81%E4%BE%9D%E8%B5%96%E3%80%81%E9%A9%B1%E5%8A%A8/wryxkhj_v2021.08.02.exe";

        /// <summary>
        /// Like every const in this class, this value is copied into each calling assembly at
        /// compile time, so callers must be rebuilt after a change. The Path_ properties above are
        /// instead recomputed from Application.StartupPath on every read, for example
        /// StartupPath\ScaleAIFile\ItemAndImagePath.xml.
        /// </summary>
        public const string URL_TTS = "https://download.example/tts/Win7TTS_2018-02-06.zip";
    }
}
