/*
 * Report of one script run, with its own list of step records.
 */
using System;
using System.Collections.Generic;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 脚本执行监控（uploadScriptMonitor）
    /// Type：1-采集 2-上传 4-处理；Status：1-失败 2-成功
    /// </summary>
    public class ScriptMonitor
    {
        public string ClientSerialNo { get; set; }

        public string DatabaseKey { get; set; }

        public string ProductCode { get; set; }

        public string ScriptName { get; set; }

        public int Type { get; set; }

        public int Status { get; set; }

        public string Cause { get; set; }

        /// <summary>
        /// BeginTime, EndTime and ExecuteTime are each set by callers; nothing here derives one
        /// from the others.
        /// </summary>
        public DateTime BeginTime { get; set; }

        public DateTime EndTime { get; set; }

        public long ExecuteTime { get; set; }

        /// <summary>
        /// Get-only and created empty, so callers can add steps but cannot replace the list or set
        /// it to null.
        /// </summary>
        public IList<ScriptMonitorDetail> ScriptMonitorDetailList { get; } = new List<ScriptMonitorDetail>();
    }

    /// <summary>
    /// 脚本执行步骤
    /// </summary>
    public class ScriptMonitorDetail
    {
        /// <summary>
        /// Every field is set once here; the properties have no setters, so a step record cannot
        /// change after it is built.
        /// </summary>
        public ScriptMonitorDetail(string databaseKey, string scriptName, int type, DateTime time, long executeTime,
            string content, string dataCount, string dataSize, string remark)
        {
            DatabaseKey = databaseKey;
            ScriptName = scriptName;
            Type = type;
            Time = time;
            ExecuteTime = executeTime;
            Content = content;
            DataCount = dataCount;
            DataSize = dataSize;
            Remark = remark;
        }

        public string DatabaseKey { get; }

        public string ScriptName { get; }

        public int Type { get; }

        public DateTime Time { get; }

        public long ExecuteTime { get; }

        public string Content { get; }

        public string DataCount { get; }

        public string DataSize { get; }

        public string Remark { get; }
    }
}
