/*
 * Encrypts text with an RSA public key and decrypts it with a private key, splitting the input
 * into PKCS#1 v1.5 blocks and joining the per-block results; both public methods load keys through
 * RsaKeyHelper and share Blocks.
 */
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using talmenex.Km_UnionPayAll;

namespace talmenex.Helper
{
    /// <summary>
    /// RSA/ECB/PKCS1 分块加解密
    /// </summary>
    public class RSAHelperA
    {
        /// <summary>
        /// 公钥（X.509 Base64）分块加密 UTF-8 明文，每块 模长-11 字节，返回 Base64
        /// </summary>
        public string ResEncryptData(string data, string publicKey)
        {
            AsymmetricKeyParameter key = RsaKeyHelper.loadPublicKey(publicKey);
            // PKCS#1 padding takes 11 bytes per block, so a 1024-bit key gives 128-11 = 117
            // plaintext bytes; 300 bytes then become blocks of 117, 117 and 66, each encrypting to
            // 128 bytes, 384 in all.
            return Convert.ToBase64String(Blocks(true, key, Encoding.UTF8.GetBytes(data), ((RsaKeyParameters)key).Modulus.BitLength / 8 - 11));
        }

        /// <summary>
        /// 私钥（PKCS#8 或 PKCS#1 Base64）按128字节分块解密 Base64 密文，返回 UTF-8 明文
        /// </summary>
        public string ResDecryptData_MAX128(string data, string privateKey)
        {
            // Each ciphertext block is modulus-sized, so the fixed 128 fits only ciphertext
            // produced with a 1024-bit key.
            return Encoding.UTF8.GetString(Blocks(false, RsaKeyHelper.loadPrivateKey(privateKey), Convert.FromBase64String(data), 128));
        }

        internal static byte[] Blocks(bool encrypt, AsymmetricKeyParameter key, byte[] data, int blockSize)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
            cipher.Init(encrypt, key);
            using (MemoryStream ms = new MemoryStream())
            {
                // Empty input skips the loop and yields an empty array, which becomes "" in Base64
                // or in UTF-8.
                for (int offset = 0; offset < data.Length; offset += blockSize)
                {
                    byte[] block = cipher.DoFinal(data, offset, Math.Min(blockSize, data.Length - offset));
                    ms.Write(block, 0, block.Length);
                }
                return ms.ToArray();
            }
        }
    }
}
