/*
 * AES helpers in ECB mode with PKCS7 padding, using the key string's UTF-8 bytes directly as the
 * AES key. The public methods only convert text and encodings around the shared Transform.
 * Transform logs any cryptographic error and returns null, and callers turn that null into an
 * empty string. After decryption, an empty result can therefore mean either a failure or an empty
 * plaintext.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace talmenex._AES
{
    /// <summary>
    /// AES/ECB/PKCS7 加解密，密钥为字符串的 UTF-8 字节（16/24/32位）；出错返回空串
    /// </summary>
    public class Km_UnionAES
    {
        /// <summary>
        /// 加密，返回密文十六进制（大写）
        /// </summary>
        public static string AES_EncryptECB(string text, string key)
        {
            // Null text is encrypted as an empty string, which still produces one full 16-byte
            // padding block.
            byte[] data = Transform(true, Encoding.UTF8.GetBytes(text ?? ""), key);
            // BitConverter gives "AB-CD-..."; removing the hyphens leaves uppercase hex, two
            // characters per byte.
            return data == null ? "" : BitConverter.ToString(data).Replace("-", "");
        }

        /// <summary>
        /// 加密，返回密文 Base64
        /// </summary>
        public static string AES_EncryptECB_base64(string text, string key)
        {
            byte[] data = Transform(true, Encoding.UTF8.GetBytes(text ?? ""), key);
            return data == null ? "" : Convert.ToBase64String(data);
        }

        /// <summary>
        /// 解密 Base64 密文，明文按 encoding（默认 UTF-8）读出
        /// </summary>
        public static string AES_DecryptECB_base64(string text, string key, Encoding encoding = null)
        {
            byte[] data;
            try
            {
                // Bad Base64 throws here, before Transform's own handler can see it, so it is
                // caught separately.
                data = Transform(false, Convert.FromBase64String(text ?? ""), key);
            }
            catch (FormatException ex)
            {
                Km_Log.WriteLog("AES解密异常:" + ex.Message);
                return "";
            }
            // A null encoding means UTF-8. With UTF-8, invalid bytes become replacement characters
            // rather than raising an error.
            return data == null ? "" : (encoding ?? Encoding.UTF8).GetString(data);
        }

        private static byte[] Transform(bool encrypt, byte[] data, string key)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    // The key must be 16, 24 or 32 UTF-8 bytes, so multi-byte characters count
                    // more than once. Any other size makes this setter throw, and the catch below
                    // turns that into null.
                    aes.Key = Encoding.UTF8.GetBytes(key ?? "");
                    // ECB uses no IV, so none is set.
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    {
                        // Decrypting with the wrong key usually fails the padding check and ends
                        // in the catch.
                        return t.TransformFinalBlock(data, 0, data.Length);
                    }
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("AES加解密异常:" + ex.Message);
                return null;
            }
        }
    }
}
