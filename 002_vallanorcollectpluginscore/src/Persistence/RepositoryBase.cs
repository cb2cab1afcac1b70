namespace vallanor.collect.plugins.core.Persistence
{
    /// <summary>
    /// 仓储基类
    /// </summary>
    public abstract class RepositoryBase
    {
        protected RepositoryBase(string connectionString, DbProvider dbProvider)
        {
            ConnectionString = connectionString;
            DbContext = new DbContext(dbProvider);
        }

        public string ConnectionString { get; }

        public DbContext DbContext { get; }
    }
}
