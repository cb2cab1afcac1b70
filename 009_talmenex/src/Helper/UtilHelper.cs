/*
 * Converts between bytes and uppercase hex, and builds the sorted k=v&k=v strings that the MD5 and
 * RSA signing helpers sign, with ValueText turning each value into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmenex.Helper
{
    /// <summary>
    /// 十六进制转换与参数排序
    /// </summary>
    public class UtilHelper
    {
        /// <summary>
        /// 十六进制字符串转字节（忽略空格）
        /// </summary>
        public static byte[] StrToHexByte(string hexString)
        {
            hexString = (hexString ?? "").Replace(" ", "");
            // An odd length gets a trailing space so the last digit forms a pair of its own: "ABC"
            // becomes 0xAB, 0x0C.
            if (hexString.Length % 2 != 0) hexString += " ";
            byte[] bytes = new byte[hexString.Length / 2];
            // A pair that is not hex makes Convert.ToByte throw FormatException.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2).Trim(), 16);
            return bytes;
        }

        /// <summary>
        /// 字节转十六进制字符串（大写）
        /// </summary>
        public static string ByteToHexStr(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            if (bytes != null)
            {
                foreach (byte b in bytes) sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 参数按键名 ASCII 排序拼成 k1=v1&amp;k2=v2，空值不参与；非字符串的值取其 JSON
        /// </summary>
        public static string datasort(Dictionary<string, object> dic)
        {
            StringBuilder sb = new StringBuilder();
            // Ordinal order puts uppercase letters before lowercase ones, so "Z" sorts ahead of
            // "a".
            foreach (string k in dic.Keys.OrderBy(k => k, StringComparer.Ordinal))
            {
                string v = ValueText(dic[k]);
                if (v != "") sb.Append(k).Append('=').Append(v).Append('&');
            }
            // Drops the separator after the last pair; an empty dictionary, or one whose values
            // are all empty, gives "".
            return sb.ToString().TrimEnd('&');
        }

        internal static string ValueText(object v)
        {
            if (v == null) return "";
            if (v is string s) return s;
            // A JSON null becomes "" and is therefore skipped; numbers use invariant culture, so
            // 1.5 stays "1.5".
            if (v is JValue jv) return jv.Value == null ? "" : Convert.ToString(jv.Value, CultureInfo.InvariantCulture);
            // Objects and arrays are written as compact JSON.
            if (v is JToken jt) return jt.ToString(Formatting.None);
            if (v is IConvertible) return Convert.ToString(v, CultureInfo.InvariantCulture);
            return JsonConvert.SerializeObject(v);
        }
    }
}
