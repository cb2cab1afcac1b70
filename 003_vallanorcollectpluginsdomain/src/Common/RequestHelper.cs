/*
 * Builds a JSON or multipart request, signs it, sends it synchronously and parses the reply into a
 * JObject. Send handles JSON bodies and PostFile handles file resumes. Both go through
 * CreateRequest for the headers and through Read for the reply, and both turn any exception into a
 * logged error and a null result. The boolean helpers count a call as successful only when the
 * reply's code is 0.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using vallanor.collect.plugins.core.Helper;
using vallanor.collect.plugins.core.Logging;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 平台接口调用：正文为camelCase的json，请求头 clientSerialNo 与 sign = md5(正文 + signKey)；
    /// 应答 {code, data}。调用失败返回null。
    /// </summary>
    public static class RequestHelper
    {
        public static JObject PostApi(string url, object body, string signKey, bool isLog = true)
        {
            // PostApi never sends a databaseKey header.
            return Send(HttpMethod.Post, url, body, signKey, isLog, null);
        }

        public static JObject PutApi(string url, object body, string signKey, bool isLog, string databaseKey)
        {
            return Send(HttpMethod.Put, url, body, signKey, isLog, databaseKey);
        }

        /// <summary>
        /// 直接上传数据（正文为参数加 scriptId 与 data）
        /// </summary>
        public static JObject PostData(string scriptId, PostDataParameter parameter, string api, object data)
        {
            // Built as a JObject so scriptId and data sit beside the parameter fields; Send then
            // writes it out as is instead of through ToJsonString.
            var body = JObject.Parse(parameter.ToJsonString(true, true));
            body["scriptId"] = scriptId;
            body["data"] = data == null ? null : JToken.FromObject(data);
            return Send(HttpMethod.Post, api, body, GlobalEnvironment.Api.DataFlow.SignKey, false, parameter.DatabaseKey);
        }

        /// <summary>
        /// 采集文件续传：multipart，param为参数json，file为从StartPosition起的文件内容
        /// </summary>
        public static bool PostDataFile(NewPostFileParameter parameter)
        {
            var result = PostFile(GlobalEnvironment.Api.DataFlow.NewUploadDataFile, parameter.ToJsonString(true, true),
                parameter.FilePath, parameter.StartPosition, parameter.DatabaseKey);
            // A null from PostFile, meaning an exception or an empty reply, also counts as
            // failure.
            return result != null && result.Value<int>("code") == 0;
        }

        /// <summary>
        /// 日志文件续传（position小于0表示取不到断点，不上传）
        /// </summary>
        public static bool PostLogFile(string filePath, long position, string fileMd5, string pushId)
        {
            // A negative position returns false without touching the file or the network.
            if (position < 0)
            {
                return false;
            }
            var param = new { clientSerialNo = GlobalEnvironment.Client.ClientSerialNo, fileMd5, pushId, startPosition = position }.ToJsonString();
            var result = PostFile(GlobalEnvironment.Api.DataFlow.UploadLogFile, param, filePath, position, null);
            return result != null && result.Value<int>("code") == 0;
        }

        private static JObject PostFile(string url, string param, string filePath, long position, string databaseKey)
        {
            try
            {
                byte[] bytes;
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // Clamps the start into the range 0 to length. For a 1000-byte file, 1200
                    // seeks to 1000 and sends an empty file part, and -5 seeks to 0.
                    stream.Seek(Math.Min(Math.Max(position, 0), stream.Length), SeekOrigin.Begin);
                    bytes = new byte[stream.Length - stream.Position];
                    var read = 0;
                    while (read < bytes.Length) read += stream.Read(bytes, read, bytes.Length - read);
                }
                using (var content = new MultipartFormDataContent())
                using (var request = CreateRequest(HttpMethod.Post, url, param, GlobalEnvironment.Api.DataFlow.SignKey, databaseKey))
                {
                    // The signed text is sent unchanged as the param part.
                    content.Add(new StringContent(param, Encoding.UTF8), "param");
                    content.Add(new ByteArrayContent(bytes), "file", Path.GetFileName(filePath));
                    request.Content = content;
                    return Read(request, false);
                }
            }
            catch (Exception ex)
            {
                LoggerManager.Instance.Error(url, ex);
                return null;
            }
        }

        private static JObject Send(HttpMethod method, string url, object body, string signKey, bool isLog, string databaseKey)
        {
            try
            {
                // JToken bodies are written compactly as they stand; other objects go through
                // ToJsonString(true, true). This one string is both signed and sent, so it must
                // not change between the two uses.
                var json = body is JToken token ? token.ToString(Newtonsoft.Json.Formatting.None) : body.ToJsonString(true, true);
                using (var request = CreateRequest(method, url, json, signKey, databaseKey))
                {
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    // Logging of the request and of the reply both follow isLog, and PostData and
                    // the file uploads pass false.
                    if (isLog) LoggerManager.Instance.Debug("Api:" + url + ",Request:" + json);
                    return Read(request, isLog);
                }
            }
            catch (Exception ex)
            {
                LoggerManager.Instance.Error(url, ex);
                return null;
            }
        }

        private static HttpRequestMessage CreateRequest(HttpMethod method, string url, string signedText, string signKey, string databaseKey)
        {
            var request = new HttpRequestMessage(method, url);
            // A missing serial number is sent as an empty header rather than omitted.
            request.Headers.Add("clientSerialNo", GlobalEnvironment.Client.ClientSerialNo ?? string.Empty);
            // MD5 of the exact text followed by the key; for example, body {"a":1} with key K
            // hashes the string {"a":1}K.
            request.Headers.Add("sign", HashHelper.GetMd5(signedText + signKey));
            if (!string.IsNullOrEmpty(databaseKey)) request.Headers.Add("databaseKey", databaseKey);
            return request;
        }

        private static JObject Read(HttpRequestMessage request, bool isLog)
        {
            // Blocks on the shared HttpHelper.Client. The HTTP status is not checked, so an error
            // reply with a JSON body is still parsed and returned.
            using (var response = HttpHelper.Client.SendAsync(request).GetAwaiter().GetResult())
            {
                var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (isLog) LoggerManager.Instance.Debug("Api:" + request.RequestUri + ",Response:" + text);
                // An empty or whitespace body gives null. A non-JSON body makes JObject.Parse
                // throw, and the caller turns that into null.
                return string.IsNullOrWhiteSpace(text) ? null : JObject.Parse(text);
            }
        }
    }
}
