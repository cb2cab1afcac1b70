/*
 * Encrypts and decrypts UTF-8 text with AES in ECB mode with PKCS7 padding, exchanging ciphertext
 * as Base64. genAESKey fills a 16-byte key from the cryptographic random generator. The same key
 * bytes must go to AESEncrypt and AESDecrypt, and both run through Transform, which creates a new
 * Aes instance per call.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace talmenex.Helper
{
    /// <summary>
    /// AES/ECB/PKCS7 加解密（随机密钥），密文 Base64
    /// </summary>
    public class AESHelper
    {
        /// <summary>
        /// 生成128位随机密钥
        /// </summary>
        public static byte[] genAESKey()
        {
            byte[] key = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            return key;
        }

        /// <summary>
        /// 加密 UTF-8 明文，返回 Base64
        /// </summary>
        public static string AESEncrypt(string text, byte[] key)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(Transform(true, data, key));
        }

        /// <summary>
        /// 解密 Base64 密文，返回 UTF-8 明文
        /// </summary>
        public static string AESDecrypt(string text, byte[] key)
        {
            return Encoding.UTF8.GetString(Transform(false, Convert.FromBase64String(text), key));
        }

        private static byte[] Transform(bool encrypt, byte[] data, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                {
                    // PKCS7 always adds 1 to 16 bytes, so 5 bytes of text encrypt to 16 and
                    // exactly 16 bytes encrypt to 32. The key length picks AES-128, 192 or 256,
                    // and any other length throws at aes.Key.
                    return t.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
