/*
 * Queries by stored name into a DataPackage, optionally with a page size and one or two start
 * breakpoints, plus a SQL test query.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Uploads.Db
{
    public interface IStoredQueryRepository
    {
        DataPackage Query(string storedName);

        DataPackage Query(string storedName, int size, object startBreakPoint);

        DataPackage Query(string storedName, int size, object startBreakPoint, object startBreakPointDel);

        IList<object> UploadTestData(string sql);
    }
}
