/*
 * Thin System.IO wrappers that quietly skip the delete when nothing is there and create
 * directories on demand.
 */
using System.IO;

namespace Km_CalculateWeightScale.Common
{
    /// <summary>
    /// 文件与目录
    /// </summary>
    public class FileHelper
    {
        /// <summary>
        /// 删除目录及其内容（不存在时不做什么）
        /// </summary>
        public static void ClearDir(string path)
        {
            if (Directory.Exists(path))
            {
                // Recursive delete removes every file and subdirectory. Errors such as a locked
                // file are not caught here and reach the caller.
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// 目录不存在时创建，返回目录
        /// </summary>
        public static string GetDir(string path)
        {
            // CreateDirectory does nothing for an existing path, so GetDir can be called before
            // every use.
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// 删除文件（不存在时不做什么）
        /// </summary>
        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
