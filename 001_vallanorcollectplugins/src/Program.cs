/*
 * Entry point that installs the log4net-backed logger and then hands KmCollectService to the
 * service control manager.
 */
using System.ServiceProcess;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;

namespace vallanor.collect.plugins
{
    static class Program
    {
        /// <summary> 
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            // Set before the service runs, so the debug calls in OnStart go through this logger.
            BaseSingleton<LoggerManager>.Instance.SetLogger(new Log4NetLogger());

            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] 
			{ 
				new KmCollectService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
