namespace vallanor.collect.plugins.core.Logging
{
    /// <summary>
    /// 日志级别（数值越大越详细）
    /// </summary>
    public enum LogLevel
    {
        OFF,
        ERROR,
        WARN,
        INFO,
        DEBUG
    }
}
