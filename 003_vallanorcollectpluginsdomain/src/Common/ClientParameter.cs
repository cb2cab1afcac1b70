/*
 * Base for request parameter types: the protected constructor stamps each new instance with the
 * current client's serial number.
 */
using vallanor.collect.plugins.domain;

namespace vallanor.collect.plugins.domain.Common
{
    public class ClientParameter
    {
        /// <summary>
        /// 用于签名的sn
        /// </summary>
        protected ClientParameter()
        {
            // Read once at construction, so a later change to the global client's serial is not
            // picked up.
            ClientSerialNo = GlobalEnvironment.Client.ClientSerialNo;
        }

        /// <summary>
        /// 客户端唯一标识
        /// </summary>
        public string ClientSerialNo { get; set; }
    }
}
