/*
 * Reads and updates script breakpoints, queries a file breakpoint from an API, computes a file MD5
 * and runs SQL test uploads.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Uploads
{
    public interface IUploadService
    {
        BreakPoint QueryBreakPoint(string scriptName, string databaseKey);

        string GetFileMd5(string fileName);

        long QueryFileBreakPoint(string api, FileBreakPoint breakPoint);

        bool UpdateBreakPoint(BreakPoint breakPoint);

        IList<object> UploadTestData(string databaseKey, string sql);
    }
}
