using System.Data;
using System.Windows.Forms;

namespace midevel
{
    /// <summary>
    /// Every member is static, so the process holds a single set of these settings and any form or
    /// routine that assigns one changes what every other reader sees. Nothing here loads or checks
    /// the values. Until assigned, strings and the DataTable are null, NextVoucherNum, FNum and
    /// EAS_DbType are 0, and the two bool flags are false. Code that reads a setting before loading
    /// must cope with those defaults.
    /// </summary>
    public class MideVelParm
    {
        #region 软件信息参数
        /// <summary>
        /// 软件版本号
        /// </summary>
        public static string VsersionSet { get; set; }
        /// <summary>
        /// 产品名称
        /// </summary>
        public static string Product { get; set; }
        /// <summary>
        /// 密码加密方式
        /// </summary>
        public static string EncryptFlag { get; set; }
        /// <summary>
        /// 快餐软件服务器SQL SERVER库
        /// </summary>
        public static string DatabaseSet { get; set; }
        /// <summary>
        /// 快餐软件服务器SQL名称
        /// </summary>
        public static string SeverNameSet { get; set; }
        /// <summary>
        /// 快餐软件服务器SQL端口
        /// </summary>
        public static string PortSet { get; set; }
        #endregion

        #region 文件路径参数
        /// <summary>
        /// U8导入文件保存路径
        /// </summary>
        public static string FilePath { get; set; }
        /// <summary>
        /// 表格类型
        /// </summary>
        public static string FileType { get; set; }
        /// <summary>
        /// 表格转换K/3导入模板Excel文件名称
        /// </summary>
        public static string FileName { get; set; }

        #endregion

        #region 基本接口设置参数
        /// <summary>
        /// 是否单一凭证  1是单一　2多个
        /// </summary>
        public static string OneVoucherNum { get; set; }
        /// <summary>
        /// 单一凭证后续凭证号从数字几开始
        /// </summary>
        public static long NextVoucherNum { get; set; }
        /// <summary>
        /// 接口类型 1U8　2K/3WEB　3EAS二次开发版　4版EAS标准版 
        /// </summary>
        public static string InterfaceType { get; set; }
        /// <summary>
        /// 记录接口使用的文件类型Excel/Sql
        /// </summary>
        public static string InterfaceFileType { get; set; }
        /// <summary>
        /// 是否按科目分类汇总
        /// </summary>
        public static string GroupBySubject { get; set; }
        /// <summary>
        /// 税率设置（百分比）13% 或none
        /// </summary>
        public static string TaxRate { get; set; }
        /// <summary>
        /// 付款主体文本 现金/微信/支付宝 （付款业态对应的）
        /// </summary>
        public static string WordFlag { get; set; }
        /// <summary>
        /// 是否自动传 1表示自动传 2不自动传
        /// </summary>
        public static string AutoTran { get; set; }
        /// <summary>
        /// 单据保存 0:暂存;1正式
        /// </summary>
        public static string Halde { get; set; }
        /// <summary>
        /// 提交审批
        /// </summary>
        public static int FNum { get; set; }
        /// <summary>
        /// 凭证日期
        /// </summary>
        public static string VoucherDate { get; set; }
        /// <summary>
        /// 管理口的ID
        /// </summary>
        public static string gs_ac_u8_id { get; set; }
        /// <summary>
        /// 凭证类型
        /// </summary>
        public static string SheetType { get; set; }
        /// <summary>
        /// 接口设置是否发生变化？
        /// </summary>
        public static bool SettingChanged { get; set; }
        /// <summary>
        /// 分店编码
        /// </summary>
        public static string SubBranch { get; set; }
        /// <summary>
        /// 分店名称
        /// </summary>
        public static string SubBranchName { get; set; }
        /// <summary>
        /// 凭证制作人
        /// </summary>
        public static string Opertype { get; set; }
        /// <summary>
        /// 用友U8是否在U8中导入
        /// </summary>
        public static string acexport_u8 { get; set; }
        /// <summary>
        /// 凭证操作人姓名
        /// </summary>
        public static string gs_opername { get; set; }
        /// <summary>
        /// 服务器数据库是否发生变化
        /// </summary>
        public static bool DatabaseChanged { get; set; }

        #endregion

        #region 客道接口参数



        /// <summary>
        /// 财务接口文件存储目录
        /// </summary>
        public static string MainParm { get; set; }
        /// <summary>
        /// 服务器URL
        /// </summary>
        public static string KeeUrl { get; set; }
        /// <summary>
        /// 服务器账套
        /// </summary>
        public static string Keedate { get; set; }
        /// <summary>
        /// 服务器端口
        /// </summary>
        public static string KeePort { get; set; }
        /// <summary>
        /// 服务器数据库账号
        /// </summary>
        public static string KeeUser { get; set; }
        /// <summary>
        /// 服务器密码
        /// </summary>
        public static string KeePwd { get; set; }
        /// <summary>
        /// 月生成凭证/账套
        /// </summary>
        public static string KeeZp { get; set; }
        /// <summary>
        /// 单张生成凭证/账套
        /// </summary>
        public static string KeeHszj { get; set; }

        /// <summary>
        /// 文件URL
        /// </summary>
        public static string XLSUrl { get; set; }
        /// <summary>
        /// 方云分配至平台的客户代码
        /// </summary>
        public static string XLSCustNo { get; set; }
        /// <summary>
        /// 方云对应的门店号
        /// </summary>
        public static string ShopAdminId { get; set; }
        /// <summary>
        /// 导出文件保存位置
        /// </summary>
        public static string FileDir { get; set; }
        /// <summary>
        /// 接口地址
        /// </summary>
        public static string PostUrl { get; set; }

        /// <summary>
        /// 富盈
        /// </summary>
        public static string BSBaseIni { get; set; }

        /// <summary>
        /// 用友接口
        /// </summary>
        public static string Database_Yongy { get; set; }
        /// <summary>
        /// This belongs with Database_Yongy, Port_Yongy, Uid_Yongy and PassWord_Yongy as one set of
        /// server connection values. The port is kept as a string, so any conversion to a number
        /// happens where it is read.
        /// </summary>
        public static string SeverName_Yongy { get; set; }
        /// <summary>
        /// 用友服务器端口
        /// </summary>
        public static string Port_Yongy { get; set; }
        /// <summary>
        /// 用友数据帐户
        /// </summary>
        public static string Uid_Yongy { get; set; }
        /// <summary>
        /// 服务器登录密码
        /// </summary>
        public static string PassWord_Yongy { get; set; }
        /// <summary>
        /// 账套对应id
        /// </summary>
        public static string Conect_Yongy { get; set; }
        /// <summary>
        /// 用友key
        /// </summary>
        public static string YongyAppkey { get; set; }
        /// <summary>
        /// 用友secret
        /// </summary>
        public static string YongyAppsecret { get; set; }
        /// <summary>
        /// 用友url
        /// </summary>
        public static string YongyUrl { get; set; }
        /// <summary>
        /// 用友申请token
        /// </summary>
        public static string YongyOpenToken { get; set; }
        /// <summary>
        /// 用友生成的门店识别码，全链接继承
        /// </summary>
        public static string YongyGuid { get; set; }
        /// <summary>
        /// 用友U8账套对应的guid
        /// </summary>
        public static string YongyOrigid { get; set; }
        /// <summary>
        /// 用友U8登录账号名称
        /// </summary>
        public static string YongyName { get; set; }
        /// <summary>
        /// 用友U8登录账号密码
        /// </summary>
        public static string YongyPwd { get; set; }
        /// <summary>
        /// 用友U8登录账套号
        /// </summary>
        public static string YongyAccNum { get; set; }
        /// <summary>
        /// 用友gpt指令，生成相应密匙的路径
        /// </summary>
        public static string YongyKeyPath { get; set; }
        /// <summary>
        /// 用友是否汇总凭证标识
        /// </summary>
        public static string YongyZp { get; set; }
        /// <summary>
        /// 用友生成凭证日期标识
        /// </summary>
        public static string YongyDate { get; set; }
        /// <summary>
        /// 用友生成凭证失败的门店门店信息
        /// </summary>
        public static DataTable YonyDTerr { get; set; }

        /// <summary>
        /// 自动定时间传递
        /// </summary>
        public static string AutoTimerTran { get; set; }
        /// <summary>
        /// 用友推送每天时间开始
        /// </summary>
        public static string AutoTimer { get; set; }
        /// <summary>
        /// 用友推送时间间隔
        /// </summary>
        public static string AutoDay { get; set; }
        /// <summary>
        /// 用友是否显示金额，以防不法分子获取金额
        /// </summary>
        public static string DisplayAmt { get; set; }
        /// <summary>
        /// 用友是日反结单获取上一日的数据
        /// </summary>
        public static string PosDaySum { get; set; }



        /// <summary>
        /// 用友U8：凭证账套 Account
        /// </summary>
        public static string Yyu8_Account { get; set; }
        /// <summary>
        /// 用友U8：U8 Jnymoi账号
        /// </summary>
        public static string Yyu8_AccountTo { get; set; }
        /// <summary>
        /// 用友U8：U8 Jnymoi登录密码
        /// </summary>
        public static string Yyu8_AppKey { get; set; }
        /// <summary>
        /// 用友U8：U8 系统用户名
        /// </summary>
        public static string Yyu8_AppSecret { get; set; }

        /// <summary>
        /// 富盈账号
        /// </summary>
        public static string BS_User { get; set; }
        /// <summary>
        /// 富盈密码
        /// </summary>
        public static string BS_Pwd { get; set; }

        //eas接口
        public static string EAS_Url { get; set; }
        /// <summary>
        /// The port is a string, and no range or format is checked here. A blank or non-numeric
        /// value reaches whatever builds the EAS address from EAS_Url and this value.
        /// </summary>
        public static string EAS_Port { get; set; }
        /// <summary>
        /// This is stored alongside EAS_Url and EAS_Port with no documented values. Check its
        /// readers before changing the expected content.
        /// </summary>
        public static string EAS_Way { get; set; }
        /// <summary>
        /// 账套名称
        /// </summary>
        public static string EAS_Data { get; set; }
        /// <summary>
        /// 数据库类型
        /// </summary>
        public static int EAS_DbType { get; set; }
        /// <summary>
        /// 数据库语言
        /// </summary>
        public static string EAS_Language { get; set; }
        /// <summary>
        /// 数据库账号
        /// </summary>
        public static string EAS_User { get; set; }
        /// <summary>
        /// 数据库密码
        /// </summary>
        public static string EAS_Pwd { get; set; }
        /// <summary>
        /// 账套公司
        /// </summary>
        public static string EAS_Company { get; set; }

        //HRP接口参数
        /// <summary>
        /// 服务器地址
        /// </summary>
        public static string HRP_url { get; set; }
        /// <summary>
        /// 操作员编码
        /// </summary>
        public static string HRP_usercode { get; set; }
        /// <summary>
        /// 操作员密码
        /// </summary>
        public static string HRP_password { get; set; }
        /// <summary>
        /// HRP系统
        /// </summary>
        public static string HRP_hrpsystem { get; set; }
        /// <summary>
        /// 公司编码
        /// </summary>
        public static string HRP_orgcode { get; set; }
        /// <summary>
        /// 账套编码
        /// </summary>
        public static string HRP_accbookcode { get; set; }


        #region 金蝶K/3
        /// <summary>
        /// The K/3 values below have no defaults and no validation. Each stays null until the
        /// settings are loaded or entered.
        /// </summary>
        public static string KingDeerUrl
        { get; set; }
        /// <summary>
        /// This is kept as text even if the target system treats it as an identifier. Any parsing
        /// is left to the caller.
        /// </summary>
        public static string KingDeerAcctID
        { get; set; }
        public static string KingDeerUserName
        { get; set; }
        /// <summary>
        /// This holds the login details together with KingDeerAppSec. Both are plain strings held
        /// in memory for the life of the process.
        /// </summary>
        public static string KingDeerAppID
        { get; set; }
        public static string KingDeerAppSec
        { get; set; }
        /// <summary>
        /// The locale identifier is held as a string, so an empty or non-numeric entry is not
        /// rejected here.
        /// </summary>
        public static string KingDeerUserLCID
        { get; set; }
        public static string KingDeerUserServerUrl
        { get; set; }
        /// <summary>
        /// The organisation number is text, so leading zeros are kept exactly as entered.
        /// </summary>
        public static string KingDeerUserOrgNum
        { get; set; }

        /// <summary>
        /// 推送后审核
        /// </summary>
        public static string KingDeerZP
        { get; set; }
        #endregion
        #endregion

        #region 注册参数
        /// <summary>
        /// 当前分支门店
        /// </summary>
        public static string BranchNo { get; set; }
        /// <summary>
        /// 当前门店标记
        /// </summary>
        public static string BranchSysFlag { get; set; }
        /// <summary>
        /// 当前门店接口设置窗体
        /// </summary>
        public static MideVelSetForm KmSetFrom { get; set; }
        #endregion
    }
}
