using System.IO;
using System.IO.Compression;

namespace vallanor.collect.plugins.core.Helper
{
    public static class ZipHelper
    {
        /// <summary>
        /// 将单个文件压缩为zip（覆盖已有zip）
        /// </summary>
        public static void ZipFile(string zipFileName, string fileName)
        {
            if (File.Exists(zipFileName)) File.Delete(zipFileName);
            using (var archive = System.IO.Compression.ZipFile.Open(zipFileName, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(fileName, Path.GetFileName(fileName));
            }
        }

        /// <summary>
        /// 将文件夹压缩为zip（覆盖已有zip）
        /// </summary>
        public static void ZipFolder(string zipFileName, string folder)
        {
            if (File.Exists(zipFileName)) File.Delete(zipFileName);
            System.IO.Compression.ZipFile.CreateFromDirectory(folder, zipFileName);
        }
    }
}
