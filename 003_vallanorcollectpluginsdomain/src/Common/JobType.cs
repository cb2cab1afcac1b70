/*
 * Lists the two job groups, NGFlow with value 0 and MsgCustom with 1.
 */
namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 作业组：NGFlow-采集（ScriptType 1），MsgCustom-处理（ScriptType 6）
    /// </summary>
    public enum JobType
    {
        NGFlow,
        MsgCustom
    }
}
