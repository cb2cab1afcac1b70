/*
 * Loads database connection strings and refreshes database information, each reporting success.
 */
namespace vallanor.collect.plugins.domain.init.Db
{
    public interface IDbConfigSyncService
    {
        bool LoadConnectionStrings();

        bool UpdateDbInfos();
    }
}
