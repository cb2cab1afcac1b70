using System;
using vallanor.collect.plugins.core.Helper;

namespace vallanor.collect.plugins.core.Logging
{
    /// <summary>
    /// 日志管理（未设置日志器时不输出）
    /// </summary>
    public class LoggerManager : BaseSingleton<LoggerManager>
    {
        private ILogger _logger;

        public void SetLogger(ILogger logger)
        {
            _logger = logger;
        }

        public void Debug(object message) => _logger?.Log(LogLevel.DEBUG, message, null);

        public void Info(object message) => _logger?.Log(LogLevel.INFO, message, null);

        public void Warn(object message) => _logger?.Log(LogLevel.WARN, message, null);

        public void WarnFormat(string format, params object[] args) => _logger?.Log(LogLevel.WARN, string.Format(format, args), null);

        public void Error(object message, Exception exception) => _logger?.Log(LogLevel.ERROR, message, exception);
    }
}
