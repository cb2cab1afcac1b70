/*
 * Wraps SM2Helper for callers that hold keys as bytes or as BouncyCastle parameters. It uses
 * C1C3C2 ciphertext order and DER-encoded signatures rather than the plain r||s form of
 * SM2Helper_Ext1.
 */
using io.soft.algorithm.api;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace talmenex.Helper
{
    /// <summary>
    /// SM2 国密（字节密钥）：密文为 04||C1C3C2，签名为 DER
    /// </summary>
    public class SM2Helper_Ext2
    {
        /// <summary>
        /// 生成密钥对
        /// </summary>
        public static SM2KeyPair GenerateKeyPair()
        {
            return new SM2KeyPair(SM2Helper.GenerateKeyPair());
        }

        /// <summary>
        /// DER（X.509）公钥
        /// </summary>
        public static AsymmetricKeyParameter GetPublicKeyFormDER(byte[] der)
        {
            // Parses a DER SubjectPublicKeyInfo into a key parameter that Encrypt accepts.
            return PublicKeyFactory.CreateKey(der);
        }

        /// <summary>
        /// 公钥加密
        /// </summary>
        public static byte[] Encrypt(AsymmetricKeyParameter publicKey, byte[] data)
        {
            // The cast throws InvalidCastException unless the key is an EC public key.
            return SM2Helper.Encrypt((ECPublicKeyParameters)publicKey, data, SM2Engine.Mode.C1C3C2);
        }

        /// <summary>
        /// 私钥（32字节）解密
        /// </summary>
        public static byte[] Decrypt(byte[] privateKey, byte[] data)
        {
            return SM2Helper.Decrypt(SM2Helper.PrivateKey(privateKey), data, SM2Engine.Mode.C1C3C2);
        }

        /// <summary>
        /// 私钥（32字节）签名
        /// </summary>
        public static byte[] Sign(byte[] privateKey, byte[] data)
        {
            // StandardDsaEncoding writes r and s as an ASN.1 DER sequence, so the signature length
            // can vary by a few bytes from one signature to the next.
            return SM2Helper.Sign(SM2Helper.PrivateKey(privateKey), data, null, StandardDsaEncoding.Instance);
        }
    }
}
