/*
 * Gives the server addresses for the control-flow calls, such as script and UDP config, database
 * connection, script and job upgrades, breakpoint upload, query and delete, log and monitor
 * upload, and client and database binding. Each address is built fresh on every read by appending
 * a fixed path to the inherited Host, so a change to Host shows up in all of them. The public key
 * comes from configuration, with a built-in fallback.
 */
namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 数据采集器基础接口
    /// </summary>
    public class ControlFlowApi : ApiBase
    {
        /// <summary>
        /// Uses the "ControlFlowPublicKey" app setting when present; only when that setting is
        /// missing (null) does the embedded Base64 key apply, so an empty configured value is still
        /// used as is.
        /// </summary>
        public override string PublicKey => System.Configuration.ConfigurationManager.AppSettings["ControlFlowPublicKey"] ?? "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCSdTHgUXpyGM9pMPJlOUAq88bC+7O8eP6EJfYrSKtJ69QdoLhUIagVy+I5WbULVBleq9LjKME4lm+CSGt8UrEOLIOS6rXtl0Nw/GAbTF6/VgurPgwc2LkK4aApHxbKzYTAy47e9NgNNEClOju/MllgaWTEwBFrNE7r8koV5SH6XwIDAQAB";

        /// <summary>
        /// 查询采集脚本配置文件
        /// </summary>
        public string QueryConfig => Host + "/epr/plugin/collect/script/queryConfig";

        /// <summary>
        /// 查询udp配置文件
        /// </summary>
        public string QueryUdpConfig => Host + "/epr/plugin/common/udp/address";

        /// <summary>
        /// 数据库连接字符串
        /// </summary>
        public string QueryDbConnection => Host + "/epr/plugin/collect/script/queryDbConnect";

        /// <summary>
        /// 脚本升级
        /// </summary>
        public string ScriptUpgrade => Host + "/epr/plugin/collect/script/queryScriptInfo";

        /// <summary>
        /// cron表达式升级
        /// </summary>
        public string JobUpgrade => Host + "/epr/plugin/collect/script/queryScriptJobGroupInfo";

        /// <summary>
        /// 脚本断点更新
        /// </summary>
        public string UpdateBreakPoint => Host + "/epr/plugin/collect/script/uploadScriptBreakPoints";

        /// <summary>
        /// 脚本断点查询
        /// </summary>
        public string QueryBreakPoint => Host + "/epr/plugin/collect/script/queryScriptBreakPoints";

        /// <summary>
        /// 脚本断点删除
        /// </summary>
        public string DeleteBreakPoint => Host + "/epr/plugin/collect/script/deleteScriptBreakPoints";

        /// <summary>
        /// 脚本运行日志上传
        /// </summary>
        public string LogMonitor => Host + "/epr/plugin/collect/script/uploadLogs";

        /// <summary>
        /// 性能监控
        /// </summary>
        public string PerformanceMonitor => Host + "/epr/plugin/collect/script/uploadMonitor";

        /// <summary>
        /// 脚本运行环境信息上报
        /// </summary>
        public string ClientInfoSync => Host + "/epr/plugin/collect/script/merchantBindNew";

        /// <summary>
        /// 客户端绑定数据库实例
        /// </summary>
        public string DbInfoSync => Host + "/epr/plugin/collect/script/databaseBind";

        /// <summary>
        /// 被采集客户端更新包查询
        /// </summary>
        public string AppUpgrade => Host + "/epr/plugin/collect/script/clientUpdate";

        /// <summary>
        /// 被采集客户端资源监控
        /// </summary>
        public string UploadClientMonitor => Host + "/epr/plugin/collect/monitor/uploadClientMonitor";

        /// <summary>
        /// 采集脚本资源监控
        /// </summary>
        public string UploadScriptMonitor => Host + "/epr/plugin/collect/monitor/uploadScriptMonitor";
    }
}
