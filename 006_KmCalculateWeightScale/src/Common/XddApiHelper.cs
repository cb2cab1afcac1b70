/*
 * HTTP requests through HttpWebRequest, file downloads through WebClient and zip extraction
 * through ZipArchive. Each reports failure through its return value instead of throwing; Download
 * and Unzip also log failures through LoggerAI.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Km_CalculateWeightScale.AIScale20;

namespace Km_CalculateWeightScale.Common
{
    /// <summary>
    /// HTTP 请求、下载与解压
    /// </summary>
    public class XddApiHelper
    {
        /// <summary>
        /// HTTP 组件是否可用（托管实现，总是可用）
        /// </summary>
        public static bool HaveHttpHelper(out string Msg)
        {
            // Always succeeds with an empty message.
            Msg = "";
            return true;
        }

        /// <summary>
        /// HTTP 请求：成功返回 true 与应答内容，失败返回 false 与错误信息
        /// </summary>
        public static bool HttpByC(string method, string url, string contentType, int timeout, string postData, out string result)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.ContentType = contentType;
                // The timeout is in milliseconds, as HttpWebRequest expects.
                request.Timeout = timeout;
                // A body is sent, UTF-8 encoded, only when method is exactly "POST" in that letter
                // case and postData is not null.
                if (method == "POST" && postData != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(postData);
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }
                // The response is always decoded as UTF-8, whatever charset the server declares.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    result = reader.ReadToEnd();
                }
                return true;
            }
            catch (Exception ex)
            {
                // HTTP error statuses also end up here, because GetResponse throws a WebException
                // for them; result then holds only the exception message.
                result = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 下载文件，0 成功，-1 失败
        /// </summary>
        public static int Download(string url, string fileName)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, fileName);
                }
                return 0;
            }
            catch (Exception ex)
            {
                LoggerAI.LogError("下载失败:" + url + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// 解压到目录（覆盖同名文件），0 成功，-1 失败
        /// </summary>
        public static int Unzip(string zipFile, string dir)
        {
            try
            {
                // Trailing separators are trimmed before entry paths are combined with the
                // directory.
                dir = dir.TrimEnd('\\', '/');
                using (ZipArchive zip = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Backslashes in entry names become forward slashes. Directory entries are
                        // recognised by a trailing '/' in the raw entry name.
                        string target = Path.Combine(dir, entry.FullName.Replace('\\', '/'));
                        if (entry.FullName.EndsWith("/"))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        // Parent folders are created even when the archive has no entry for them,
                        // or lists it after its files.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Passing true overwrites files that already exist.
                        entry.ExtractToFile(target, true);
                    }
                }
                return 0;
            }
            catch (Exception ex)
            {
                LoggerAI.LogError("解压失败:" + zipFile + " " + ex.Message);
                // Entries extracted before the failure stay on disk.
                return -1;
            }
        }
    }
}
