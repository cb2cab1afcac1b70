/*
 * Holds the SM2 pieces shared by both SM2 wrapper classes: the sm2p256v1 domain, key construction
 * from raw bytes, key generation, signing, verifying, encryption and decryption. The wrappers
 * choose the signature encoding and the ciphertext layout mode and pass them in, and this class
 * does the BouncyCastle work.
 */
using System;
using System.Text;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace talmenex.Helper
{
    /// <summary>
    /// SM2/SM3 国密（曲线 sm2p256v1，默认用户ID 1234567812345678）
    /// </summary>
    public class SM2Helper
    {
        /// <summary>
        /// SM3 摘要
        /// </summary>
        public class SM3Digest : Org.BouncyCastle.Crypto.Digests.SM3Digest
        {
        }

        /// <summary>
        /// Used whenever a caller passes a null user ID; signer and verifier must use the same ID,
        /// because it is hashed into the signed digest.
        /// </summary>
        internal const string DefaultUserId = "1234567812345678";
        internal static readonly ECDomainParameters Domain = new ECDomainParameters(GMNamedCurves.GetByName("sm2p256v1"));

        /// <summary>
        /// SM2 签名，私钥为32字节，返回 r||s 的十六进制（大写）
        /// </summary>
        public static string SM2SignExt(byte[] data, string userId, byte[] privateKey)
        {
            // PlainDsaEncoding gives fixed-length r||s of 32 bytes each, so the hex string is 128
            // characters.
            return UtilHelper.ByteToHexStr(Sign(PrivateKey(privateKey), data, userId, PlainDsaEncoding.Instance));
        }

        internal static ECPrivateKeyParameters PrivateKey(byte[] d)
        {
            // Sign value 1 reads the bytes as an unsigned big-endian number, so a first byte of
            // 0x80 or more does not make the key negative.
            return new ECPrivateKeyParameters(new BigInteger(1, d), Domain);
        }

        /// <summary>
        /// 公钥点：04||x||y，或不带04的 x||y
        /// </summary>
        internal static ECPublicKeyParameters PublicKey(byte[] q)
        {
            // A 64-byte x||y gets the 04 uncompressed-point prefix added; anything else, such as a
            // 65-byte 04||x||y, is decoded as given.
            return new ECPublicKeyParameters(Domain.Curve.DecodePoint(q.Length == 64 ? Prefix04(q) : q), Domain);
        }

        internal static AsymmetricCipherKeyPair GenerateKeyPair()
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        internal static byte[] Sign(ECPrivateKeyParameters key, byte[] data, string userId, IDsaEncoding encoding)
        {
            SM2Signer signer = new SM2Signer(encoding);
            // The random source makes every signature different even for the same key and data;
            // the ID wrapper supplies the user ID or the default.
            signer.Init(true, new ParametersWithID(new ParametersWithRandom(key, new SecureRandom()), Encoding.UTF8.GetBytes(userId ?? DefaultUserId)));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        internal static bool Verify(ECPublicKeyParameters key, byte[] data, byte[] sign, string userId, IDsaEncoding encoding)
        {
            SM2Signer signer = new SM2Signer(encoding);
            // Verification needs no random source, only the public key and the same user ID used
            // for signing.
            signer.Init(false, new ParametersWithID(key, Encoding.UTF8.GetBytes(userId ?? DefaultUserId)));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.VerifySignature(sign);
        }

        /// <summary>
        /// SM2 加密，密文以 04||C1 开头
        /// </summary>
        internal static byte[] Encrypt(ECPublicKeyParameters key, byte[] data, SM2Engine.Mode mode)
        {
            // The mode decides whether the hash part C3 comes before or after the encrypted data
            // C2.
            SM2Engine engine = new SM2Engine(mode);
            engine.Init(true, new ParametersWithRandom(key, new SecureRandom()));
            return engine.ProcessBlock(data, 0, data.Length);
        }

        /// <summary>
        /// SM2 解密，密文的 C1 可带或不带 04 前缀
        /// </summary>
        internal static byte[] Decrypt(ECPrivateKeyParameters key, byte[] data, SM2Engine.Mode mode)
        {
            SM2Engine engine = new SM2Engine(mode);
            engine.Init(false, key);
            // Ciphertext that begins with 04 is first tried as it is; if that throws, the catch
            // falls through to the prefixed retry.
            if (data.Length > 0 && data[0] == 0x04)
            {
                try
                {
                    return engine.ProcessBlock(data, 0, data.Length);
                }
                catch (Exception)
                {
                    // 不带前缀而 x 恰以 04 开头的密文，下面补前缀再解
                }
            }
            // Reached both for ciphertext without a leading 04 and for a failed first attempt
            // above.
            byte[] full = Prefix04(data);
            return engine.ProcessBlock(full, 0, full.Length);
        }

        private static byte[] Prefix04(byte[] data)
        {
            byte[] full = new byte[data.Length + 1];
            full[0] = 0x04;
            Array.Copy(data, 0, full, 1, data.Length);
            return full;
        }
    }
}
