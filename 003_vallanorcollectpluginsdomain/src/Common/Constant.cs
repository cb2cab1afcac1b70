/*
 * Holds shared key names and size limits as static readonly fields; FileLimit works out to 512 ×
 * 1024 = 524288 bytes, and OneByte is 1024.
 */
namespace vallanor.collect.plugins.domain.Common
{
    public static class Constant
    {
        public static readonly string DatabaseKey = "DatabaseKey";

        /// <summary>
        /// 客户端身份标识：2-XSET;3-XENO CONNECT;4-XENO PRO
        /// </summary>
        public static readonly string ClientIdentity = "ClientIdentity";

        public static readonly string ClientLastUseTime = "ClientLastUseTime";

        /// <summary>
        /// 大小限制0.5M
        /// </summary>
        public static readonly int FileLimit = 512 * 1024;

        /// <summary>
        /// 1024字节
        /// </summary>
        public static readonly int OneByte = 1024;
    }
}
