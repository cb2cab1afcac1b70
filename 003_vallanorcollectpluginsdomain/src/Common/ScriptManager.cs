/*
 * Holds initialized scripts as database key to script name to ScriptInfo, all behind one lock.
 * RegisterScripts applies each server batch. ResolveScript and HasTransportScript read the stored
 * scripts, and GetScriptVersions reports them back for each database listed in
 * GlobalEnvironment.Dbs.
 */
using System.Collections.Generic;
using System.Linq;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Model;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 按数据库保存已初始化的脚本
    /// </summary>
    public class ScriptManager : BaseSingleton<ScriptManager>
    {
        private readonly object _locker = new object();
        /// <summary>
        /// Entries keep the ScriptInfo objects passed in, not copies.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, ScriptInfo>> _scripts = new Dictionary<string, Dictionary<string, ScriptInfo>>();

        /// <summary>
        /// 登记下发的脚本：删除标记的移除，初始化失败的跳过，其余按名称覆盖
        /// </summary>
        public void RegisterScripts(IEnumerable<ScriptInfo> scripts)
        {
            lock (_locker)
            {
                foreach (var script in scripts)
                {
                    // Scripts without a database key or a name are skipped.
                    if (string.IsNullOrEmpty(script.DatabaseKey) || string.IsNullOrEmpty(script.ScriptName)) continue;
                    if (!_scripts.TryGetValue(script.DatabaseKey, out var dbScripts))
                    {
                        dbScripts = new Dictionary<string, ScriptInfo>();
                        // The database entry is created even when the script is deleted or failed,
                        // so a database can end up with an empty inner map.
                        _scripts[script.DatabaseKey] = dbScripts;
                    }
                    if (script.IsDel)
                    {
                        dbScripts.Remove(script.ScriptName);
                    }
                    else if (script.InitStatus)
                    {
                        // Reached only when InitStatus is true; a failed script leaves any earlier
                        // registered version in place and still resolvable.
                        dbScripts[script.ScriptName] = script;
                    }
                }
            }
        }

        public ScriptInfo ResolveScript(string databaseKey, string scriptName)
        {
            lock (_locker)
            {
                // Null arguments return null instead of throwing from the dictionary lookup.
                if (databaseKey == null || scriptName == null || !_scripts.TryGetValue(databaseKey, out var dbScripts)) return null;
                return dbScripts.TryGetValue(scriptName, out var script) ? script : null;
            }
        }

        public void RemoveScripts(string databaseKey)
        {
            lock (_locker)
            {
                // Drops every script of that database at once; an unknown key changes nothing.
                _scripts.Remove(databaseKey);
            }
        }

        /// <summary>
        /// 是否有采集（ScriptType 1）脚本
        /// </summary>
        public bool HasTransportScript
        {
            get
            {
                lock (_locker)
                {
                    // Scans every script of every database on each read.
                    return _scripts.Values.SelectMany(s => s.Values).Any(s => s.ScriptType == 1);
                }
            }
        }

        /// <summary>
        /// 每个已认领数据库的产品编码及已安装脚本版本
        /// </summary>
        public IList<ScriptVersionCollection> GetScriptVersions()
        {
            lock (_locker)
            {
                // Driven by GlobalEnvironment.Dbs, not by the stored scripts. A listed database
                // with no scripts gets an empty list, and scripts of an unlisted database are not
                // reported. The lists are new, so callers cannot alter the stored state through
                // them.
                return GlobalEnvironment.Dbs.Values.Where(db => db != null).Select(db => new ScriptVersionCollection
                {
                    DatabaseKey = db.DatabaseKey,
                    ProductCode = db.ProductCode,
                    Scripts = _scripts.TryGetValue(db.DatabaseKey, out var dbScripts)
                        ? dbScripts.Values.Select(s => new KeyValueObject<string, string>(s.ScriptName, s.Version)).ToList()
                        : new List<KeyValueObject<string, string>>()
                }).ToList();
            }
        }
    }
}
