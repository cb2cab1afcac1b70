/*
 * Checks for a new client version and, when the service marks it as forced, hands the download to
 * an external updater program. JobExecute gets the version info from the config sync service and
 * multiplies its size by Constant.OneByte into an int. StartupAutoUpdateApp then finds the updater
 * in the update folder beside the application and kills any running copies of it. It starts the
 * updater with the current executable path, the quoted download address, that size and the quoted
 * client type from the database config. Launch failures are logged, not thrown.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.init;
using Quartz;

namespace vallanor.collect.plugins.job
{
    public class ClientAutoUpdateJob : BaseJob
    {
        private readonly IClientConfigSyncService _clientConfigSyncService;

        public ClientAutoUpdateJob()
        { 
            _clientConfigSyncService = new ClientConfigSyncService();
        }

        public override void JobExecute(IJobExecutionContext context)
        {
            VersionInfo versionInfo = _clientConfigSyncService.GetNewVersion();
            // Version info that is null or not marked as forced ends the run without starting
            // anything.
            if ((versionInfo != null) && versionInfo.forceUpdate)
            {
                StartupAutoUpdateApp(versionInfo.url, (int)(versionInfo.size * Constant.OneByte));
            }
        }

        public void StartupAutoUpdateApp(string downloadAddress, int fileSize)
        {
            try
            {
                string installAppPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update", "vallanor.collect.plugins.autoupdate.exe");
                // Without the updater executable there is nothing to start, so the method only
                // warns and returns.
                if (!File.Exists(installAppPath))
                {
                    LoggerManager.Instance.Warn("找不到安装程序：[" + installAppPath + "]");
                    return;
                }
                // Processes are matched by the updater's file name without its extension. Each
                // running instance is killed before the new launch below.
                Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(installAppPath));
                Process currentProcess = Process.GetCurrentProcess();
                if (processes.Length > 0)
                {
                    foreach (Process process in processes)
                    {
                        process.Kill();
                    }
                }
                // The path is wrapped in quotes so that a path containing spaces stays one
                // argument.
                var currentApplication = "\"" + currentProcess.MainModule.FileName + "\"";
                var dbConnectionStringConfig = BaseSingleton<DbConfigManager>.Instance.Load();
                var clientType = "\"" + dbConnectionStringConfig.ClientType + "\"";
                Process.Start(installAppPath, String.Format(CultureInfo.CurrentCulture, "{0} {1} {2} {3}", currentApplication, QuoteArgument(downloadAddress), fileSize, clientType));
            }
            catch (Exception exception)
            {
                LoggerManager.Instance.Error("StartupAutoUpdateApp", exception);
            }
        }

        /// <summary>
        /// Quotes a value as one command-line argument. Backslashes are doubled only when they come
        /// right before a double quote or the closing quote, and each embedded quote gets one more
        /// escaping backslash. Example: C:\dir\ becomes "C:\dir\\" so the trailing backslash cannot
        /// escape the closing quote, and a\"b becomes "a\\\"b". A null value gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            var builder = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }
    }
}
