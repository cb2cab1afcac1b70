/*
 * XML shapes for db.xml: a Databases root with a ClientType element and repeated Database
 * elements.
 */
using System.Xml.Serialization;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// Only ConnectionString and the Provider attribute reach the file; the XmlIgnore fields live
    /// only at runtime.
    /// </summary>
    public class DbConnectionString
    {
        [XmlAttribute] public string ConnectionString { get; set; }

        [XmlAttribute(AttributeName = "Provider")]
        public string DbProvider { get; set; }

        [XmlIgnore] public string DatabaseKey { get; set; }

        [XmlIgnore] public string DataSource { get; set; }

        [XmlIgnore] public string InitialCatalog { get; set; }

        /// <summary>
        /// Begins as the Fail label until something sets it.
        /// </summary>
        [XmlIgnore] public string Status { get; set; } = DbConnectionStatus.Fail;
    }

    /// <summary>
    /// 数据存储键值对
    /// </summary>
    [XmlRoot("Databases")]
    public class DbConnectionStringConfig
    {
        [XmlElement] public string ClientType { get; set; }

        [XmlElement("Database")]
        public DbConnectionString[] DbConnectionStrings { get; set; }
    }
}
