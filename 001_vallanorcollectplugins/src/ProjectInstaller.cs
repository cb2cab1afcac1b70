/*
 * Installer found through RunInstaller(true) that registers the service to run as LocalSystem. It
 * names the service from the client type read from collect/kemaimsg/db.xml under the application
 * base directory.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components = null;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
            #region 设置服务名称
            //设置服务名称
            var xmlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "collect", "kemaimsg", "db.xml");
            var xmlObj = XmlHelper.DeserializeFromFile<DbConnectionStringConfig>(xmlPath);
            // A null result falls back to a default config, so the name becomes the prefix plus
            // the default ClientType.
            xmlObj = xmlObj ?? new DbConnectionStringConfig();
            // Replaces the Service1 placeholder, so this must follow InitializeComponent, which
            // creates serviceInstaller1.
            serviceInstaller1.ServiceName = "KmCollectService" + xmlObj.ClientType;
            #endregion
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;

            this.serviceInstaller1.ServiceName = "Service1";

            this.Installers.AddRange(new Installer[]
            {
                this.serviceProcessInstaller1,
                this.serviceInstaller1
            });
        }
    }
}
