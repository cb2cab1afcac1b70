using System.IO;

namespace vallanor.collect.plugins.core.Helper
{
    public static class FileHelper
    {
        /// <summary>
        /// 确保文件所在目录存在
        /// </summary>
        public static void CheckOrCreateDirectory(string filePath)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
    }
}
