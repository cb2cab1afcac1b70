/*
 * Brings the client to a working state and registers the recurring jobs in dependency order. It
 * checks the local config and continues only if there are connection strings and the client is
 * already signed in or its config loads. It then tries a UDP login, makes sure a RuntimeMonitorJob
 * trigger exists, loads the databases, upgrades scripts, binds database info and generates jobs,
 * and each failed step logs and ends the run. Only after these succeed are the auto-update and
 * file-upload triggers added, the latter only when a transport script exists. Each trigger is
 * checked before it is added, so repeated runs do not add it twice.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.init;
using vallanor.collect.plugins.domain.init.Db;
using vallanor.collect.plugins.domain.init.Job;
using vallanor.collect.plugins.domain.init.Script;
using vallanor.collect.plugins.udp;
using Quartz;
using System;

namespace vallanor.collect.plugins.job
{
    public class InitJob : BaseJob
    {
        private readonly IClientConfigSyncService _clientConfigSyncService;
        private readonly IDbConfigSyncService _dbConfigSyncService;
        private readonly IScriptInitService _scriptInitService;
        private readonly IJobInitService _jobInitService;

        public InitJob()
        {
            _clientConfigSyncService = new ClientConfigSyncService();
            _dbConfigSyncService = new DbConfigSyncService();
            _scriptInitService = new ScriptInitService();
            _jobInitService = new JobInitService();
        }

        public override void JobExecute(IJobExecutionContext context)
        {
            try
            {
                var dbConnectionStringConfig = _clientConfigSyncService.CheckConfig();
                //没有数据库连接字符串
                if (dbConnectionStringConfig.DbConnectionStrings.IsEmpty())
                {
                    return;
                }
                //验签成功或配置完成
                if (GlobalEnvironment.Client.SignStatus || _clientConfigSyncService.LoadClientConfig(dbConnectionStringConfig))
                {
                    //初始化UDP
                    try
                    {
                        // The UDP login is skipped once UdpStatus is set. A failure is logged at
                        // debug level only and does not stop the rest of initialization.
                        if (!GlobalEnvironment.Client.UdpStatus)
                        {
                            UdpNotifyClient udpNotifyClient = new UdpNotifyClient();
                            udpNotifyClient.Login();
                        }
                    }
                    catch (Exception)
                    {
                        LoggerManager.Instance.Debug("UDP操作失败");
                    }

                    // The monitor trigger is added before any database check, so it exists even
                    // when a later step ends the run.
                    if (!QuartzHelper.CheckTriggerForJob<RuntimeMonitorJob>("RuntimeMonitorTrigger"))
                    {
                        QuartzHelper.AddTriggerForJob<RuntimeMonitorJob>("RuntimeMonitorTrigger", 300);
                    }

                    _dbConfigSyncService.LoadConnectionStrings();
                    // An empty database set after loading ends the run before scripts are upgraded
                    // or jobs are generated.
                    if (GlobalEnvironment.Dbs.IsEmpty())
                    {
                        LoggerManager.Instance.Debug("可执行数据库为空");
                        return;
                    }
                    _scriptInitService.ScriptUpgrade();
                    if (!_dbConfigSyncService.UpdateDbInfos())
                    {
                        LoggerManager.Instance.Debug("绑定失败");
                        return;
                    }
                    if (!_jobInitService.JobUpgrade())
                    {
                        LoggerManager.Instance.Debug("作业生成失败");
                        return;
                    }

                    // The auto-update trigger needs bound databases and generated jobs, but not a
                    // transport script.
                    if (!QuartzHelper.CheckTriggerForJob<ClientAutoUpdateJob>("ClientAutoUpdateJobTrigger"))
                    {
                        QuartzHelper.AddTriggerForJob<ClientAutoUpdateJob>("ClientAutoUpdateJobTrigger",600);
                    }
                    if (!BaseSingleton<ScriptManager>.Instance.HasTransportScript)
                    {
                        LoggerManager.Instance.Debug("无脚本");
                        return;
                    }
                    if (!QuartzHelper.CheckTriggerForJob<FileUploadJob>("FileUploadJobTrigger"))
                    {
                        QuartzHelper.AddTriggerForJob<FileUploadJob>("FileUploadJobTrigger", 60);
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from the steps above stop here, so BaseJob still logs its normal end
                // entry for this run.
                LoggerManager.Instance.Error("InitJob", e);
            }
        }
    }
}
