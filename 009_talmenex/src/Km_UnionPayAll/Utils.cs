/*
 * Helpers for building request messages: a random nonce, and a flat <xml> document built from a
 * parameter dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 随机串与 XML 报文
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// 32位随机串（nonce_str）
        /// </summary>
        public static string random()
        {
            // The "N" format gives the GUID's 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// 参数转 &lt;xml&gt; 报文，值放在 CDATA 中
        /// </summary>
        public static string toXml(Dictionary<string, object> parameters)
        {
            StringBuilder sb = new StringBuilder("<xml>");
            foreach (KeyValuePair<string, object> kv in parameters)
            {
                // Keys are used unescaped as element names. Values go through string
                // concatenation, so a null value yields an empty CDATA section. Elements follow
                // the dictionary's enumeration order.
                sb.Append("<" + kv.Key + "><![CDATA[" + kv.Value + "]]></" + kv.Key + ">");
            }
            return sb.Append("</xml>").ToString();
        }
    }
}
