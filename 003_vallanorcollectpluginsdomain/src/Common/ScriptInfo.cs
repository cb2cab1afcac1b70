/*
 * A script as the server sends it, plus local state such as whether it initialized, and the
 * per-database version list that is reported back.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.core.Model;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 服务端下发的脚本
    /// ScriptType：1-采集 2、3-存储过程 4-普通脚本 5-触发器 6-处理
    /// </summary>
    public class ScriptInfo
    {
        public string ScriptId { get; set; }

        public string ScriptName { get; set; }

        public string ScriptDesc { get; set; }

        /// <summary>
        /// Together with ScriptName, this identifies a script in both ScriptManager and JobManager.
        /// </summary>
        public string DatabaseKey { get; set; }

        /// <summary>
        /// Reported back per script by ScriptManager.GetScriptVersions.
        /// </summary>
        public string Version { get; set; }

        public string BusinessType { get; set; }

        /// <summary>
        /// JobManager routes only types 1 and 6 to job groups; type 1 also makes
        /// ScriptManager.HasTransportScript true.
        /// </summary>
        public int ScriptType { get; set; }

        public string ScriptText { get; set; }

        /// <summary>
        /// ScriptManager removes a script marked this way, and JobManager drops its name from the
        /// group lists.
        /// </summary>
        public bool IsDel { get; set; }

        /// <summary>
        /// 本地初始化是否成功（失败的脚本不登记版本，下次重新下发）
        /// </summary>
        public bool InitStatus { get; set; } = true;

        /// <summary>
        /// 1-全量 2-单断点 3-双断点
        /// </summary>
        public int ModelId { get; set; }

        public int LimitSize { get; set; }

        public string FileFormat { get; set; }

        public bool OnlyOneTime { get; set; }

        /// <summary>
        /// 1-Export 2-Export2
        /// </summary>
        public int UseFile { get; set; }

        public string ResultDataSetName { get; set; }

        public IList<Dataset> ResultDataSets { get; set; }

        public string Api { get; set; }

        public string StorageMiddleware { get; set; }
    }

    /// <summary>
    /// 某数据库已安装脚本的版本
    /// </summary>
    public class ScriptVersionCollection
    {
        public string DatabaseKey { get; set; }

        public string ProductCode { get; set; }

        /// <summary>
        /// 脚本名-版本
        /// </summary>
        public IList<KeyValueObject<string, string>> Scripts { get; set; } = new List<KeyValueObject<string, string>>();
    }
}
