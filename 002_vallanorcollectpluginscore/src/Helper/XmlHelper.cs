using System.IO;
using System.Xml.Serialization;

namespace vallanor.collect.plugins.core.Helper
{
    /// <summary>
    /// Xml序列化
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// 文件不存在或内容无效时返回null
        /// </summary>
        public static T DeserializeFromFile<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return new XmlSerializer(typeof(T)).Deserialize(stream) as T;
                }
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public static void Serialize2File<T>(T obj, string path)
        {
            FileHelper.CheckOrCreateDirectory(path);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, obj);
            }
        }
    }
}
