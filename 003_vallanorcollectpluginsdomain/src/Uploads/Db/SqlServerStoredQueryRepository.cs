/*
 * Runs SQL Server stored procedures and wraps their result sets in a DataPackage, in three modes:
 * a full read, a paged read driven by one breakpoint, and a paged read driven by a master and a
 * delete breakpoint. The paged forms pass the page size and starting breakpoints as input
 * parameters and read the procedure's end breakpoints back from output parameters. A package is
 * flagged finished when the breakpoints returned match the ones sent in, meaning the procedure did
 * not move forward.
 */
using System.Data;
using System.Collections.Generic;
using vallanor.collect.plugins.core.Persistence;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Uploads.Db {
	public class SqlServerStoredQueryRepository : RepositoryBase, IStoredQueryRepository {
		public SqlServerStoredQueryRepository(string connectionString)
			: base(connectionString, DbProvider.SqlServer) {

		}

		public DataPackage Query(string storedName) {
			// Full mode has no paging state, so one call covers everything and IsFinished is set
			// at once.
			return new DataPackage(DbContext.QueryMultipleByStored(ConnectionString, storedName), CollectionModelType.Full) { IsFinished = true };
		}

		public DataPackage Query(string storedName, int size, object startBreakPoint) {
			// A null breakpoint becomes 0, so the first page starts from 0 and the later ToString
			// comparisons have a value to work with.
			startBreakPoint = startBreakPoint ?? 0;

			var sqlParams = new[] {
				DbContext.CreateParameter("@size", size, 4,ParameterDirection.Input),
				DbContext.CreateParameter("@start_breakpoint", startBreakPoint,50,ParameterDirection.Input),
				DbContext.CreateParameter("@end_breakpoint", "0",50, ParameterDirection.Output)
			};

			var dataPackage = new DataPackage(DbContext.QueryMultipleByStored(ConnectionString, storedName, sqlParams), CollectionModelType.IncrementForOneBreakpoint) {
				BreakPointForMaster = sqlParams[2].Value,
			};

			// A null, empty or "0" output falls back to the start value, so the stored breakpoint
			// is not reset to zero; e.g. start 500 with output "0" keeps 500.
			if (dataPackage.BreakPointForMaster == null || string.IsNullOrEmpty(dataPackage.BreakPointForMaster.ToString()) || dataPackage.BreakPointForMaster.ToString() == "0") {
				dataPackage.BreakPointForMaster = startBreakPoint;
			}
			// Compared as strings: start 500 with output 800 gives false, so another page is
			// needed, while output 500 or a fallen-back 500 gives true.
			dataPackage.IsFinished = dataPackage.BreakPointForMaster.ToString() == startBreakPoint.ToString();
			return dataPackage;
		}

		public DataPackage Query(string storedName, int size, object startBreakPoint, object startBreakPointDel) {
			startBreakPoint = startBreakPoint ?? 0;
			startBreakPointDel = startBreakPointDel ?? 0;
			var sqlParams = new[] {
				DbContext.CreateParameter("@size", size, 4,ParameterDirection.Input),
				DbContext.CreateParameter("@start_breakpoint", startBreakPoint,50,ParameterDirection.Input),
				DbContext.CreateParameter("@start_breakpoint_del", startBreakPointDel,50,ParameterDirection.Input),
				DbContext.CreateParameter("@end_breakpoint", "0",50, ParameterDirection.Output),
				DbContext.CreateParameter("@end_breakpoint_del", "0",50,ParameterDirection.Output)
			};
			var dataPackage = new DataPackage(DbContext.QueryMultipleByStored(ConnectionString, storedName, sqlParams), CollectionModelType.IncrementForTwoBreakpoint) {
				BreakPointForMaster = sqlParams[3].Value,
				BreakPointForDelete = sqlParams[4].Value
			};

			if (dataPackage.BreakPointForMaster == null || string.IsNullOrEmpty(dataPackage.BreakPointForMaster.ToString()) || dataPackage.BreakPointForMaster.ToString() == "0") {
				dataPackage.BreakPointForMaster = startBreakPoint;
			}
			if (dataPackage.BreakPointForDelete == null || string.IsNullOrEmpty(dataPackage.BreakPointForDelete.ToString()) || dataPackage.BreakPointForDelete.ToString() == "0") {
				dataPackage.BreakPointForDelete = startBreakPointDel;
			}
			// Both breakpoints must be unchanged for the two-breakpoint read to count as finished;
			// if either moved, another call is needed.
			dataPackage.IsFinished = dataPackage.BreakPointForMaster.ToString() == startBreakPoint.ToString()
				 && dataPackage.BreakPointForDelete.ToString() == startBreakPointDel.ToString();
			return dataPackage;
		}

		public IList<object> UploadTestData(string sql) {
			return DbContext.QueryMultipleBySql(ConnectionString, sql);
		}
	}
}
