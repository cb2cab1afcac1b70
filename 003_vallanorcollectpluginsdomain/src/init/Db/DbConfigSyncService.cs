using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.core.Persistence;
using vallanor.collect.plugins.domain.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace vallanor.collect.plugins.domain.init.Db
{
    /// <summary>
    /// Loads the configured connections, claims each database for this client, and reports database
    /// and branch details to the platform.
    /// </summary>
    public class DbConfigSyncService : IDbConfigSyncService
    {
        /// <summary>
        /// Returns null for an empty connection string or an unparseable provider name. Unknown
        /// enum values fall back to the SQL Server repository.
        /// </summary>
        public static IDbConfigRepository GetConfigRepository(string dbProvider, string connectionString)
        {
            DbProvider provider;

            if (string.IsNullOrEmpty(connectionString) || !Enum.TryParse(dbProvider, out provider))
            {
                return null;
            }

            switch (provider)
            {
                case DbProvider.MsSql:
                    return new SqlServerConfigRepository(connectionString);
                case DbProvider.MySql:
                    throw new NotSupportedException(dbProvider);
                default:
                    return new SqlServerConfigRepository(connectionString);
            }
        }

        /// <summary>
        /// Rebuilds GlobalEnvironment.Dbs from scratch. Only connections that pass the customer
        /// check, the claim check and key resolution end up in it.
        /// </summary>
        public bool LoadConnectionStrings()
        {
            var dbConnectionStringConfig = BaseSingleton<DbConfigManager>.Instance.Load();
            // With no configured connections, the global map is emptied so that stale databases
            // stop being served.
            if (QuartzHelper.IsEmpty(dbConnectionStringConfig.DbConnectionStrings))
            {
                GlobalEnvironment.Dbs.Clear();
                return false;
            }

            IDictionary<string,  DbInfo> dbs = new Dictionary<string,  DbInfo>();
            foreach (var connectionString in dbConnectionStringConfig.DbConnectionStrings)
            {
                try
                {
                    var dbRepository = GetConfigRepository(connectionString.DbProvider, connectionString.ConnectionString);
                    // This is null when the database lacks kmcollection_pr_getcustinfo. In that
                    // case the customer-type check is skipped, not failed.
                    var custInfos = dbRepository.GetCustList();
                    if (custInfos != null)
                    {
                        // Any customer of type 4 excludes the whole connection.
                        if (custInfos.Count(a => a.CustType == 4) > 0)
                        {
                            continue;
                        }
                    }

                    // The config table must exist before CanUse and GetDatabaseKey read from it.
                    dbRepository.AnalysisConnectionString(connectionString);
                    dbRepository.InitDbConfig();
                    // If another client holds the claim, the connection is marked Occupied and not
                    // added.
                    if (!CanUse(connectionString.DbProvider, connectionString.ConnectionString))
                    {
                        connectionString.Status = DbConnectionStatus.Occupied;
                        continue;
                    }

                    var databaseKey = GetDatabaseKey(connectionString.DbProvider, connectionString.ConnectionString);
                    // An empty key means the key could not be stored. The connection is then
                    // silently skipped and its status is left unchanged.
                    if (!string.IsNullOrEmpty(databaseKey))
                    {
                        // Dictionary.Add throws on a duplicate key. The catch below logs that
                        // failure, and the second connection sharing a key is dropped.
                        dbs.Add(databaseKey, new DbInfo
                        {
                            DatabaseKey = databaseKey,
                            ConnectionString = connectionString.ConnectionString,
                            DbProvider = connectionString.DbProvider,
                            ProductCode = dbRepository.GetProductCode()
                        });

                        connectionString.DatabaseKey = databaseKey;
                        connectionString.Status = DbConnectionStatus.Success;
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one connection is logged under its connection string, password
                    // masked, and does not stop the others.
                    BaseSingleton<LoggerManager>.Instance.Error(MaskPassword(connectionString.ConnectionString), ex);
                }
            }
            // The map is replaced wholesale, never merged.
            GlobalEnvironment.Dbs = dbs;

            return true;
        }

        /// <summary>
        /// The connection string as it is logged: the value of Password or Pwd replaced by ***.
        /// </summary>
        private static string MaskPassword(string connectionString)
        {
            return Regex.Replace(connectionString ?? "", @"((?:^|;)\s*(?:Password|Pwd)\s*=)[^;]*", "$1***", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads the persistent database key, creating a GUID for it on first use.
        /// </summary>
        private static string GetDatabaseKey(string dbProvider, string connectionString)
        {
            var dbConfigRepository = GetConfigRepository(dbProvider, connectionString);
            var databaseKey = dbConfigRepository.GetConfig(Constant.DatabaseKey);
            if (!string.IsNullOrEmpty(databaseKey))
            {
                return databaseKey;
            }

            var value = Guid.NewGuid().ToString();
            // An empty string means a row exists with an empty value, so it is updated. Null means
            // there is no row, so one is inserted. Returns empty if the write affected no rows.
            return (databaseKey == ""
                ? dbConfigRepository.UpdateConfig(Constant.DatabaseKey, value)
                : dbConfigRepository.AddConfig(Constant.DatabaseKey, value, 1))
                ? value
                : string.Empty;
        }

        /// <summary>
        /// 分析是否可以使用
        /// </summary>
        /// <param name="dbProvider"></param>
        /// <param name="connectionString"></param>
        /// <returns></returns>
        public static bool CanUse(string dbProvider, string connectionString)
        {
            // The claim is a single row holding "mac[clientType]" plus a last-use timestamp.
            // Whoever holds the claim owns the database.
            var dbConfigRepository = GetConfigRepository(dbProvider, connectionString);
            var clientIdentity =
                $"{GlobalEnvironment.Client.MacAddress}[{GlobalEnvironment.Client.ClientType}]";
            var managementClientIdentity = dbConfigRepository.GetConfig(Constant.ClientIdentity);
            // An unclaimed database is taken immediately.
            if (string.IsNullOrEmpty(managementClientIdentity))
            {
                dbConfigRepository.AddConfig(Constant.ClientIdentity, clientIdentity, 2);
                dbConfigRepository.AddConfig(Constant.ClientLastUseTime,
                    DateTimeOffset.Now.ToString(global::System.Globalization.CultureInfo.InvariantCulture), 2);
                return true;
            }

            if (managementClientIdentity == clientIdentity)
            {
                //相同身份客户端，更新最长占用时间
                dbConfigRepository.UpdateConfig(Constant.ClientLastUseTime,
                    DateTimeOffset.Now.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }

            // Reads the single character after '['. For example, "AA-BB[2]" gives "2". A client of
            // a different type is never allowed to take over.
            var tagType = managementClientIdentity.Substring(managementClientIdentity.IndexOf('[') + 1, 1);
            if (!GlobalEnvironment.Client.ClientType.ToString().Equals(tagType))
            {
                return false;
            }

            var lastUseTime = dbConfigRepository.GetConfig(Constant.ClientLastUseTime);
            DateTimeOffset result;
            // A same-type client can take over only once the recorded last-use time is at least an
            // hour old. An unparseable timestamp blocks the takeover.
            if (DateTimeOffset.TryParse(lastUseTime, global::System.Globalization.CultureInfo.InvariantCulture,
                    global::System.Globalization.DateTimeStyles.None, out result)
                && result.AddHours(1) <= DateTimeOffset.Now) //一小时后退让
            {
                dbConfigRepository.UpdateConfig(Constant.ClientIdentity,
                    clientIdentity);
                dbConfigRepository.UpdateConfig(Constant.ClientLastUseTime,
                    DateTimeOffset.Now.ToString(global::System.Globalization.CultureInfo.InvariantCulture)
                    );
                return true;
            }

            return false;
        }

        /// <summary>
        /// Refreshes branch and customer details for every loaded database, then posts them.
        /// Returns true only when the platform answers with code 0.
        /// </summary>
        public bool UpdateDbInfos()
        {
            var dbs = GlobalEnvironment.Dbs;
            foreach (var db in dbs)
            {
                if (db.Value != null)
                {
                    try
                    {
                        var dbRepository = GetConfigRepository(db.Value.DbProvider, db.Value.ConnectionString);
                        var branchInfo = dbRepository.GetBranchInfo();
                        if (branchInfo != null)
                        {
                            db.Value.BranchNo = branchInfo.BranchNo;
                            db.Value.BranchName = branchInfo.BranchName;
                            db.Value.ErpDogNo = branchInfo.DogId;
                            db.Value.ErpSerialNo = branchInfo.SerialNo;
                            db.Value.BranchType = branchInfo.BranchType;
                        }

                        List<CustInfo> custs = new List<CustInfo>();
                        // When GetCustList returns null, ToList throws. The catch below logs that
                        // and keeps any branch info that was already set.
                        custs = dbRepository.GetCustList().ToList();
                        db.Value.CustList = custs;
                    }
                    catch (Exception ex)
                    {
                        BaseSingleton<LoggerManager>.Instance.Error(MaskPassword(db.Value.ConnectionString), ex);
                    }
                }
            }

           var result= BindDbInfos(dbs);
            if (result != null && result.Value<int>("code") == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null and sends nothing when no non-null database is present.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject BindDbInfos(IDictionary<string, DbInfo> dbs)
        {
            Newtonsoft.Json.Linq.JObject data = null;
            var dbInfoCollection = new DbInfoCollection
            {
                ClientSerialNo = GlobalEnvironment.Client.ClientSerialNo,
                Databases = from db in dbs where db.Value != null select db.Value
            };
            if (QuartzHelper.HasItem(dbInfoCollection.Databases))
            {
                data = RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.DbInfoSync,
                    dbInfoCollection, GlobalEnvironment.Api.ControlFlow.SignKey);
            }
            return data;
        }
        
    }
}
