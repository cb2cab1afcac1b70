/*
 * Request parameter types for platform calls, each deriving from ClientParameter. RequestHelper
 * serializes them with ToJsonString to form the signed body or the param part. The empty
 * subclasses add no fields and differ only in type.
 */
using System.Collections.Generic;

namespace vallanor.collect.plugins.domain.Common
{
    public class QueryConfigParameter : ClientParameter
    {
    }

    public class QuerySignKeyParameter : ClientParameter
    {
    }

    public class JobUpgradeParameter : ClientParameter
    {
    }

    public class ScriptUpgradeParameter : ClientParameter
    {
        /// <summary>
        /// Same shape as the list ScriptManager.GetScriptVersions returns.
        /// </summary>
        public IEnumerable<ScriptVersionCollection> DatabaseScripts { get; set; }
    }

    public class QueryBreakPointParameter : ClientParameter
    {
        public string DatabaseKey { get; set; }

        public string ScriptName { get; set; }
    }

    /// <summary>
    /// 文件断点查询
    /// </summary>
    public class FileBreakPoint : ClientParameter
    {
        public string BusinessType { get; set; }

        public string DatabaseKey { get; set; }

        public string ProductCode { get; set; }

        public string ScriptName { get; set; }

        public string DatasetName { get; set; }

        public string Filemd5 { get; set; }

        public string PushId { get; set; }
    }

    public class PostDataParameter : ClientParameter
    {
        public string BusinessType { get; set; }

        /// <summary>
        /// PostData also sends this value as the databaseKey header.
        /// </summary>
        public string DatabaseKey { get; set; }

        public string DatasetName { get; set; }

        public string ScriptName { get; set; }

        public string StorageMiddleware { get; set; }

        public string ProductCode { get; set; }
    }

    /// <summary>
    /// 采集文件上传（从StartPosition起续传FilePath）
    /// </summary>
    public class NewPostFileParameter : ClientParameter
    {
        public string BatchNo { get; set; }

        public string OriginalFilename { get; set; }

        public string Rid { get; set; }

        public string ScriptName { get; set; }

        /// <summary>
        /// Left out of the JSON, so the local path never enters the signed param; PostFile uses it
        /// only to open the file.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string FilePath { get; set; }

        /// <summary>
        /// Sent in the JSON and also used by PostFile as the seek offset, clamped to the file
        /// length.
        /// </summary>
        public long StartPosition { get; set; }

        public string FileMd5 { get; set; }

        public string DatasetName { get; set; }

        public string BusinessType { get; set; }

        /// <summary>
        /// PostDataFile also sends this value as the databaseKey header.
        /// </summary>
        public string DatabaseKey { get; set; }

        public string ProductCode { get; set; }

        public string ResendNo { get; set; }

        public string ExtProp { get; set; }

        public object WrapMetaInfo { get; set; }
    }
}
