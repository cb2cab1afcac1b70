using System;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;

namespace vallanor.collect.plugins.core.Helper
{
    /// <summary>
    /// 加解密（结果为Base64）
    /// </summary>
    public static class EncryptHelper
    {
        /// <summary>
        /// AES-256/ECB/PKCS7，密钥为32位字符串的UTF8字节
        /// </summary>
        public static string EncryptAes(string text, string key)
        {
            using (var aes = CreateAes(key))
            using (var encryptor = aes.CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        public static string DecryptAes(string text, string key)
        {
            using (var aes = CreateAes(key))
            using (var decryptor = aes.CreateDecryptor())
            {
                var bytes = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(key);
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.PKCS7;
            return aes;
        }

        /// <summary>
        /// RSA公钥（Base64 SubjectPublicKeyInfo）PKCS#1 v1.5加密
        /// </summary>
        public static string EncryptRsaByPublicKey(string text, string publicKey)
        {
            var key = PublicKeyFactory.CreateKey(Convert.FromBase64String(publicKey));
            IAsymmetricBlockCipher cipher = new Pkcs1Encoding(new RsaEngine());
            cipher.Init(true, key);
            var bytes = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(cipher.ProcessBlock(bytes, 0, bytes.Length));
        }

        /// <summary>
        /// DES/CBC/PKCS7解密，密钥与向量均为8位key
        /// </summary>
        public static string DecryptDes(string text, string key)
        {
            using (var des = DES.Create())
            {
                des.Key = des.IV = Encoding.UTF8.GetBytes(key);
                using (var decryptor = des.CreateDecryptor())
                {
                    var bytes = Convert.FromBase64String(text);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 0, bytes.Length));
                }
            }
        }
    }
}
