/*
 * Uploads cached export files, oldest first, to the data-flow API with resume support and reports
 * each attempt to the control side. For each cache entry it resolves the script, hashes the file,
 * and asks the server for a break point keyed by a hash of the database key plus the file hash. It
 * then posts the file from that position, and a successful post deletes the cache entry. Unless an
 * entry is skipped early, its ScriptMonitor, with timed detail entries and status 1 after an
 * exception, is posted to the control-flow monitor endpoint.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.Uploads;
using Quartz;
using System;
using System.Diagnostics;
using System.Linq;
namespace vallanor.collect.plugins.job
{
    public class FileUploadJob : BaseJob
    {
        private readonly IFileExportService _fileExportService;
        /// <summary>
        /// 上传服务
        /// </summary>
        private readonly IUploadService _uploadService;

        public FileUploadJob()
        {
            _fileExportService = new FileExportService();
            _uploadService = new UploadService();
        }

        public override void JobExecute(IJobExecutionContext context)
        {
            // Cache entries come from the export service, and an empty result ends the run.
            var fileCaches = _fileExportService.GetAllUploadCaches();
            if (fileCaches.IsEmpty())
            {
                return;
            }
            //按时间排序
            fileCaches = fileCaches.OrderBy(a => a.CreateTime).ToList();

            //进行上传
            for(int i = 0; i < fileCaches.Count(); i++)
            {
                // Times the whole attempt for this entry. It is stopped just before ExecuteTime is
                // filled in.
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                var fileCache = fileCaches.ElementAt(i);
                // An entry whose script no longer resolves stays in the cache and gets no monitor
                // report.
                var script = BaseSingleton<ScriptManager>.Instance.ResolveScript(fileCache.DatabaseKey, fileCache.ScriptName);

                if (script != null)
                {
                    var cause = string.Empty;
                    //管控端进行监控
                    var scriptMonitor = new ScriptMonitor();
                    scriptMonitor.ClientSerialNo = GlobalEnvironment.Client.ClientSerialNo;
                    scriptMonitor.ProductCode = GlobalEnvironment.Dbs[script.DatabaseKey].ProductCode;
                    scriptMonitor.ScriptName = fileCache.ScriptName;
                    scriptMonitor.Type = 2;
                    scriptMonitor.DatabaseKey = fileCache.DatabaseKey;
                    scriptMonitor.BeginTime = DateTime.Now;
                    // Status starts at 2 and is set to 1 only in the catch below.
                    scriptMonitor.Status = 2;

                    try
                    {
                        // An empty hash deletes the cache entry and moves on to the next entry. No
                        // monitor report is sent for it, because the continue skips the code after
                        // the try.
                        var md5 = _uploadService.GetFileMd5(fileCache.FileName);
                        if (string.IsNullOrEmpty(md5))
                        {
                            _fileExportService.DeleteUploadCache(fileCache);
                            continue;
                        }

                        // This id mixes the key and the content hash, so it stays the same on
                        // every attempt. The plain content hash is sent separately as
                        // fileMd5.
                        var filemd5 = HashHelper.GetMd5(fileCache.DatabaseKey + md5);

                        var stopwatch1 = new Stopwatch();
                        stopwatch1.Start();

                        // The server's answer is used as the start offset of the post. A value of
                        // -1 skips the entry, leaving it cached with no monitor report.
                        var startPosition = _uploadService.QueryFileBreakPoint(GlobalEnvironment.Api.DataFlow.NewQueryDataFileBreakPoint, new FileBreakPoint()
                        {
                            BusinessType = fileCache.BusinessType,
                            DatabaseKey = fileCache.DatabaseKey,
                            ProductCode = fileCache.ProductCode,
                            ScriptName = fileCache.ScriptName,
                            DatasetName = fileCache.ResultDatasetName,
                            Filemd5 = filemd5
                        });

                        stopwatch1.Stop();

                        LoggerManager.Instance.Debug(string.Format("[{0}]{1}获取文件断点,耗时:{2}ms", fileCache.DatabaseKey, fileCache.ScriptName, stopwatch1.ElapsedMilliseconds));
                        // Detail entries are collected on the monitor here and only sent together
                        // with it after the try.
                        scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(fileCache.DatabaseKey, fileCache.ScriptName, 1, DateTime.Now, stopwatch1.ElapsedMilliseconds, String.Format("获取文件断点,耗时:{0}ms", stopwatch1.ElapsedMilliseconds), "", "", ""));


                        if (startPosition == -1)
                        {
                            continue;
                        }

                        stopwatch1.Restart();
                        // Rid is a fresh GUID, formatted as 32 hex digits without dashes, on every
                        // post. The file identity stays fixed across attempts.
                        var result = RequestHelper.PostDataFile(new NewPostFileParameter()
                        {
                            BatchNo = fileCache.WrapMetaInfo.batchNo,
                            OriginalFilename = fileCache.FileName,
                            Rid = Guid.NewGuid().ToString("N"),
                            ScriptName = fileCache.ScriptName,
                            FilePath = fileCache.FileName,
                            StartPosition = startPosition,
                            FileMd5 = filemd5,
                            DatasetName = fileCache.ResultDatasetName,
                            BusinessType = fileCache.BusinessType,
                            DatabaseKey = fileCache.DatabaseKey,
                            ProductCode = fileCache.ProductCode,
                            ResendNo = fileCache.WrapMetaInfo.resendNo ?? "",
                            ExtProp = fileCache.IsLastPack
                            ,
                            WrapMetaInfo = new
                            {
                                total = fileCache.WrapMetaInfo.total,
                                count = fileCache.WrapMetaInfo.count,
                                index = fileCache.WrapMetaInfo.index,
                                fileCount = fileCache.WrapMetaInfo.fileCount,
                                fileMd5 = md5
                            }
                        });

                        stopwatch1.Stop();

                        // Only a true result deletes the cache entry, so a false result leaves it
                        // cached. The monitor still records the outcome and keeps status 2 in both
                        // cases.
                        if (result)
                        {
                            LoggerManager.Instance.Debug(string.Format("[{0}]{1}文件上传,耗时:{2}ms", fileCache.DatabaseKey, fileCache.ScriptName, stopwatch1.ElapsedMilliseconds));
                            _fileExportService.DeleteUploadCache(fileCache);
                        }
                        scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(fileCache.DatabaseKey, fileCache.ScriptName, 1, DateTime.Now, stopwatch1.ElapsedMilliseconds, String.Format("上传zip,耗时:{0}ms,上传状态:{1}", stopwatch1.ElapsedMilliseconds, result), "", "", ""));

                    }
                    catch (Exception err)
                    {
                        LoggerManager.Instance.Error("[" + fileCache.DatabaseKey + "]文件上传异常[" + fileCache.ScriptName + "]", err);

                        // This detail uses the resolved script's key and name with code 5, while
                        // the other details use the cache entry's values with code 1.
                        scriptMonitor.ScriptMonitorDetailList.Add(new ScriptMonitorDetail(script.DatabaseKey, script.ScriptName, 5, DateTime.Now, 0, "文件上传异常:" + err.Message, "", "", ""));
                        cause = err.Message.ToString();
                        scriptMonitor.Status = 1;
                    }

                    // This is reached after both success and exception. Cause stays empty unless
                    // the catch set it.
                    stopwatch.Stop();
                    scriptMonitor.Cause = cause;
                    scriptMonitor.EndTime = DateTime.Now;
                    scriptMonitor.ExecuteTime = stopwatch.ElapsedMilliseconds;
                    // A failed monitor post is only logged, so the remaining cache entries are
                    // still processed.
                    try
                    {
                        RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.UploadScriptMonitor, scriptMonitor, GlobalEnvironment.Api.ControlFlow.SignKey, false);
                    }
                    catch (Exception ex)
                    {
                        LoggerManager.Instance.Error("[" + script.DatabaseKey + "]" + script.ScriptName, ex);
                    }
                }
            }
        }
    }
}
