using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace talmenex.Helper
{
    /// <summary>
    /// MD5 摘要与 MD5 签名
    /// </summary>
    public static class Md5Helper
    {
        /// <summary>
        /// MD5，32位大写十六进制；encoding 为空时用 UTF-8
        /// </summary>
        public static string GetMD5(string str, Encoding encoding = null)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash((encoding ?? Encoding.UTF8).GetBytes(str ?? ""));
                return UtilHelper.ByteToHexStr(hash);
            }
        }

        /// <summary>
        /// 参数按键名 ASCII 排序拼成 k1=v1&amp;k2=v2（空值不参与），再接 &amp;keyName=key 取 MD5 大写
        /// </summary>
        public static string CreateSignMd5(this Dictionary<string, object> dic, string key, string keyName = "key")
        {
            return GetMD5(UtilHelper.datasort(dic) + "&" + keyName + "=" + key);
        }

        /// <summary>
        /// JObject 参数的排序 MD5 签名
        /// </summary>
        public static string CreateSignMd5(this JObject jobj, string key, string keyName = "key")
        {
            return CreateSignMd5(jobj.Properties().ToDictionary(p => p.Name, p => (object)p.Value), key, keyName);
        }

        /// <summary>
        /// 不排序：按加入顺序拼成 k1=v1&amp;k2=v2（空值不参与），再接 &amp;keyName=key 取 MD5 大写
        /// </summary>
        public static string CreateNoSortSignMd5(Dictionary<string, object> dic, string keyName, string key)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, object> kv in dic)
            {
                string v = UtilHelper.ValueText(kv.Value);
                if (v != "") sb.Append(kv.Key).Append('=').Append(v).Append('&');
            }
            return GetMD5(sb + keyName + "=" + key);
        }
    }
}
