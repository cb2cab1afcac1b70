using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace vallanor.collect.plugins.core.Persistence
{
    /// <summary>
    /// ADO.NET 数据访问（经 DbProviderFactories）
    /// </summary>
    public class DbContext
    {
        private readonly DbProviderFactory _factory;

        public DbContext(DbProvider dbProvider)
        {
            if (dbProvider != DbProvider.SqlServer) throw new NotSupportedException(dbProvider.ToString());
            // Mono always serves its own SqlClient under this name: a setting may name another provider.
            _factory = DbProviderFactories.GetFactory(System.Configuration.ConfigurationManager.AppSettings["SqlClientInvariant"] ?? "System.Data.SqlClient");
        }

        public IDataParameter CreateParameter(string name, object value, int size, ParameterDirection direction)
        {
            var parameter = _factory.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            parameter.Size = size;
            parameter.Direction = direction;
            return parameter;
        }

        public int Execute(string connectionString, string sql)
        {
            return Run(connectionString, sql, CommandType.Text, null, cmd => cmd.ExecuteNonQuery());
        }

        public T QueryScalar<T>(string connectionString, string sql)
        {
            var value = Run(connectionString, sql, CommandType.Text, null, cmd => cmd.ExecuteScalar());
            if (value == null || value == DBNull.Value) return default(T);
            return (T)Convert.ChangeType(value, typeof(T));
        }

        public T FirstOrDefault<T>(string connectionString, string sql) where T : new()
        {
            return QueryList<T>(connectionString, sql).FirstOrDefault();
        }

        public IList<T> QueryList<T>(string connectionString, string sql) where T : new()
        {
            return Run(connectionString, sql, CommandType.Text, null, cmd => Map<T>(ReadSets(cmd).FirstOrDefault()));
        }

        public T FirstOrDefaultByStored<T>(string connectionString, string storedName) where T : new()
        {
            return QueryListByStored<T>(connectionString, storedName).FirstOrDefault();
        }

        public IList<T> QueryListByStored<T>(string connectionString, string storedName) where T : new()
        {
            return Run(connectionString, storedName, CommandType.StoredProcedure, null, cmd => Map<T>(ReadSets(cmd).FirstOrDefault()));
        }

        /// <summary>
        /// 执行存储过程，返回全部结果集；每个结果集为行列表，每行为 列名→值 的字典。输出参数在读完后可取。
        /// </summary>
        public IList<object> QueryMultipleByStored(string connectionString, string storedName, IDataParameter[] parameters = null)
        {
            return Run(connectionString, storedName, CommandType.StoredProcedure, parameters, ReadSets);
        }

        public IList<object> QueryMultipleBySql(string connectionString, string sql)
        {
            return Run(connectionString, sql, CommandType.Text, null, ReadSets);
        }

        private TResult Run<TResult>(string connectionString, string text, CommandType type, IDataParameter[] parameters, Func<DbCommand, TResult> action)
        {
            using (var connection = _factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = text;
                    command.CommandType = type;
                    if (parameters != null)
                    {
                        foreach (var parameter in parameters) command.Parameters.Add(parameter);
                    }
                    try
                    {
                        return action(command);
                    }
                    finally
                    {
                        command.Parameters.Clear();
                    }
                }
            }
        }

        private static IList<object> ReadSets(DbCommand command)
        {
            var sets = new List<object>();
            using (var reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var rows = new List<object>();
                    while (reader.Read())
                    {
                        IDictionary<string, object> row = new Dictionary<string, object>();
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            var value = reader.GetValue(i);
                            row[reader.GetName(i)] = value == DBNull.Value ? null : value;
                        }
                        rows.Add(row);
                    }
                    sets.Add(rows);
                } while (reader.NextResult());
            }
            return sets;
        }

        private static IList<T> Map<T>(object set) where T : new()
        {
            var result = new List<T>();
            if (!(set is IList<object> rows)) return result;
            var properties = typeof(T).GetProperties().Where(p => p.CanWrite).ToList();
            foreach (IDictionary<string, object> row in rows)
            {
                var item = new T();
                foreach (var column in row)
                {
                    var property = properties.FirstOrDefault(p => string.Equals(p.Name, column.Key, StringComparison.OrdinalIgnoreCase));
                    if (property == null || column.Value == null) continue;
                    property.SetValue(item, Convert.ChangeType(column.Value, property.PropertyType));
                }
                result.Add(item);
            }
            return result;
        }
    }
}
