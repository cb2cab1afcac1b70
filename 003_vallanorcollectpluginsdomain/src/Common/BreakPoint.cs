/*
 * Tracks resume positions for one script on one database as named values in a key-value list, read
 * and written through the string indexer. DealService reads the BreakPointForMaster and
 * BreakPointForDelete entries before a stored-procedure run and writes the returned positions back
 * afterwards, so one instance carries progress from batch to batch.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Model;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 断点
    /// </summary>
    public class BreakPoint : ClientParameter
    {
        public BreakPoint(string databaseKey, string scriptName)
        {
            DatabaseKey = databaseKey;
            ScriptName = scriptName;
            Status = 0;
            BreakPoints = new List<KeyValueObject<string, object>>();
        }

        //数据库标识
        public string DatabaseKey { get; set; }
        //脚本名
        public string ScriptName { get; set; }
        //总条数
        public int TotalRecords { get; set; }
        //上传条数
        public int UploadedRecords { get; set; }
        //状态
        public int Status { get; set; }
        //断点列表
        public IList<KeyValueObject<string, object>> BreakPoints { get; }


        /// <summary>
        /// 请用此来作为断点
        /// </summary>
        public static readonly string BreakPointForMaster = "BreakPointForMaster";

        /// <summary>
        /// 请用此来作为删除
        /// </summary>
        public static readonly string BreakPointForDelete = "BreakPointForDelete";

        public object this[string key]
        {
            get
            {
                // Reading falls back to 0 when IsEmpty reports no entries, when the key is absent,
                // or when the stored value is null or prints as an empty string; the first entry
                // with a matching key wins.
                if (QuartzHelper.IsEmpty(BreakPoints))
                {
                    return 0;
                }
                foreach (var bp in BreakPoints)
                {
                    if (bp.Key == key)
                    {
                        return (bp.Value == null || string.IsNullOrEmpty(bp.Value.ToString())) ? 0 : bp.Value;
                    }
                }
                return 0;
            }
            set
            {
                // Writes with an empty key, a null value or any value printing as "0" are dropped,
                // so an existing position is never reset to zero; e.g. setting "1500" and then "0"
                // leaves "1500".
                if (string.IsNullOrEmpty(key) || value == null || value.ToString() == "0")
                {
                    return;
                }
                foreach (var bp in BreakPoints)
                {
                    if (bp.Key == key)
                    {
                        bp.Value = value;
                        return;
                    }
                }
                BreakPoints.Add(new KeyValueObject<string, object>(key, value));
            }
        }
    }
}
