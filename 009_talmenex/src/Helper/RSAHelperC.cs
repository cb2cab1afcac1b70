/*
 * Converts text to and from base64 RSA ciphertext with BouncyCastle using PKCS#1 v1.5 padding, and
 * processes the data in chunks because a single RSA operation accepts only a bounded input. Keys
 * arrive as base64 DER: public keys as X.509 SubjectPublicKeyInfo and private keys as PKCS#8
 * PrivateKeyInfo. EncryptByPub splits UTF-8 plaintext into MAX_ENCRYPT_BLOCK pieces and appends
 * each encrypted piece. The two decrypt methods split the decoded ciphertext back into blocks and
 * UTF-8 decode the joined output. Each call builds its own cipher, so the only state the methods
 * share is the two static block-size fields.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace talmenex.Helper
{
    /// <summary>
    /// rsa加解密辅助类
    /// </summary>
    public class RSAHelperC
    {
        /// <summary>
        /// 公钥加密
        /// </summary>
        /// <param name="content">代加密数据明文</param>
        /// <param name="publicKey">公钥</param>
        /// <returns>加密后的数据，base64编码</returns>
        public string EncryptByPub(string content, string publicKey)
        {
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter pubKey = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Org.BouncyCastle.Asn1.X509.SubjectPublicKeyInfo.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(Convert.FromBase64String(publicKey))));
            // Because DoFinal resets the cipher, this one cipher object can process every chunk in
            // turn.
            Org.BouncyCastle.Crypto.IBufferedCipher c = Org.BouncyCastle.Security.CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
            c.Init(true, pubKey);
            byte[] byteData = Encoding.UTF8.GetBytes(content);
            using (MemoryStream mStream = new MemoryStream())
            {
                int inLength = byteData.Length;
                int offset = 0;
                byte[] buffer = new byte[0];
                // For example, 120 UTF-8 bytes go through as chunks of 53, 53 and 14 bytes, giving
                // three DoFinal outputs appended in order. Empty content skips the loop, so the
                // result encodes zero bytes.
                while (inLength - offset > 0)//分块加密
                {
                    if (inLength - offset > MAX_ENCRYPT_BLOCK)
                    {
                        buffer = c.DoFinal(byteData, offset, MAX_ENCRYPT_BLOCK);
                        offset += MAX_ENCRYPT_BLOCK;
                    }
                    else
                    {
                        buffer = c.DoFinal(byteData, offset, inLength - offset);
                        offset = inLength;
                    }
                    mStream.Write(buffer, 0, buffer.Length);
                }
                // The ciphertext blocks are concatenated without separators, so decryption must
                // split them again by block length.
                return Convert.ToBase64String(mStream.ToArray());
            }
        }

        /// <summary>
        /// 私钥解密
        /// </summary>
        /// <param name="strParam">已加密数据base64编码的</param>
        /// <param name="privateKey">私钥</param>
        /// <returns>加密前的原始数据</returns>
        public string DecryptByPri(string strParam, string privateKey)
        {
            string rt = "";
            // Any failure, including bad base64, key parsing or padding errors, is rethrown as a
            // plain Exception that keeps only the inner message.
            try
            {
                //得到私钥
                Org.BouncyCastle.Crypto.AsymmetricKeyParameter priKey = Org.BouncyCastle.Security.PrivateKeyFactory.CreateKey(Org.BouncyCastle.Asn1.Pkcs.PrivateKeyInfo.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(Convert.FromBase64String(privateKey))));
                Org.BouncyCastle.Crypto.IBufferedCipher c = Org.BouncyCastle.Security.CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
                c.Init(false, priKey);
                byte[] cipher = Convert.FromBase64String(strParam);//加密串进行64解码
                // Each DoFinal call decrypts one ciphertext block as long as the key modulus,
                // and the plaintext pieces are joined before UTF-8 decoding.
                int blockSize = c.GetBlockSize();
                using (MemoryStream mStream = new MemoryStream())
                {
                    for (int i = 0; i < cipher.Length; i += blockSize)
                    {
                        // If the ciphertext is 256 bytes and the block size is 128, this runs at
                        // offsets 0 and 128. A shorter trailing remainder is passed as it is.
                        byte[] plainBlock = c.DoFinal(cipher, i, Math.Min(blockSize, cipher.Length - i));
                        mStream.Write(plainBlock, 0, plainBlock.Length);
                    }
                    rt = Encoding.UTF8.GetString(mStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                throw new Exception("解密异常:" + ex.Message);
            }
            return rt;
        }

        /// <summary>
        /// Runs the RSA operation with a public key on ciphertext produced with the matching
        /// private key, and recovers UTF-8 text. Unlike DecryptByPri, it does not wrap exceptions.
        /// </summary>
        public string DecryptByPublicKey(string content, string publicKey)
        {
            Org.BouncyCastle.Crypto.AsymmetricKeyParameter pubKey = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Org.BouncyCastle.Asn1.X509.SubjectPublicKeyInfo.GetInstance(Org.BouncyCastle.Asn1.Asn1Object.FromByteArray(Convert.FromBase64String(publicKey))));
            Org.BouncyCastle.Crypto.IBufferedCipher c = Org.BouncyCastle.Security.CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
            c.Init(false, pubKey);

            byte[] byteData = Convert.FromBase64String(content);
            using (MemoryStream mStream = new MemoryStream())
            {
                int inLength = byteData.Length;
                int offset = 0;
                byte[] buffer = new byte[0];
                // This step assumes every ciphertext block is exactly MAX_DECRYPT_BLOCK bytes, so
                // the key size has to match that value.
                while (inLength - offset > 0)//分块解密
                {
                    if (inLength - offset > MAX_DECRYPT_BLOCK)
                    {
                        buffer = c.DoFinal(byteData, offset, MAX_DECRYPT_BLOCK);
                        offset += MAX_DECRYPT_BLOCK;
                    }
                    else
                    {
                        buffer = c.DoFinal(byteData, offset, inLength - offset);
                        offset = inLength;
                    }
                    mStream.Write(buffer, 0, buffer.Length);
                }
                return Encoding.UTF8.GetString(mStream.ToArray());
            }
        }
        /// <summary>
        /// Plaintext chunk size used only by EncryptByPub. It is static and not readonly, so it is
        /// shared by all instances.
        /// </summary>
        private static int MAX_ENCRYPT_BLOCK = 53;
        /// <summary>
        /// Ciphertext block size used only by DecryptByPublicKey. DecryptByPri asks the cipher for
        /// its block size instead.
        /// </summary>
        private static int MAX_DECRYPT_BLOCK = 128;//1024/8
    }
}
