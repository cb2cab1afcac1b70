using System.Xml.Serialization;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 客户端配置(xml格式使用此类)
    /// </summary>
    [XmlRoot("Client")]
    public class ClientConfig
    {
        /// <summary>
        /// Root element is named "Client". The property names are the XML element names.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 请参考<see cref="ClientType"/>
        /// </summary>
        public int Type { get; set; }
        /// <summary>
        /// 配置服务地址
        /// </summary>
        public string ConfigHost { get; set; }
    }
}
