/*
 * Checks and loads the client configuration for a database connection config, and fetches new
 * version information.
 */
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.init
{
    public interface IClientConfigSyncService
    {
        bool LoadClientConfig(DbConnectionStringConfig dbconfig);

        DbConnectionStringConfig CheckConfig();

        VersionInfo GetNewVersion();
    }
}
