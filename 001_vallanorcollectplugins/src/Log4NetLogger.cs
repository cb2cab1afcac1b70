/*
 * Adapts log4net to the BaseLogger and ILogger contract. The constructor loads
 * Config/log4net.config from the application base directory with change watching. It then maps the
 * most verbose level log4net has enabled onto EffectiveLevel. Log passes each message whose level
 * clears IsEnabled to the matching log4net method.
 */
using System;
using System.IO;
using vallanor.collect.plugins.core.Logging;
using log4net;
using log4net.Config;

namespace vallanor.collect.plugins
{
    public class Log4NetLogger : BaseLogger, ILogger
    {
        private readonly ILog _logger;

        public Log4NetLogger()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "log4net.config");
            // Without the config file the constructor returns early and leaves _logger null, so
            // Log writes nothing.
            if (!File.Exists(path))
            {
                return;
            }
            XmlConfigurator.ConfigureAndWatch(new FileInfo(path));
            _logger = LogManager.GetLogger(Name);
            EffectiveLevel = LogLevel.OFF;
            // The checks run from least to most verbose, so each enabled level overwrites the
            // last: with Info and above enabled the result is INFO, and with nothing enabled it
            // stays OFF.
            if (_logger.IsErrorEnabled)
                EffectiveLevel = LogLevel.ERROR;

            if (_logger.IsWarnEnabled)
                EffectiveLevel = LogLevel.WARN;

            if (_logger.IsInfoEnabled)
                EffectiveLevel = LogLevel.INFO;

            if (_logger.IsDebugEnabled)
                EffectiveLevel = LogLevel.DEBUG;
        }

        public override void Log(LogLevel logLevel, object message, Exception exception)
        {
            // The null check covers the case where the config file was missing.
            if (!IsEnabled(logLevel) || _logger == null) return;

            switch (logLevel)
            {
                case LogLevel.DEBUG:
                    _logger.Debug(message, exception);
                    break;
                case LogLevel.INFO:
                    _logger.Info(message, exception);
                    break;

                case LogLevel.WARN:
                    _logger.Warn(message, exception);
                    break;

                case LogLevel.ERROR:
                    _logger.Error(message, exception);
                    break;
                // Any other level value is written at debug.
                default:
                    _logger.Debug(message, exception);
                    break;
            }
        }
    }
}
