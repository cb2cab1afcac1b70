/*
 * Runs collection stored procedures on SQL Server and reads back where the next batch should
 * start. Each overload builds a parameter array, runs the procedure through DbContext, then copies
 * the output parameter values into a DataResult that DealService writes into the BreakPoint.
 */
using System.Data;
using System.Data.SqlClient;
using vallanor.collect.plugins.core.Persistence;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.deal
{
    public class SqlServerDealRepository : RepositoryBase, IDealRepository
    {
        public SqlServerDealRepository(string connectionString) : base(connectionString, DbProvider.MsSql)
        {
        }

        public DataResult Query(string storedName)
        {
            // Runs the procedure with no parameters and returns a DataResult whose positions are
            // both null.
            DbContext.QueryMultipleByStored(ConnectionString, storedName);
            return new DataResult();
        }

        public DataResult Query(string storedName, int size, object startBreakPoint)
        {
            // A missing start position is sent as 0; the output is seeded with "0", and both
            // positions are sized 50.
            startBreakPoint = startBreakPoint ?? 0;
            IDataParameter[] parameters =
            {
                DbContext.CreateParameter("@size", size, 4, ParameterDirection.Input),
                DbContext.CreateParameter("@start_breakpoint", startBreakPoint, 50, ParameterDirection.Input),
                DbContext.CreateParameter("@end_breakpoint", "0", 50, ParameterDirection.Output)
            };
            DbContext.QueryMultipleByStored(ConnectionString, storedName, parameters);

            // Outputs are read by array index after the call, so index 2 must stay the
            // @end_breakpoint entry if the array is reordered.
            var result = new DataResult()
            {
                BreakPointForMaster = parameters[2].Value
            };
            // When the procedure leaves the output null, empty or "0", the start position is
            // returned instead, so the stored breakpoint stays where it was; e.g. start 1200 with
            // output "" yields 1200.
            if (result.BreakPointForMaster == null ||
                string.IsNullOrEmpty(result.BreakPointForMaster.ToString()) ||
                result.BreakPointForMaster.ToString() == "0")
            {
                result.BreakPointForMaster = startBreakPoint;
            }
            return result;
        }

        public DataResult Query(string storedName, int size, object startBreakPoint, object startBreakPointDel)
        {
            startBreakPoint = startBreakPoint ?? 0;
            startBreakPointDel = startBreakPointDel ?? 0;
            IDataParameter[] parameters =
            {
                DbContext.CreateParameter("@size", size, 4, ParameterDirection.Input),
                DbContext.CreateParameter("@start_breakpoint", startBreakPoint, 50, ParameterDirection.Input),
                DbContext.CreateParameter("@start_breakpoint_del", startBreakPointDel, 50, ParameterDirection.Input),
                DbContext.CreateParameter("@end_breakpoint", "0", 50, ParameterDirection.Output),
                DbContext.CreateParameter("@end_breakpoint_del", "0", 50, ParameterDirection.Output)
            };
            DbContext.QueryMultipleByStored(ConnectionString, storedName, parameters);

            // Indexes 3 and 4 are the two output parameters; each falls back to its own start
            // value independently, as in the single-position overload.
            var result = new DataResult()
            {
                BreakPointForMaster = parameters[3].Value,
                BreakPointForDelete = parameters[4].Value
            };

            if (result.BreakPointForMaster == null ||
                string.IsNullOrEmpty(result.BreakPointForMaster.ToString()) ||
                result.BreakPointForMaster.ToString() == "0")
            {
                result.BreakPointForMaster = startBreakPoint;
            }

            if (result.BreakPointForDelete == null ||
                string.IsNullOrEmpty(result.BreakPointForDelete.ToString()) ||
                result.BreakPointForDelete.ToString() == "0")
            {
                result.BreakPointForDelete = startBreakPointDel;
            }

            return result;
        }
    }
}
