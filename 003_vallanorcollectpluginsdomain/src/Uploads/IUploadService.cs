using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Uploads
{
    public interface IUploadService
    {
        BreakPoint QueryBreakPoint(string scriptName, string databaseKey);

        string GetFileMd5(string fileName);

        long QueryFileBreakPoint(string api, FileBreakPoint breakPoint);

        bool Upload(ScriptInfo script, BreakPoint breakPoint, out int count);

        bool UpdateBreakPoint(BreakPoint breakPoint);

        bool DeleteBreakPoint(string scriptName, string databaseKey);

        IList<object> UploadTestData(string databaseKey, string sql);
    }
}
