/*
 * Exports a script's data to files through Export or Export2, reporting a row count, and lists or
 * deletes pending upload caches.
 */
using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Uploads
{
    public interface IFileExportService
    {
        bool Export(ScriptInfo script, BreakPoint breakPoint, ScriptMonitor scriptMonitor, out int count);

        bool Export2(ScriptInfo script, BreakPoint breakPoint, ScriptMonitor scriptMonitor, out int count);

        IEnumerable<FileUploadCache> GetAllUploadCaches();

        void DeleteUploadCache(FileUploadCache uploadCache);
    }
}
