/*
 * Runs as a Windows service whose start launches the StartClient job and then writes a timestamped
 * debug message through the shared LoggerManager singleton, while stopping only logs a message.
 */
using System;
using System.ServiceProcess;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.job;

namespace vallanor.collect.plugins
{
    public class KmCollectService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public KmCollectService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            var job = new StartClient();
            // The start message is written only after StartJob returns.
            job.StartJob();
            BaseSingleton<LoggerManager>.Instance.Debug(string.Format("{0},服务启动！", DateTime.Now));
        }

        protected override void OnStop()
        {
            BaseSingleton<LoggerManager>.Instance.Debug(string.Format("{0},服务停止！", DateTime.Now));
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the runtime name to Service1, while ProjectInstaller registers the service under a
        /// name built from the configured client type.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.ServiceName = "Service1";

        }
    }
}
