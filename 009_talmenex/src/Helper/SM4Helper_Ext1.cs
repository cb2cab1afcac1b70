/*
 * Encrypts and decrypts byte arrays with SM4 in ECB or CBC mode with PKCS7 padding; all four
 * methods build a one-shot BouncyCastle cipher through Run.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace talmenex.Helper
{
    /// <summary>
    /// SM4 国密对称加解密（PKCS7 填充）
    /// </summary>
    public class SM4Helper_Ext1
    {
        /// <summary>
        /// 随机密钥
        /// </summary>
        public static byte[] GenerateKey(int bits)
        {
            // The length is bits/8, so 128 gives 16 bytes, the key size SM4 uses.
            byte[] key = new byte[bits / 8];
            new SecureRandom().NextBytes(key);
            return key;
        }

        public static byte[] EncryptECB(byte[] data, byte[] key)
        {
            return Run("SM4/ECB/PKCS7Padding", true, data, new KeyParameter(key));
        }

        public static byte[] DecryptECB(byte[] data, byte[] key)
        {
            return Run("SM4/ECB/PKCS7Padding", false, data, new KeyParameter(key));
        }

        public static byte[] EncryptCBC(byte[] data, byte[] key, byte[] iv)
        {
            // CBC takes a 16-byte IV, matching the SM4 block size.
            return Run("SM4/CBC/PKCS7Padding", true, data, new ParametersWithIV(new KeyParameter(key), iv));
        }

        public static byte[] DecryptCBC(byte[] data, byte[] key, byte[] iv)
        {
            return Run("SM4/CBC/PKCS7Padding", false, data, new ParametersWithIV(new KeyParameter(key), iv));
        }

        private static byte[] Run(string algorithm, bool encrypt, byte[] data, ICipherParameters parameters)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher(algorithm);
            cipher.Init(encrypt, parameters);
            // Padding always adds 1 to 16 bytes, so 20 bytes of plaintext encrypt to 32 bytes and
            // 32 bytes encrypt to 48.
            return cipher.DoFinal(data);
        }
    }
}
