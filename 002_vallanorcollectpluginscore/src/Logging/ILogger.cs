using System;

namespace vallanor.collect.plugins.core.Logging
{
    public interface ILogger
    {
        void Log(LogLevel logLevel, object message, Exception exception);
    }
}
