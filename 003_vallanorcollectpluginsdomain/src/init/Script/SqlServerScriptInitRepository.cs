/*
 * Runs script text and drop statements against one SQL Server connection for the script
 * initializer.
 */
using System;
using System.Text.RegularExpressions;
using vallanor.collect.plugins.core.Persistence;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.init.Script {
	public class SqlServerScriptInitRepository : RepositoryBase, IScriptInitRepository {
		/// <summary>
		/// Accepts dotted names whose parts are either bracketed or made of word characters, e.g.
		/// dbo.[My Proc]; any other name makes the drop methods return without running SQL.
		/// </summary>
		private static readonly Regex ObjectNamePattern = new Regex(@"^(\[[^\]]+\]|\w+)(\.(\[[^\]]+\]|\w+))*$");

		public SqlServerScriptInitRepository(string connectionString)
            : base(connectionString, DbProvider.SqlServer) {

        }
        public void DropProcedure(string procedureName) {
			if (procedureName == null || !ObjectNamePattern.IsMatch(procedureName)) {
				return;
			}
			// object_id with type P checks that the procedure exists first, so dropping a missing
			// one does nothing.
			var sql = $"if object_id('{procedureName.Replace("'", "''")}','P') is not null drop proc {procedureName};";
			DbContext.Execute(ConnectionString, sql);
		}

		public void DropTrigger(string triggerName) {
			if (triggerName == null || !ObjectNamePattern.IsMatch(triggerName)) {
				return;
			}
			var sql = $"if object_id('{triggerName.Replace("'", "''")}','TR') is not null drop trigger {triggerName}";
			DbContext.Execute(ConnectionString, sql);
		}

		public void InitScript(string script) {
			 DbContext.Execute(ConnectionString, script);
		}
	}
}
