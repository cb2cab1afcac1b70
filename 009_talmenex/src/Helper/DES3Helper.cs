/*
 * Encrypts UTF-8 text with Triple DES in ECB mode with PKCS7 padding through BouncyCastle and
 * returns Base64. A null text is encrypted as empty text.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace talmenex.Helper
{
    /// <summary>
    /// 3DES 加密
    /// </summary>
    public class DES3Helper
    {
        /// <summary>
        /// 3DES/ECB/PKCS7 加密 UTF-8 明文，返回 Base64。密钥取 UTF-8 字节：16位时按 K1K2K1，否则取前24位（不足补0）
        /// </summary>
        public static string EncryptExt(string text, string key)
        {
            byte[] kb = Encoding.UTF8.GetBytes(key ?? "");
            byte[] k = new byte[24];
            Array.Copy(kb, k, Math.Min(kb.Length, 24));
            // A 16-byte key is expanded to K1K2K1 by copying its bytes 0–7 into positions 16–23.
            // Keys of other lengths keep only their first 24 bytes.
            if (kb.Length == 16) Array.Copy(kb, 0, k, 16, 8);
            IBufferedCipher cipher = CipherUtilities.GetCipher("DESede/ECB/PKCS7Padding");
            cipher.Init(true, new KeyParameter(k));
            return Convert.ToBase64String(cipher.DoFinal(Encoding.UTF8.GetBytes(text ?? "")));
        }
    }
}
