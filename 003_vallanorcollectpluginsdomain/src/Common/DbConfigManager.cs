/*
 * Reads and writes the client's database connection settings as XML in kemaimsg/db.xml under the
 * application base directory.
 */
using System;
using System.IO;
using vallanor.collect.plugins.core.Helper;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 客户端数据库连接配置信息
    /// </summary>
    public class DbConfigManager : BaseSingleton<DbConfigManager>
    {
        private readonly string _dbInfoConfigFileName;

        protected DbConfigManager()
        {
            // Relative to the app's base directory, not the working directory.
            var dirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kemaimsg");
            _dbInfoConfigFileName = Path.Combine(dirPath, "db.xml");
        }

        public DbConnectionStringConfig Load()
        {
            var dbConnectionStrings = XmlHelper.DeserializeFromFile<DbConnectionStringConfig>(_dbInfoConfigFileName);
            // Gives an empty config instead of null when the helper returns nothing.
            return dbConnectionStrings ?? new DbConnectionStringConfig();
        }

        public void Save(DbConnectionStringConfig connectionStringConfig)
        {
            // A null config is ignored, so the existing file stays as it is.
            if (connectionStringConfig == null)
            {
                return;
            }

            XmlHelper.Serialize2File(connectionStringConfig, _dbInfoConfigFileName);
        }
    }
}
