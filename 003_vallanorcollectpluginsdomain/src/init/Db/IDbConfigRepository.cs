/*
 * Per-database configuration access: parses a connection string, initializes, reads and writes
 * config keys, and reads the product code, branch and customer list.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.init.Db
{
    public interface IDbConfigRepository
    {
        void AnalysisConnectionString(DbConnectionString connectionString);

        void InitDbConfig();

        string GetConfig(string key);

        bool AddConfig(string key, string value, int type);

        bool UpdateConfig(string key, string value);

        string GetProductCode();

        BranchInfo GetBranchInfo();

        IEnumerable<CustInfo> GetCustList();
    }
}
