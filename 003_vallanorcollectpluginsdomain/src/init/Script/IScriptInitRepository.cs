/*
 * Database operations for script setup: drop a procedure or trigger, or run a script.
 */
namespace vallanor.collect.plugins.domain.init.Script
{
    public interface IScriptInitRepository
    {
        void DropProcedure(string procedureName);

        void DropTrigger(string triggerName);

        void InitScript(string script);
    }
}
