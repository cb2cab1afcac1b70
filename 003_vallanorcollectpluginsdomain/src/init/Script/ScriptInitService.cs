/*
 * Pulls database scripts from the control-flow API, applies them to the configured databases
 * through per-database repositories, then registers them with ScriptManager and JobManager.
 * ScriptUpgrade keeps only entries whose BusinessType is "3", splits them by ScriptType and
 * applies the groups in order: plain scripts, then triggers, then procedures. Triggers and
 * procedures are dropped by name before being re-created, and deleted entries are only dropped. A
 * failing script is marked InitStatus false and logged while the rest go on, and every filtered
 * entry, failed or not, is registered afterwards.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.init.Script {
	public class ScriptInitService : IScriptInitService {
		//初始化仓储接口
		private IDictionary<string, IScriptInitRepository> _scriptInitRepositories;

		/// <summary>
		/// 获取脚本初始化接口
		/// </summary>
		/// <param name="databaseKey">数据库键值</param>
		/// <returns>数据库初始化接口</returns>
		public IScriptInitRepository GetScriptInitRepository(string databaseKey) {
			var dbInfo = GlobalEnvironment.Dbs[databaseKey];
			if (dbInfo == null || string.IsNullOrEmpty(dbInfo.ConnectionString) || !Enum.TryParse(dbInfo.DbProvider, out core.Persistence.DbProvider dbProvider)) {
				return null;
			}
			_scriptInitRepositories = _scriptInitRepositories ?? new Dictionary<string, IScriptInitRepository>();
			// Only keys without a cached repository get one built; MySql throws, and every other
			// provider falls back to the SQL Server repository.
			if (!_scriptInitRepositories.ContainsKey(databaseKey) || _scriptInitRepositories[databaseKey] == null) {
				switch (dbProvider) {
					case core.Persistence.DbProvider.SqlServer:
						_scriptInitRepositories.Add(databaseKey, new SqlServerScriptInitRepository(dbInfo.ConnectionString));
						break;
					case core.Persistence.DbProvider.MySql:
						throw new NotSupportedException("MySql");
					default:
						_scriptInitRepositories.Add(databaseKey, new SqlServerScriptInitRepository(dbInfo.ConnectionString));
						break;
				}
			}
			return _scriptInitRepositories[databaseKey];
		}

		/// <summary>
		/// 拉取服务端脚本
		/// </summary>
		public void ScriptUpgrade() {
			var scripts = GetScripts();
			if (scripts == null || !scripts.Any()) {
				return;
			}
			// ToList fixes the filtered set, so the group filters below and the registrations
			// share the same objects, including any InitStatus marked false on failure.
			scripts = scripts.Where(s => s.BusinessType == "3").ToList();
			if (scripts == null || !scripts.Any()) {
				return;
			}

			//初始化普通脚本
			var normalScripts = scripts.Where(s => s.ScriptType == 4);
			InitNormalScripts(normalScripts);

			//初始化触发器脚本
			var triggers = scripts.Where(s => s.ScriptType == 5);
			InitTriggers(triggers);

			//初始化存储过程脚本
			var procedures = scripts.Where(s => s.ScriptType == 1 || s.ScriptType == 2 || s.ScriptType == 3 || s.ScriptType == 6);
			InitProcedures(procedures);

			//注册数据
			BaseSingleton<ScriptManager>.Instance.RegisterScripts(scripts);

			//注册JOB
			BaseSingleton<JobManager>.Instance.RegisterJobScripts(scripts);
		}

		/// <summary>
		/// 获取服务器存储过程和触发器脚本数据
		/// </summary>
		public IEnumerable<ScriptInfo> GetScripts() {
			var api = GlobalEnvironment.Api.ControlFlow.ScriptUpgrade;
			var signKey = GlobalEnvironment.Api.ControlFlow.SignKey;
			var versions = BaseSingleton<ScriptManager>.Instance.GetScriptVersions();
			// Sends the versions ScriptManager holds; a null reply, missing data or a non-zero
			// code yields null.
			var postData = RequestHelper.PostApi(api, new ScriptUpgradeParameter { DatabaseScripts = versions }, signKey, true);
			if (postData == null || postData["data"] == null || postData.Value<int>("code") != 0) {
				return null;
			}
			return JsonHelper.FromJsonString<IEnumerable<ScriptInfo>>(postData["data"].ToString());
		}
		/// <summary>
		/// Same request as above, except that the version list holds one entry with only
		/// ProductCode set.
		/// </summary>
		public IEnumerable<ScriptInfo> GetScripts(string productCode) {
			var api = GlobalEnvironment.Api.ControlFlow.ScriptUpgrade;
			var signKey = GlobalEnvironment.Api.ControlFlow.SignKey;
			var versions = new List<ScriptVersionCollection>();
			versions.Add(new ScriptVersionCollection() { ProductCode = productCode });
			var postData = RequestHelper.PostApi(api, new ScriptUpgradeParameter { DatabaseScripts = versions }, signKey, true);
			if (postData == null || postData["data"] == null || postData.Value<int>("code") != 0) {
				return null;
			}
			return JsonHelper.FromJsonString<IEnumerable<ScriptInfo>>(postData["data"].ToString());
		}

		/// <summary>
		/// 初始化普通脚本
		/// </summary>
		private void InitNormalScripts(IEnumerable<ScriptInfo> normalScripts) {
			if (normalScripts == null) {
				return;
			}
			foreach (var scriptService in normalScripts) {
				try {
					// Deleted plain scripts are skipped entirely, as are entries whose DatabaseKey
					// is not configured; the type check repeats the caller's filter.
					if (scriptService.IsDel || scriptService.ScriptType != 4 || !GlobalEnvironment.Dbs.ContainsKey(scriptService.DatabaseKey)) {
						continue;
					}
					var scriptInitRepository = GetScriptInitRepository(scriptService.DatabaseKey);
					scriptInitRepository.InitScript(scriptService.ScriptText);
				} catch (Exception ex) {
					// A failure affects only this entry, and its false InitStatus carries into the
					// registrations that follow.
					scriptService.InitStatus = false;
					BaseSingleton<core.Logging.LoggerManager>.Instance.Error($"[{scriptService.DatabaseKey}]{scriptService.ScriptName}", ex);
				}
			}
		}

		/// <summary>
		/// 初始化触发器脚本
		/// </summary>
		private void InitTriggers(IEnumerable<ScriptInfo> triggers) {
			if (triggers == null) {
				return;
			}
			foreach (var scriptService in triggers) {
				try {
					if (!GlobalEnvironment.Dbs.ContainsKey(scriptService.DatabaseKey) || scriptService.ScriptType != 5) {
						continue;
					}
					var scriptInitRepository = GetScriptInitRepository(scriptService.DatabaseKey);
					// Dropping first lets a changed trigger be re-created; when IsDel is set, the
					// drop alone removes it.
					scriptInitRepository.DropTrigger(scriptService.ScriptName);
					if (!scriptService.IsDel) {
						scriptInitRepository.InitScript(scriptService.ScriptText);
					}
				} catch (Exception ex) {
					scriptService.InitStatus = false;
					BaseSingleton<core.Logging.LoggerManager>.Instance.Error($"[{scriptService.DatabaseKey}]{scriptService.ScriptName}", ex);
				}
			}
		}

		/// <summary>
		/// 初始化存储过程脚本
		/// </summary>
		private void InitProcedures(IEnumerable<ScriptInfo> procedures) {
			if (procedures == null) {
				return;
			}
			foreach (var scriptService in procedures) {
				try {
					if (!GlobalEnvironment.Dbs.ContainsKey(scriptService.DatabaseKey) || (scriptService.ScriptType != 1 && scriptService.ScriptType != 2 && scriptService.ScriptType != 3 && scriptService.ScriptType != 6)) {
						continue;
					}
					var scriptInitRepository = GetScriptInitRepository(scriptService.DatabaseKey);
					// Same drop-then-create order for the four procedure ScriptType values.
					scriptInitRepository.DropProcedure(scriptService.ScriptName);
					if (!scriptService.IsDel) {
						scriptInitRepository.InitScript(scriptService.ScriptText);
					}
				} catch (Exception ex) {
					scriptService.InitStatus = false;
					BaseSingleton<core.Logging.LoggerManager>.Instance.Error($"[{scriptService.DatabaseKey}]{scriptService.ScriptName}", ex);
				}
			}
		}
	}
}
