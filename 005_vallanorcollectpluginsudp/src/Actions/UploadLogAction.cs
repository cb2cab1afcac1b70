/*
 * Handles the upload_log push. It picks a day's log folder or the whole Logs folder and zips it
 * into temp, or falls back to an existing zip beside that folder. It then asks the server for a
 * breakpoint by the file's MD5 and push id, and posts the file. Failures are logged and not
 * rethrown, and the zip made in temp is removed at the end.
 */
namespace vallanor.collect.plugins.udp.Actions
{
    using System;
    using System.Globalization;
    using System.IO;
    using vallanor.collect.plugins.core.Helper;
    using vallanor.collect.plugins.core.Logging;
    using vallanor.collect.plugins.domain.Common;
    using vallanor.collect.plugins.domain.Uploads;

    public class UploadLogAction : IPushAction
    {
        private readonly string _baseLogDir;
        private readonly string _tempFolder;
        private readonly IUploadService _uploadService;

        public string ActionName => PushActionFactory.UploadLogAction;

        /// <summary>
        /// Logs and the temp scratch folder are both rooted at the application base directory.
        /// </summary>
        public UploadLogAction()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            _baseLogDir = Path.Combine(baseDir, "Logs");
            _tempFolder = Path.Combine(baseDir, "temp");
            this._uploadService = new UploadService();
        }

        public void Act(PushData data)
        {
            if (data == null || string.IsNullOrWhiteSpace(data.Data))
            {
                return;
            }

            var path = GetLogDir(data.Data.Trim());
            // The fallback archive is named after the folder's last segment. For ALL the folder is
            // Logs itself, so the result is Logs/Logs.zip.
            var zipFile = Path.Combine(_baseLogDir, Path.GetFileName(path) + ".zip");

            // Returns early when neither the folder nor its archive exists.
            if (!Directory.Exists(path) && !File.Exists(zipFile))
            {
                return;
            }

            // The temp name carries only the day in yyyyMMdd form.
            var tmpFile = Path.Combine(_tempFolder, "Logs_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.CurrentCulture) + ".zip");

            try
            {
                FileHelper.CheckOrCreateDirectory(tmpFile);

                // 文件夹不存在 --> 使用zip文件
                if (!Directory.Exists(path))
                {
                    // Pointing tmpFile at the existing archive also stops the finally block from
                    // deleting it.
                    tmpFile = zipFile;
                }
                else
                {
                    ZipHelper.ZipFolder(tmpFile, path);
                }

                // An empty MD5 ends the run before any server call.
                var md5 = _uploadService.GetFileMd5(tmpFile);
                if (string.IsNullOrEmpty(md5))
                {
                    return;
                }

                // The returned breakpoint goes to PostLogFile along with the same MD5 and push id.
                var point = _uploadService.QueryFileBreakPoint(GlobalEnvironment.Api.DataFlow.QueryLogFileBreakPoint, new FileBreakPoint { Filemd5 = md5, PushId = data.PushId });

                // 上传日志文件
                RequestHelper.PostLogFile(tmpFile, point, md5, data.PushId);
            }
            catch (Exception ex)
            {
                BaseSingleton<LoggerManager>.Instance.Error(string.Empty, ex);
            }
            finally
            {
                // Deletes only a zip built in temp, never the archive kept in Logs.
                if (tmpFile != zipFile && File.Exists(tmpFile))
                {
                    File.Delete(tmpFile);
                }
            }
        }

        /// <summary>
        /// ALL selects the whole Logs folder. Text that DateTimeOffset can parse selects that day's
        /// yyyy-MM-dd subfolder, and unparsable text falls back to today's folder.
        /// </summary>
        private string GetLogDir(string date)
        {
            if (date == "ALL")
            {
                return _baseLogDir;
            }

            if (!DateTimeOffset.TryParse(date, out DateTimeOffset start))
            {
                start = DateTimeOffset.Now;
            }

            return Path.Combine(_baseLogDir, start.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture));
        }
    }
}
