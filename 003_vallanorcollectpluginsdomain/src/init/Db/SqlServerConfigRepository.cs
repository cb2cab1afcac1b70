/*
 * Reads and writes per-database settings for this client on SQL Server and works out which product
 * a database belongs to. Settings live as key/value/type rows in t_config_datatransporter, which
 * InitDbConfig creates and GetConfig, AddConfig and UpdateConfig query with escaped literal SQL.
 * GetProductCode tries five table-based sources in turn, matching version strings against fixed
 * prefix lists or decrypting a stored product id. Branch and customer data come from stored
 * procedures.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Model;
using vallanor.collect.plugins.core.Persistence;
using vallanor.collect.plugins.domain.Common;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace vallanor.collect.plugins.domain.init.Db
{
    public class SqlServerConfigRepository : RepositoryBase, IDbConfigRepository
    {
        /// <summary>
        /// 范例 kmes.100
        /// </summary>
        private readonly IEnumerable<string> _databaseVersions = new List<string>
        {
            "kmes.100",
            "kmes.110",
            "kmcx.90",
            "kmcz.110",
            "kmfz.80",
            "kmhb.90",
            "kmmyd.110",
            "kmmyd.90",
            "kmjxc.pro",
            "kmzy.10",
            "kmzy.80",
            "kmzy.90",
            "hcm"
        };

        /// <summary>
        /// 范例 msgc.08 
        /// </summary>
        private readonly IEnumerable<string> _internalVersions = new List<string>
        {
            "ttmc.08",
            "msgc.08",
            "ttys.08",
            "zhct.10"
        };

        /// <summary>
        /// 范例 kmjxc.1.08
        /// </summary>
        private readonly IDictionary<string, IEnumerable<string>> _combinedVersions = new Dictionary<string, IEnumerable<string>>
        {
            {
                "kmjxc.adv",
                new List<string>()
                {
                    "8",
                    "9.1",
                    "9.2"
                }
            }
        };

        public SqlServerConfigRepository(string connectionString) : base(connectionString, DbProvider.MsSql)
        {
        }

        /// <summary>
        /// Copies the server and database name out of the connection string onto the passed object.
        /// A null object or empty string is left alone, and a malformed string makes
        /// SqlConnectionStringBuilder throw.
        /// </summary>
        public void AnalysisConnectionString(DbConnectionString connectionString)
        {
            if (connectionString == null || string.IsNullOrEmpty(connectionString.ConnectionString))
            {
                return;
            }

            var builder = new SqlConnectionStringBuilder(connectionString.ConnectionString);
            connectionString.DataSource = builder.DataSource;
            connectionString.InitialCatalog = builder.InitialCatalog;
        }

        public void InitDbConfig()
        {
            // Creates the settings table only when sysobjects has no object of that name, so
            // repeated calls change nothing. The column types limit keys to 50 characters and
            // values to 2000.
            var scriptText =
                @"if not exists (select 1 from sysobjects where id = object_id('t_config_datatransporter'))
                            begin
                                create table t_config_datatransporter
                                (
                                    [key] [varchar](50) NOT NULL,
                                    [value] [varchar](2000) NOT NULL,
                                    [type] int NOT NULL
                                )
                            end";
            DbContext.Execute(ConnectionString, scriptText);
        }

        public string GetConfig(string key)
        {
            // Keys and values are embedded as string literals, with EscapeSql doubling single
            // quotes; e.g. it's becomes 'it''s'.
            var scriptText = $"select [value] from t_config_datatransporter where [key]='{EscapeSql(key)}';";
            return DbContext.QueryScalar<string>(ConnectionString, scriptText);
        }

        public bool AddConfig(string key, string value, int type)
        {
            var scriptText =
                $"insert into t_config_datatransporter([key], [value],[type]) values('{EscapeSql(key)}','{EscapeSql(value)}',{type});";
            // True when the insert affected a row; the table has no constraint against a second
            // row with the same key.
            return DbContext.Execute(ConnectionString, scriptText) > 0;
        }

        /// <summary>
        /// Only changes existing rows and returns false when no row has the key, so a value must
        /// first be written with AddConfig; every row with that key is updated.
        /// </summary>
        public bool UpdateConfig(string key, string value)
        {
            var scriptText = @"update t_config_datatransporter set [value]='" +
                             EscapeSql(value) + "' where [key]='" + EscapeSql(key) + "';";
            return DbContext.Execute(ConnectionString, scriptText) > 0;
        }

        private static string EscapeSql(string text)
        {
            return text?.Replace("'", "''");
        }

        public string GetProductCode()
        {
            // 根据数据库sys_t_system表判断
            var productCode = GetProductCodeFromSystem();
            // Sources are tried in a fixed order and the first non-empty code wins, so a match in
            // sys_t_system hides all the later tables.
            if (string.IsNullOrEmpty(productCode))
            {
                // 根据sys_soft_ware_auth表判断
                productCode = GetProductCodeFromSysSoftWareAuth();
            }
            if (string.IsNullOrEmpty(productCode))
            {
                // 根据SysSetting表判断
                productCode = GetProductCodeFromSysSetting();
            }
            if (string.IsNullOrEmpty(productCode))
            {
                // 根据dicttable表
                productCode = GetProductCodeFromDictTable();
            }
            if (string.IsNullOrEmpty(productCode))
            {
                // 根据t_sys_parm表判断
                productCode = GetProductCodeFromSysParm();
            }
            return productCode;
        }

        public BranchInfo GetBranchInfo()
        {
            // Takes the first row returned by this stored procedure as the BranchInfo.
            var scriptText = "kmcollection_pr_getbranchname";
            return DbContext.FirstOrDefaultByStored<BranchInfo>(ConnectionString, scriptText);
        }

        public IEnumerable<CustInfo> GetCustList()
        {
            // count(object_id(...)) is 1 when the procedure exists and 0 when object_id is null,
            // so a database without it yields null instead of a SQL error.
            var scriptText = "select count(object_id('kmcollection_pr_getcustinfo'))";
            if (DbContext.QueryScalar<int>(ConnectionString, scriptText) == 0)
            {
                return null;
            }
            scriptText = "kmcollection_pr_getcustinfo";
            return DbContext.QueryListByStored<CustInfo>(ConnectionString, scriptText);
        }

        private string GetProductCodeFromSystem()
        {
            // The object_id guard makes a database without sys_t_system return no rows; the
            // columns are aliased Key and Value to fill KeyValueObject.
            var scriptText =
                @"if object_id('sys_t_system','U') is not null
                           select sys_var_id as [Key], sys_var_value as [Value] from sys_t_system 
                           where sys_var_id = 'DataBase_Version' or sys_var_id = 'Internal_Version'";
            var kvs = DbContext.QueryList<KeyValueObject<string,string>>(ConnectionString, scriptText);
            if (QuartzHelper.IsEmpty(kvs))
            {
                return string.Empty;
            }

            var result = string.Empty;
            var databaseVersion =
                kvs.Where(kv => kv.Key == "DataBase_Version").Select(kv => kv.Value).FirstOrDefault();
            // DataBase_Version is matched first, then Internal_Version, then the two together; the
            // first non-empty result is returned.
            result = GetFromDatabaseVersion(databaseVersion);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            var internalVersion =
                kvs.Where(kv => kv.Key == "Internal_Version").Select(kv => kv.Value).FirstOrDefault();

            result = GetFromInternalVersion(internalVersion);
            if (!string.IsNullOrEmpty(result))
            {
                return result;
            }

            result = GetFromCombinedVersion(databaseVersion, internalVersion);
            return result;
        }

        /// <summary>
        /// Returns the first entry of _databaseVersions that prefixes the version, ignoring case,
        /// so list order decides overlaps. For example, "KMES.100.5" gives "kmes.100", and an
        /// unlisted or blank version gives empty.
        /// </summary>
        private string GetFromDatabaseVersion(string databaseVersion)
        {
            if (string.IsNullOrWhiteSpace(databaseVersion))
            {
                return string.Empty;
            }

            foreach (var name in _databaseVersions)
            {
                if (databaseVersion.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Same prefix rule over _internalVersions; e.g. "msgc.08.1" gives "msgc.08".
        /// </summary>
        private string GetFromInternalVersion(string internalVersion)
        {
            if (string.IsNullOrWhiteSpace(internalVersion))
            {
                return string.Empty;
            }

            foreach (var name in _internalVersions)
            {
                if (internalVersion.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    return name;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Needs both versions: the database version must start with a dictionary key, and the
        /// internal version with one of that key's entries, giving "key.entry". For example,
        /// "kmjxc.adv.x" with "9.2.1" gives "kmjxc.adv.9.2".
        /// </summary>
        private string GetFromCombinedVersion(string databaseVersion, string internalVersion)
        {
            if (string.IsNullOrWhiteSpace(databaseVersion) || string.IsNullOrWhiteSpace(internalVersion))
            {
                return string.Empty;
            }

            foreach (var name in _combinedVersions)
            {
                // A key that does not prefix the database version ends the search with empty
                // rather than trying further keys.
                if (!databaseVersion.StartsWith(name.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return string.Empty;
                }

                foreach (var second in name.Value)
                {
                    if (internalVersion.StartsWith(second, StringComparison.OrdinalIgnoreCase))
                    {
                        return name.Key + "." + second;
                    }
                }
            }

            return string.Empty;
        }

        private string GetProductCodeFromSysSoftWareAuth()
        {
            // Reads the encrypted product id and its key material; a missing table or row gives
            // null and so an empty code.
            var scriptText = @"if object_id('SysSoftWareAuth','U') is not null
                           SELECT Value,EncryKey,EncryIndex from SysSoftWareAuth where Name='ProdId'";
            var sysSoftWareAuth = DbContext.FirstOrDefault<SysSoftWareAuth>(ConnectionString, scriptText);
            if (sysSoftWareAuth == null)
            {
                return string.Empty;
            }

            // The key is normalised to eight characters before DES decryption, and a non-empty
            // result is lower-cased.
            var key = ModifyEncryKeyByIndex(sysSoftWareAuth.EncryKey, sysSoftWareAuth.EncryIndex);
            var result = EncryptHelper.DecryptDes(sysSoftWareAuth.Value, key);
            if (string.IsNullOrEmpty(result))
            {
                return string.Empty;
            }

            return result.ToLower(CultureInfo.CurrentCulture);
        }

        private static string ModifyEncryKeyByIndex(string key, int index)
        {
            string result = string.Empty;
            // Keys longer than eight characters are cut to their first eight, and shorter ones are
            // left-padded with '_'. Any non-zero index then reverses the result; e.g. "abc" with
            // index 1 becomes "cba_____".
            result = key.Length > 8 ? key.Substring(0, 8) : key.PadLeft(8, '_');
            if (index != 0)
            {
                result = new string(result.Reverse().ToArray());
            }

            return result;
        }

        private string GetProductCodeFromSysSetting()
        {
            var scriptText =
                @"IF object_id('SysSetting','U') IS NOT NULL
                          select Value from SysSetting where Id = 'Product_Type_Flag'";
            // Uses the scalar from SysSetting when the table exists, lower-cased; no table, row or
            // value gives empty.
            var value = DbContext.QueryScalar<string>(ConnectionString, scriptText);
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.ToLower(CultureInfo.CurrentCulture);
        }

        private string GetProductCodeFromDictTable()
        {
            var scriptText =
                @"IF object_id('dicttable','U') IS NOT NULL
                          select OptionName from dicttable where DictType = 'SqlType'";
            // Same pattern over dicttable's SqlType option.
            var value = DbContext.QueryScalar<string>(ConnectionString, scriptText);
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.ToLower(CultureInfo.CurrentCulture);
        }

        private string GetProductCodeFromSysParm()
        {
            var scriptText =
                @"IF object_id('t_sys_parm','U') IS NOT NULL
                          select forg_val from t_sys_parm where fno = 'DataBase_Version'";
            var value = DbContext.QueryScalar<string>(ConnectionString, scriptText);

            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Only values starting with kmjxc.kerpyd, in any case, are recognised, and they map to
            // that fixed lower-case code.
            if (value.StartsWith("kmjxc.kerpyd", StringComparison.OrdinalIgnoreCase))
            {
                return "kmjxc.kerpyd";
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// Row shape for the SysSoftWareAuth query; its property names match the selected columns
    /// Value, EncryKey and EncryIndex.
    /// </summary>
    public class SysSoftWareAuth
    {
        public string Value { get; set; }
        public string EncryKey { get; set; }
        public int EncryIndex { get; set; }
    }
}
