/*
 * Talks to remote services for script data and breakpoints. Upload runs one stored query with the
 * current breakpoint, serializes the page with JsonDataSerializer and posts it straight to the
 * script's API, unlike the file-based export. Breakpoints are read, saved and deleted through the
 * control-flow API. The file-breakpoint query returns an upload position for a file, and
 * GetFileMd5 hashes a file on disk.
 */
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;
using vallanor.collect.plugins.domain.Common;
using vallanor.collect.plugins.domain.Uploads.Db;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace vallanor.collect.plugins.domain.Uploads
{
    public class UploadService : IUploadService
    {
        private readonly IStoredQueryService _storedQueryService;

        public UploadService()
        {
            _storedQueryService = new StoredQueryService();
        }

        #region 公共方法

        /// <summary>
        /// Returns null when the call fails or the code is not 0. A success with no data, or with
        /// data that does not deserialize, yields a fresh BreakPoint for the script and database.
        /// </summary>
        public BreakPoint QueryBreakPoint(string scriptName, string databaseKey)
        {
            var result = RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.QueryBreakPoint, new QueryBreakPointParameter { DatabaseKey = databaseKey, ScriptName = scriptName },
                GlobalEnvironment.Api.ControlFlow.SignKey, false);
            if (result == null || result.Value<int>("code") != 0)
            {
                return null;
            }
            if (result["data"] != null)
            {
                var breakPoint = JsonHelper.FromJsonString<BreakPoint>(result["data"].ToString());
                if (breakPoint != null)
                {
                    return breakPoint;
                }
            }
            return new BreakPoint(databaseKey, scriptName);
        }

        /// <summary>
        /// A missing file gives an empty string instead of a hash.
        /// </summary>
        public string GetFileMd5(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return string.Empty;
            }
            using (var fs = new FileStream(fileName, FileMode.Open, System.IO.FileAccess.Read))
            {
                return HashHelper.GetMd5(fs);
            }
        }

        /// <summary>
        /// Sends the file breakpoint with PUT to the given API and returns the "position" field of
        /// the response data. It returns -1 when the call fails, the code is not "0" or there is no
        /// data, and throws for a null breakpoint.
        /// </summary>
        public long QueryFileBreakPoint(string api, FileBreakPoint breakPoint)
        {
            if (breakPoint == null)
            {
                throw new ArgumentNullException("breakPoint");
            }
            var response = RequestHelper.PutApi(api, breakPoint, GlobalEnvironment.Api.DataFlow.SignKey, false, breakPoint.DatabaseKey);
            if (response == null || response["code"] == null || response["code"].ToString() != "0" || response["data"] == null)
            {
                return -1;
            }
            return response["data"].Value<long>("position");
        }

        #endregion 公共方法

        #region 方法

        /// <summary>
        /// Uploads one page of query results. It returns false when the query reports finished with
        /// no rows, or when the post fails. On success it returns the page's row count through
        /// count.
        /// </summary>
        public bool Upload(ScriptInfo script, BreakPoint breakPoint, out int count)
        {
            count = 0;
            if (script == null || breakPoint == null)
            {
                return false;
            }
            var masterIdV = breakPoint[BreakPoint.BreakPointForMaster];
            var deleteIdV = breakPoint[BreakPoint.BreakPointForDelete];
            var watch = new Stopwatch();
            watch.Start();
            var package = _storedQueryService.Query(script.ScriptName, script.DatabaseKey, script.ModelId, script.LimitSize, breakPoint);
            watch.Stop();
            LoggerManager.Instance.Debug(string.Format("[{0}]{1}数据查询[{2}],耗时:{3}ms", script.DatabaseKey, script.ScriptName, package.Count, watch.ElapsedMilliseconds));

            if (package.IsFinished && package.Count <= 0)
            {
                return false;
            }

            var serializeData = SerializeData(script, package);
            // Read after the query, so these hold the positions the query may have moved.
            var masterIdValue = breakPoint[BreakPoint.BreakPointForMaster];
            var deleteIdValue = breakPoint[BreakPoint.BreakPointForDelete];
            watch.Restart();
            var result = UploadData(script, serializeData);
            watch.Stop();
            LoggerManager.Instance.Debug(string.Format("[{0}]{1}数据上传,耗时:{2}ms", script.DatabaseKey, script.ScriptName, watch.ElapsedMilliseconds));

            if (!result)
            {
                return false;
            }
            count = package.Count;
            // Status 2 requires both a finished package and a one-time script; every other success
            // sets 1.
            breakPoint.Status = (package.IsFinished && script.OnlyOneTime) ? 2 : 1;
            return true;
        }

        /// <summary>
        /// 保存断点
        /// </summary>
        /// <param name="breakPoint"></param>
        /// <returns></returns>
        public bool UpdateBreakPoint(BreakPoint breakPoint)
        {
            // Retries the save once a second until the API answers with code 0, so this call
            // blocks for as long as the service keeps failing. It returns the boolean in the
            // response data.
            if (breakPoint == null)
            {
                return false;
            }

            var result = false;
            var requestError = false;
            do
            {
                var json = RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.UpdateBreakPoint, breakPoint, GlobalEnvironment.Api.ControlFlow.SignKey, false);
                requestError = (json == null || json.Value<int>("code") != 0);
                // request or signature invalid
                if (requestError)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                result = json.Value<bool>("data");

            } while (requestError);
            return result;
        }

        /// <summary>
        /// 删除断点
        /// </summary>
        /// <param name="scriptName"></param>
        /// <param name="databaseKey"></param>
        /// <returns></returns>
        public bool DeleteBreakPoint(string scriptName, string databaseKey)
        {
            var jsonStr = RequestHelper.PostApi(GlobalEnvironment.Api.ControlFlow.DeleteBreakPoint, new QueryBreakPointParameter { DatabaseKey = databaseKey, ScriptName = scriptName },
                GlobalEnvironment.Api.ControlFlow.SignKey, false);
            // True only when the call succeeds with code 0 and the data field parses as true.
            return (jsonStr != null && jsonStr.Value<int>("code") == 0 &&
                jsonStr["data"] != null &&
                jsonStr["data"].ToString().FromJsonString<bool>());
        }

        private static object SerializeData(ScriptInfo script, DataPackage package)
        {
            var dataSerializer = new JsonDataSerializer();
            var resultDatasetMaps = script.ResultDataSets.OrderBy(d => d.Index);
            return dataSerializer.Serialize(package.Datas, resultDatasetMaps);
        }

        private bool UploadData(ScriptInfo script, object data)
        {
            // An API path starting with "/" is relative and gets the data-flow host prefixed; a
            // full address is used as given.
            var api = script.Api.Trim();
            if (api.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                api = GlobalEnvironment.Api.DataFlow.Host + api;
            }
            var json = RequestHelper.PostData(script.ScriptId, new PostDataParameter
            {
                BusinessType = script.BusinessType,
                DatabaseKey = script.DatabaseKey,
                DatasetName = script.ResultDataSetName,
                ScriptName = script.ScriptName,
                StorageMiddleware = script.StorageMiddleware ?? "KAFKA",
                ProductCode = GlobalEnvironment.Dbs[script.DatabaseKey].ProductCode

            }, api, data);
            // A null or empty response, or a non-zero code, counts as a failed upload.
            if (json == null || !json.HasValues || json.Value<int>("code") != 0)
            {
                return false;
            }
            return true;
        }

        #endregion 方法
        #region 测试链接
        /// <summary>
        /// 测试链接
        /// </summary>
        /// <param name="databaseKey"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public IList<object> UploadTestData(string databaseKey, string sql)
        {
            return _storedQueryService.UploadTestData(databaseKey, sql);
        }
        #endregion
    }
}
