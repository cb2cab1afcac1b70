namespace vallanor.collect.plugins.core.Persistence
{
    /// <summary>
    /// 数据库类型（SqlServer 与 MsSql 为同一值）
    /// </summary>
    public enum DbProvider
    {
        SqlServer = 0,
        MsSql = SqlServer,
        MySql = 1
    }
}
