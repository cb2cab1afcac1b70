using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.init.Script
{
    public interface IScriptInitService
    {
        IScriptInitRepository GetScriptInitRepository(string databaseKey);

        void ScriptUpgrade();

        IEnumerable<ScriptInfo> GetScripts();

        IEnumerable<ScriptInfo> GetScripts(string productCode);
    }
}
