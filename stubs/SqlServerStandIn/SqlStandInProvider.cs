// Stand-in for SQL Server's ADO.NET provider (System.Data.SqlClient): a DbProviderFactory over SQLite
// (Mono.Data.Sqlite). The stand-in run registers it in the exe.config under the invariant name
// "SqlServerStandIn", named by the setting SqlClientInvariant (see StandIn.exe.config: Mono ignores a config
// entry under "System.Data.SqlClient"). The T-SQL subset it runs is listed in TSqlRunner.cs.
//
// Connection strings stay in SQL Server form ("Data Source=127.0.0.1;Initial Catalog=kmpos1;User ID=sa;
// Password=..."): each catalog is one SQLite file <data dir>/<catalog>.db (appSetting SqlStandIn.DataDir,
// default "sqlstandin"; relative to the program folder). A new file is seeded on first open from <seed dir>/*.sql
// (every database) and then <seed dir>/<catalog>/*.sql (appSetting SqlStandIn.SeedDir, default "seed";
// relative to this assembly's folder); seed files are split into batches at lines holding only GO.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlStandInFactory : DbProviderFactory
    {
        public static readonly SqlStandInFactory Instance = new SqlStandInFactory();

        public override DbConnection CreateConnection() => new SqlStandInConnection();
        public override DbCommand CreateCommand() => new SqlStandInCommand();
        public override DbParameter CreateParameter() => new SqlStandInParameter();
        public override DbConnectionStringBuilder CreateConnectionStringBuilder() => new System.Data.SqlClient.SqlConnectionStringBuilder();
    }

    public sealed class SqlStandInConnection : DbConnection
    {
        private static readonly object SeedLock = new object();
        private string _connectionString = "";

        internal SqliteConnection Inner { get; private set; }

        public override string ConnectionString { get => _connectionString; set => _connectionString = value ?? ""; }
        public override string Database => Part("Initial Catalog", "Database") ?? "master";
        public override string DataSource => Part("Data Source", "Server") ?? "";
        /// <summary>
        /// A fixed version string; SqlConnection reports the server's actual version and throws
        /// while the connection is closed.
        /// </summary>
        public override string ServerVersion => "10.50.1600";
        public override ConnectionState State => Inner?.State ?? ConnectionState.Closed;
        protected override DbProviderFactory DbProviderFactory => SqlStandInFactory.Instance;

        private string Part(params string[] keys)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = _connectionString };
            return keys.Where(builder.ContainsKey).Select(k => builder[k]?.ToString()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        }

        public override void Open()
        {
            // A second Open on an already open connection returns quietly here, where
            // SqlConnection throws InvalidOperationException.
            if (Inner != null) return;
            var settings = ConfigurationManager.AppSettings;
            var dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, settings["SqlStandIn.DataDir"] ?? "sqlstandin");
            var catalog = Regex.Replace(Database, @"[^\w\-\.]", "_");
            var file = Path.Combine(dataDir, catalog + ".db");
            lock (SeedLock)
            {
                Directory.CreateDirectory(dataDir);
                bool fresh = !File.Exists(file);
                var db = new SqliteConnection($"Data Source={file};Default Timeout=30");
                db.Open();
                if (fresh)
                {
                    try { Seed(db, catalog, Path.Combine(Path.GetDirectoryName(typeof(SqlStandInConnection).Assembly.Location), settings["SqlStandIn.SeedDir"] ?? "seed")); }
                    catch
                    {
                        db.Dispose();
                        File.Delete(file);
                        throw;
                    }
                }
                Inner = db;
            }
        }

        private static void Seed(SqliteConnection db, string catalog, string seedDir)
        {
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = @"create table __procs (name text primary key collate nocase, body text not null);
                    create view sysobjects as
                      select name as id, name, case type when 'table' then 'U' when 'view' then 'V' when 'trigger' then 'TR' else upper(type) end as xtype,
                             case type when 'table' then 'U' when 'view' then 'V' when 'trigger' then 'TR' else upper(type) end as type from sqlite_master
                      union all select name, name, 'P', 'P' from __procs;";
                cmd.ExecuteNonQuery();
            }
            var files = new List<string>();
            if (Directory.Exists(seedDir))
            {
                files.AddRange(Directory.GetFiles(seedDir, "*.sql").OrderBy(f => f, StringComparer.Ordinal));
                var own = Directory.GetDirectories(seedDir).FirstOrDefault(d => string.Equals(Path.GetFileName(d), catalog, StringComparison.OrdinalIgnoreCase));
                if (own != null) files.AddRange(Directory.GetFiles(own, "*.sql").OrderBy(f => f, StringComparer.Ordinal));
            }
            foreach (var f in files)
                foreach (var batch in Regex.Split(File.ReadAllText(f), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim().Length > 0) new TSqlRunner(db).Batch(batch, null);
        }

        public override void Close()
        {
            Inner?.Dispose();
            Inner = null;
        }

        /// <summary>
        /// This always throws in this stub, while SqlConnection.ChangeDatabase switches the open
        /// connection to another database.
        /// </summary>
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        /// <summary>
        /// The isolation level is ignored, so every transaction runs with SQLite's default
        /// behaviour, where SqlConnection sets the level asked for.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction();
        protected override DbCommand CreateDbCommand() => new SqlStandInCommand { Connection = this };
    }

    public sealed class SqlStandInCommand : DbCommand
    {
        private readonly SqlStandInParameterCollection _parameters = new SqlStandInParameterCollection();

        public override string CommandText { get; set; } = "";
        /// <summary>
        /// This value is stored but never applied, so no statement is stopped after this many
        /// seconds, unlike SqlCommand.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public override bool DesignTimeVisible { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => _parameters;
        /// <summary>
        /// The transaction set here is never read, so statements run inside whatever transaction
        /// the SQLite connection has. SqlCommand throws if this is missing while its connection has
        /// a pending transaction.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Cancel and Prepare do nothing in this stub, while SqlCommand.Cancel tries to stop a
        /// running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlStandInParameter();

        public override int ExecuteNonQuery() => Run().Affected;

        public override object ExecuteScalar()
        {
            var table = Run().Results.FirstOrDefault();
            return table != null && table.Rows.Count > 0 && table.Columns.Count > 0 ? table.Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            var results = Run().Results;
            if (results.Count == 0) results.Add(new DataTable());
            // Every result set is already read, so CloseConnection can close the connection right away.
            if ((behavior & CommandBehavior.CloseConnection) != 0) Connection.Close();
            return new DataTableReader(results.ToArray());
        }

        /// <summary>Runs the whole batch or procedure at once; OUTPUT parameters are set before any reader is read.</summary>
        private TSqlRunner Run()
        {
            var inner = (Connection as SqlStandInConnection)?.Inner ?? throw new InvalidOperationException("The command needs an open SqlStandInConnection.");
            var runner = new TSqlRunner(inner);
            var args = TSqlRunner.NewVars();
            foreach (DbParameter p in _parameters)
                args[p.ParameterName.TrimStart('@')] = p.Direction == ParameterDirection.Output || p.Value is DBNull ? null : p.Value;
            // Values are copied back into Output, InputOutput and ReturnValue parameters only for
            // procedure calls; Text commands leave them as they were, unlike SqlClient. A
            // ReturnValue parameter is matched by name against the procedure's variables, so it
            // gets DBNull rather than the RETURN status.
            if (CommandType == CommandType.StoredProcedure)
            {
                var vars = runner.Call(CommandText.Trim(), args);
                foreach (DbParameter p in _parameters)
                    if (p.Direction != ParameterDirection.Input)
                        p.Value = vars.TryGetValue(p.ParameterName.TrimStart('@'), out var v) && v != null ? v : DBNull.Value;
            }
            else
            {
                runner.Batch(CommandText, args);
            }
            return runner;
        }
    }

    public sealed class SqlStandInParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.String;
    }

    public sealed class SqlStandInParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> _items = new List<DbParameter>();

        public override int Count => _items.Count;
        public override object SyncRoot => _items;
        public override int Add(object value) { _items.Add((DbParameter)value); return _items.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => _items.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string name) => _items[IndexOf(name)];
        public override int IndexOf(object value) => _items.IndexOf((DbParameter)value);
        public override int IndexOf(string name) => _items.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => _items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => _items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => _items.RemoveAt(index);
        public override void RemoveAt(string name) => _items.RemoveAt(IndexOf(name));
        protected override void SetParameter(int index, DbParameter value) => _items[index] = value;
        protected override void SetParameter(string name, DbParameter value) => _items[IndexOf(name)] = value;
    }
}
