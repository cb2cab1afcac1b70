/*
 * Extracts every entry of a zip archive under a target directory with System.IO.Compression,
 * overwriting existing files, and returns whether it finished. An entry with an empty Name is a
 * directory entry and only creates its folder. File entries create their parent folder first,
 * because ExtractToFile does not. A failure part way logs, returns false, and leaves the files
 * already written in place.
 */
using System;
using System.IO;
using System.IO.Compression;
using Vallanor.Common;

namespace km_down
{
    public static class ZipHelper
    {
        /// <summary>
        /// 解压 zip 到目录，已有文件覆盖（调用方不传密码）
        /// </summary>
        public static bool DecomparessFile(string zipFile, string decomDir, string password = null)
        {
            try
            {
                string root = Path.GetFullPath(decomDir);
                using (ZipArchive zip = ZipFile.OpenRead(zipFile))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // Backslashes in entry names become forward slashes before combining, so
                        // an entry "a\b.txt" lands as b.txt inside folder a.
                        string target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                        if (entry.Name == "")
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        entry.ExtractToFile(target, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("解压失败：" + zipFile, "ZipHelper.DecomparessFile", ex);
                return false;
            }
        }
    }
}
