/*
 * Queries a script's data for a database by model, limit and breakpoint; also runs SQL test
 * queries.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Uploads.Db
{
    public interface IStoredQueryService
    {
        DataPackage Query(string scriptName, string databaseKey, int modelId, int limitSize, BreakPoint breakPoint);

        IList<object> UploadTestData(string databaseKey, string sql);
    }
}
