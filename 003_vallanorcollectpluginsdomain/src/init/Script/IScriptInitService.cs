/*
 * Contract for upgrading the installed scripts.
 */
namespace vallanor.collect.plugins.domain.init.Script
{
    public interface IScriptInitService
    {
        void ScriptUpgrade();
    }
}
