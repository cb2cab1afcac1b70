/*
 * Turns stored-query results for a script into zipped upload files and keeps a persisted list of
 * files still waiting to be uploaded. Export runs one query and writes one file. Export2 keeps
 * pulling pages into a file until the file reaches Constant.FileLimit bytes, then starts another
 * file. Both serialize each page with the serializer picked by GetDataSerializer, write it to a
 * temp file, zip it and delete the unzipped file. The zip is recorded as a FileUploadCache entry.
 * Those entries live in one static list guarded by one lock, and the whole list is rewritten to
 * the cache file on every save or delete.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.Uploads.Db;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace vallanor.collect.plugins.domain.Uploads
{
    /// <summary>
    /// Export and Export2 move the breakpoint forward through the stored query and set its Status
    /// and TotalRecords. The zips they leave behind are meant to be consumed through
    /// GetAllUploadCaches and DeleteUploadCache.
    /// </summary>
    public class FileExportService : IFileExportService
    {
        /// <summary>
        /// Work folder under the application base directory; each database key gets its own
        /// subfolder for its temporary and zip files.
        /// </summary>
        private readonly string _tempFolder;
        private readonly string _cachePath;
        private readonly IStoredQueryService _storedQueryService;
        private readonly IUploadService _uploadService;

        public FileExportService()
        {
            _uploadService = new UploadService();
            _storedQueryService = new StoredQueryService();

            _tempFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
            // JSON file that mirrors the static upload-cache list, so pending zips survive a
            // restart.
            _cachePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kemaimsg", "fileupload.cache");

            //缓存
            InitUploadCaches();
        }

        #region 导出文件

        /// <summary>
        /// 导出文件
        /// </summary>
        /// <param name="script"></param>
        /// <param name="breakPoint"></param>
        /// <returns></returns>
        public bool Export(ScriptInfo script, BreakPoint breakPoint, ScriptMonitor scriptMonitor, out int count)
        {
            // Export makes a single query with script.LimitSize and the current breakpoint, and
            // writes it as pack 1 of 1. It returns false on bad input, an unknown database key, an
            // empty product code, a failed serialization or zero rows.
            var watch = new Stopwatch();
            count = 0;
            // The database key must be registered in GlobalEnvironment.Dbs, because the product
            // code read on the next line comes from that entry.
            if (script == null || breakPoint == null || !GlobalEnvironment.Dbs.ContainsKey(script.DatabaseKey))
            {
                return false;
            }

            var productCode = GlobalEnvironment.Dbs[script.DatabaseKey].ProductCode;
            if (string.IsNullOrEmpty(productCode))
            {
                return false;
            }

            // A "CSV" format maps to no serializer, so the export stops here with false. Any
            // format other than JSON or CSV falls back to JSON.
            var dataSerialize = GetDataSerializer(script.FileFormat);
            if (dataSerialize == null)
            {
                return false;
            }

            // Millisecond Unix timestamp that goes into every file name of this run, so files from
            // separate runs of the same script do not collide.
            var fileSuffix = DateTimeHelper.ToUnixTimeStamp(DateTime.Now, "ms").ToString();

            // Result sets are ordered by Index because JsonDataSerializer pairs the i-th dataset
            // with the i-th result list by position.
            var resultDatasets = script.ResultDataSets.OrderBy(d => d.Index);
            var totalIndex = 0;
            long totalSize = 0;
            object masterIdV = null, deleteIdV = null, masterIdValue = null, deleteIdValue = null;
            // One batch number per run; the "N" format gives 32 hex digits without hyphens, and it
            // is stored in the pack metadata.
            string batchNo = Guid.NewGuid().ToString("N");
            var uploadCaches = new List<FileUploadCache>();
            var index = 0;
            // totalIndex is always 1 here, so the names end in "_1". For script "orders" with
            // suffix S and format "json" the files are temp/<key>/orders_S_1.json and
            // orders_S_1.zip.
            totalIndex++;
            var jsonFileName = Path.Combine(_tempFolder, script.DatabaseKey,
                string.Format("{0}_{1}_{2}.{3}", script.ScriptName, fileSuffix, totalIndex, script.FileFormat));
            var zipFileName = Path.Combine(_tempFolder, script.DatabaseKey, string.Format("{0}_{1}_{2}.zip", script.ScriptName, fileSuffix, totalIndex));
            // Creates the database-key subfolder if needed before the StreamWriter opens the file.
            FileHelper.CheckOrCreateDirectory(jsonFileName);

            try
            {
                using (var sw = new StreamWriter(jsonFileName, false, Encoding.UTF8))
                {
                    var jsonStr = string.Empty;
                    // Breakpoint values are read before and after the query, so the log line shows
                    // any change the query made to the master and delete positions.
                    masterIdV = breakPoint[BreakPoint.BreakPointForMaster];
                    deleteIdV = breakPoint[BreakPoint.BreakPointForDelete];
                    var start = DateTime.Now;
                    watch.Restart();
                    var data = _storedQueryService.Query(script.ScriptName, script.DatabaseKey, script.ModelId, script.LimitSize, breakPoint);
                    watch.Stop();
                    var end = DateTime.Now;
                    masterIdValue = breakPoint[BreakPoint.BreakPointForMaster];
                    deleteIdValue = breakPoint[BreakPoint.BreakPointForDelete];
                    LoggerManager.Instance.Info(string.Format("【执行过程】{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}", script.DatabaseKey, script.ScriptName, masterIdV, deleteIdV, masterIdValue, deleteIdValue, data.Count, start, end, (end - start).TotalMilliseconds));
                    scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 2, DateTime.Now,
                        watch.ElapsedMilliseconds, $"执行过程,耗时:{watch.ElapsedMilliseconds}ms,条数:{data.Count}", data.Count.ToString(), "", ""));
                    if (data == null)
                    {
                        return false;
                    }
                    // The serialized object is turned into one JSON string, and that string
                    // becomes one line of the temp file.
                    jsonStr = JsonHelper.ToJsonString(dataSerialize.Serialize(data.Datas, resultDatasets));
                    if (string.IsNullOrEmpty(jsonStr))
                    {
                        return false;
                    }

                    // Empty pages are neither written nor counted, so index and totalSize stay 0
                    // and no zip is made.
                    if (data.Count > 0)
                    {
                        index += data.Count;
                        // totalSize counts UTF-8 bytes of the JSON text without the line break
                        // WriteLine adds.
                        totalSize += Encoding.UTF8.GetByteCount(jsonStr);
                        sw.WriteLine(jsonStr);
                    }
                    if (totalSize > 0)
                    {
                        LoggerManager.Instance.Info(
                            string.Format("【{0}】中共有数据【{1}】条,大小为【{2}】KB。", jsonFileName, index, totalSize));
                    }
                }


                // A zip and a cache entry are produced only when some rows were written.
                if (totalSize > 0)
                {
                    //打zip压缩包
                    var start = DateTime.Now;
                    watch.Restart();
                    ZipHelper.ZipFile(zipFileName, jsonFileName);
                    watch.Stop();
                    var end = DateTime.Now;
                    LoggerManager.Instance.Info(
                        string.Format("【压缩zip】{0},{1},{2},{3},{4},{5},{6},{7}", script.DatabaseKey, script.ScriptName, $"{script.ScriptName}_{fileSuffix}_{totalIndex}.zip", index, totalSize, start, end, (end - start).TotalMilliseconds));
                    scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 4, DateTime.Now,
                        watch.ElapsedMilliseconds, $"压缩zip,耗时:{watch.ElapsedMilliseconds}ms,数据条数:{index}", index.ToString(), totalSize.ToString(), ""));
                    var uploadCache = new FileUploadCache
                    {
                        BusinessType = script.BusinessType,
                        DatabaseKey = script.DatabaseKey,
                        FileName = zipFileName,
                        IsLastPack = totalIndex.ToString() + "/" + totalIndex.ToString(),
                        ResultDatasetName =
                            string.IsNullOrEmpty(script.ResultDataSetName) ? script.ScriptName : script.ResultDataSetName,
                        ScriptName = script.ScriptName,
                        ProductCode = productCode,
                        CreateTime = DateTime.Now,
                        //元数据
                        WrapMetaInfo = new WrapMetaInfo
                        {
                            count = index,
                            index = totalIndex,
                            total = index,
                            fileCount = totalIndex,
                            batchNo = batchNo
                        }
                    };
                    // Persists the entry at once, which rewrites the cache file.
                    SaveUploadCache(uploadCache);
                }


                // The unzipped file is removed on success and, in the catch, before rethrowing.
                // The zip stays on disk until DeleteUploadCache removes it.
                File.Delete(jsonFileName);
            }
            catch (Exception)
            {
                File.Delete(jsonFileName);
                throw;
            }

            // TotalRecords is set only while it is still unset (0 or less), so a later run keeps
            // the first count.
            if (breakPoint.TotalRecords <= 0 && index > 0)
            {
                breakPoint.TotalRecords = index;
            }
            count = index;
            // No rows means false even though the breakpoint may have been passed through the
            // query.
            if (index <= 0)
            {
                return false;
            }
            // Status 2 marks a one-time script, 1 any other script.
            breakPoint.Status = script.OnlyOneTime ? 2 : 1;
            return true;
        }

        public bool Export2(ScriptInfo script, BreakPoint breakPoint, ScriptMonitor scriptMonitor, out int count)
        {
            // Export2 is the multi-file form of Export. Each outer pass fills one file with as
            // many pages as fit under Constant.FileLimit, and the packs are numbered and saved
            // only after all files exist.
            var watch = new Stopwatch();
            count = 0;
            if (script == null || breakPoint == null || !GlobalEnvironment.Dbs.ContainsKey(script.DatabaseKey))
            {
                return false;
            }

            var productCode = GlobalEnvironment.Dbs[script.DatabaseKey].ProductCode;
            if (string.IsNullOrEmpty(productCode))
            {
                return false;
            }

            var dataSerialize = GetDataSerializer(script.FileFormat);
            if (dataSerialize == null)
            {
                return false;
            }

            var fileSuffix = DateTimeHelper.ToUnixTimeStamp(DateTime.Now, "ms").ToString();

            var resultDatasets = script.ResultDataSets.OrderBy(d => d.Index);
            var totalIndex = 0;
            // Sum of rows over all files of the run. It becomes WrapMetaInfo.total and the out
            // count.
            var totalRecords = 0;
            long totalSize = 0;
            object masterIdV = null, deleteIdV = null, masterIdValue = null, deleteIdValue = null;
            string batchNo = Guid.NewGuid().ToString("N");
            var uploadCaches = new List<FileUploadCache>();
            // Outer loop, one file per pass. A new file starts only when the last one reached
            // Constant.FileLimit bytes and script.ModelId is not 1, so ModelId 1 always produces
            // at most one file.
            do
            {
                // Reset for each file so the size limit applies per file and the outer condition
                // tests only the file just written.
                totalSize = 0;
                var index = 0;
                totalIndex++;
                var jsonFileName = Path.Combine(_tempFolder, script.DatabaseKey,
                    string.Format("{0}_{1}_{2}.{3}", script.ScriptName, fileSuffix, totalIndex, script.FileFormat));
                var zipFileName = Path.Combine(_tempFolder, script.DatabaseKey, string.Format("{0}_{1}_{2}.zip", script.ScriptName, fileSuffix, totalIndex));
                FileHelper.CheckOrCreateDirectory(jsonFileName);
                
                try
                {
                    using (var sw = new StreamWriter(jsonFileName, false, Encoding.UTF8))
                    {
                        var jsonStr = string.Empty;
                        DataPackage data;
                        // Inner loop keeps querying into the same file while the last page was
                        // full (LimitSize <= Count), the package is not finished, and the file is
                        // still under Constant.FileLimit bytes. A short or finished page ends the
                        // file.
                        do
                        {
                            masterIdV = breakPoint[BreakPoint.BreakPointForMaster];
                            deleteIdV = breakPoint[BreakPoint.BreakPointForDelete];
                            var start = DateTime.Now;
                            watch.Restart();
                            data = _storedQueryService.Query(script.ScriptName, script.DatabaseKey, script.ModelId, script.LimitSize, breakPoint);
                            watch.Stop();
                            var end = DateTime.Now;
                            masterIdValue = breakPoint[BreakPoint.BreakPointForMaster];
                            deleteIdValue = breakPoint[BreakPoint.BreakPointForDelete];
                            LoggerManager.Instance.Info(string.Format("【执行过程】{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}", script.DatabaseKey, script.ScriptName, masterIdV, deleteIdV, masterIdValue, deleteIdValue, data.Count, start, end, (end - start).TotalMilliseconds));
                            scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 2, DateTime.Now,
                                watch.ElapsedMilliseconds, $"执行过程,耗时:{watch.ElapsedMilliseconds}ms,条数:{data.Count}", data.Count.ToString(), "", ""));
                            if (data == null)
                            {
                                return false;
                            }
                            jsonStr = JsonHelper.ToJsonString(dataSerialize.Serialize(data.Datas, resultDatasets));
                            if (string.IsNullOrEmpty(jsonStr))
                            {
                                return false;
                            }

                            if (data.Count > 0)
                            {
                                index += data.Count;
                                totalSize += Encoding.UTF8.GetByteCount(jsonStr);
                                sw.WriteLine(jsonStr);
                            }
                        } while (script.LimitSize <= data.Count && data != null && !data.IsFinished && totalSize < Constant.FileLimit);
                        if (totalSize > 0)
                        {
                            LoggerManager.Instance.Info(
                                string.Format("【{0}】中共有数据【{1}】条,大小为【{2}】KB。", jsonFileName, index, totalSize));
                        }
                    }


                    if (totalSize > 0)
                    {
                        //打zip压缩包
                        var start = DateTime.Now;
                        watch.Restart();
                        ZipHelper.ZipFile(zipFileName, jsonFileName);
                        watch.Stop();
                        var end = DateTime.Now;
                        LoggerManager.Instance.Info(
                            string.Format("【压缩zip】{0},{1},{2},{3},{4},{5},{6},{7}", script.DatabaseKey, script.ScriptName, $"{script.ScriptName}_{fileSuffix}_{totalIndex}.zip", index, totalSize, start, end, (end - start).TotalMilliseconds));
                        scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 4, DateTime.Now,
                            watch.ElapsedMilliseconds, $"压缩zip,耗时:{watch.ElapsedMilliseconds}ms,数据条数:{index}", index.ToString(), totalSize.ToString(), ""));
                        var uploadCache = new FileUploadCache
                        {
                            BusinessType = script.BusinessType,
                            DatabaseKey = script.DatabaseKey,
                            FileName = zipFileName,
                            IsLastPack = totalIndex.ToString(),
                            ResultDatasetName =
                                string.IsNullOrEmpty(script.ResultDataSetName) ? script.ScriptName : script.ResultDataSetName,
                            ScriptName = script.ScriptName,
                            ProductCode = productCode,
                            CreateTime = DateTime.Now,
                            //元数据
                            WrapMetaInfo = new WrapMetaInfo
                            {
                                count = index,
                                index = totalIndex
                            }
                        };
                        // Collected instead of saved so that every entry can first receive the
                        // final pack count, total and batch number.
                        uploadCaches.Add(uploadCache);
                        totalRecords += index;
                    }

                    
                    File.Delete(jsonFileName);
                }
                catch (Exception)
                {
                    File.Delete(jsonFileName);
                    throw;
                }
                

            } while (totalSize >= Constant.FileLimit && script.ModelId != 1);
            // Completes each entry and saves it. With three files of 500, 500 and 120 rows the
            // labels become "1/3", "2/3" and "3/3", with total 1120, fileCount 3 and the same
            // batchNo on all.
            foreach (var uploadCach in uploadCaches)
            {
                var item = uploadCach;
                item.IsLastPack = item.IsLastPack + @"/" + uploadCaches.Count;
                uploadCach.WrapMetaInfo.total = totalRecords;
                uploadCach.WrapMetaInfo.fileCount = uploadCaches.Count;
                uploadCach.WrapMetaInfo.batchNo = batchNo;
                SaveUploadCache(uploadCach);
            }
            if (breakPoint.TotalRecords <= 0 && totalRecords > 0)
            {
                breakPoint.TotalRecords = totalRecords;
            }
            count = totalRecords;
            // False only when no rows came back and neither breakpoint value moved. A query that
            // advanced the breakpoint without rows still returns true so the new position gets
            // recorded.
            if (totalRecords <= 0 && deleteIdV.Equals(deleteIdValue) && masterIdV.Equals(masterIdValue))
            {
                return false;
            }
            breakPoint.Status = script.OnlyOneTime ? 2 : 1;
            return true;
        }
        #region 上传文件缓存

        /// <summary>
        /// The lock and the list are static, so every FileExportService instance shares one list of
        /// pending uploads and one writer of the cache file.
        /// </summary>
        private static readonly object _locker = new object();
        private static List<FileUploadCache> _uploadCaches = new List<FileUploadCache>();

        /// <summary>
        /// Entries are keyed by script name, database key and file name. Saving an entry with an
        /// existing key replaces the old one, then the whole list is written to the cache file.
        /// </summary>
        public void SaveUploadCache(FileUploadCache uploadCache)
        {
            if (uploadCache == null)
            {
                return;
            }
            lock (_locker)
            {
                var entity = _uploadCaches.FirstOrDefault(c => c.ScriptName == uploadCache.ScriptName && c.DatabaseKey == uploadCache.DatabaseKey
                    && c.FileName == uploadCache.FileName);
                if (entity != null)
                {
                    _uploadCaches.Remove(entity);
                }
                _uploadCaches.Add(uploadCache);
                File.WriteAllText(_cachePath, _uploadCaches.ToJsonString());
            }
        }

        public IEnumerable<FileUploadCache> GetAllUploadCaches()
        {
            // Returns a snapshot copied under the lock, so callers may enumerate it while another
            // thread saves or deletes.
            lock (_locker)
            {
                return _uploadCaches.ToList();
            }
        }

        /// <summary>
        /// Removes the matching entry, deletes its zip from disk if present and rewrites the cache
        /// file. An unknown entry or null changes nothing, and the file is not rewritten.
        /// </summary>
        public void DeleteUploadCache(FileUploadCache uploadCache)
        {
            if (uploadCache == null)
            {
                return;
            }
            lock (_locker)
            {
                var entity = _uploadCaches.FirstOrDefault(c => c.ScriptName == uploadCache.ScriptName && c.DatabaseKey == uploadCache.DatabaseKey
                    && c.FileName == uploadCache.FileName);
                if (entity == null)
                {
                    return;
                }
                _uploadCaches.Remove(entity);
                if (File.Exists(entity.FileName))
                {
                    File.Delete(entity.FileName);

                }
                File.WriteAllText(_cachePath, _uploadCaches.ToJsonString());
            }
        }

        /// <summary>
        /// Loads the cache file into the static list only when the list is empty, so later
        /// instances reuse what is already in memory. Missing, blank or unparsable content leaves
        /// the list empty.
        /// </summary>
        private void InitUploadCaches()
        {
            // Checked before taking the lock, so two constructors running at once can both pass
            // this test; the Clear below keeps a second load from duplicating entries.
            if (_uploadCaches.HasItem())
            {
                return;
            }
            if (!File.Exists(_cachePath))
            {
                return;
            }
            lock (_locker)
            {
                var content = File.ReadAllText(_cachePath);
                if (string.IsNullOrWhiteSpace(content))
                {
                    return;
                }
                var caches = content.FromJsonString<List<FileUploadCache>>();
                if (caches == null)
                {
                    return;
                }
                _uploadCaches.Clear();
                _uploadCaches.AddRange(caches);
            }
        }

        #endregion 上传文件缓存

        /// <summary>
        /// Picks the serializer by upper-cased format name. JSON and every unknown name get
        /// JsonDataSerializer; CSV gets null.
        /// </summary>
        private static IDataSerializer GetDataSerializer(string fileFormat)
        {
            IDataSerializer dataSerializer = null;
            var format = fileFormat.ToUpper();
            switch (format)
            {
                case "JSON":
                    dataSerializer = new JsonDataSerializer();
                    break;

                case "CSV":
                    break;

                default:
                    dataSerializer = new JsonDataSerializer();
                    break;
            }
            return dataSerializer;
        }

        #endregion 导出文件
    }

    /// <summary>
    /// Persisted record of one zip waiting for upload. It carries the identity fields used as the
    /// cache key and the pack metadata sent with the file.
    /// </summary>
    public class FileUploadCache
    {
        /// <summary>
        /// 上传文件名称
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// 数据源key
        /// </summary>
        public string DatabaseKey { get; set; }

        /// <summary>
        /// 脚本名称
        /// </summary>
        public string ScriptName { get; set; }

        /// <summary>
        /// 结果数据集名称
        /// </summary>
        public string ResultDatasetName { get; set; }

        /// <summary>
        /// 产品编码
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// 业务类型(not null)
        /// </summary>
        public string BusinessType { get; set; }

        /// <summary>
        /// 包裹序号 + “/” + 总数
        /// </summary>
        public string IsLastPack { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }

        /// <summary>
        /// 元数据
        /// </summary>
        public WrapMetaInfo WrapMetaInfo { set; get; }
    }

    /// <summary>
    /// Pack metadata. The export code fills total, count, fileCount, index and batchNo;
    /// identifyCode, extProp and resendNo are not set there.
    /// </summary>
    public class WrapMetaInfo
    {
        /// <summary>
        /// 本批次总数量
        /// </summary>
        public int total { set; get; }

        /// <summary>
        /// 本次包裹数据量
        /// </summary>
        public int count { set; get; }

        /// <summary>
        /// 文件个数
        /// </summary>
        public int fileCount { set; get; }

        /// <summary>
        /// 包裹序号
        /// </summary>
        public int index { set; get; }

        /// <summary>
        /// 数据指纹
        /// </summary>
        public string identifyCode { set; get; }

        /// <summary>
        /// 扩展属性（类似于header)
        /// </summary>
        public string extProp { set; get; }

        /// <summary>
        /// 当前批次号
        /// </summary>
        public string batchNo { set; get; }

        /// <summary>
        /// 再次推送批次号
        /// </summary>
        public string resendNo { set; get; }
    }
}
