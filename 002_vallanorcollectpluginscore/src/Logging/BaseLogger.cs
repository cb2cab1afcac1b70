using System;

namespace vallanor.collect.plugins.core.Logging
{
    /// <summary>
    /// 日志基类
    /// </summary>
    public abstract class BaseLogger : ILogger
    {
        public string Name { get; set; } = "KmCollect";

        public LogLevel EffectiveLevel { get; set; } = LogLevel.DEBUG;

        public bool IsEnabled(LogLevel logLevel)
        {
            return logLevel != LogLevel.OFF && logLevel <= EffectiveLevel;
        }

        public abstract void Log(LogLevel logLevel, object message, Exception exception);
    }
}
