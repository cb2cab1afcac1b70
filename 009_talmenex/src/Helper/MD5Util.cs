/*
 * Hashes a string's bytes in the named character set with MD5 and returns the hex text made by
 * UtilHelper.ByteToHexStr. A null input is treated as empty text, and charset must be a name
 * Encoding.GetEncoding accepts.
 */
using System.Security.Cryptography;
using System.Text;

namespace talmenex.Helper
{
    /// <summary>
    /// MD5 摘要（指定字符集）
    /// </summary>
    public class MD5Util
    {
        /// <summary>
        /// MD5，32位大写十六进制
        /// </summary>
        public static string GetMD5(string encypStr, string charset)
        {
            using (MD5 md5 = MD5.Create())
            {
                return UtilHelper.ByteToHexStr(md5.ComputeHash(Encoding.GetEncoding(charset).GetBytes(encypStr ?? "")));
            }
        }
    }
}
