/*
 * Converts RSA keys given as Base64 or PEM text into the XML RSAKeyValue form that .NET's RSA
 * classes read. Both public methods parse the key through RsaKeyHelper. Each BigInteger is then
 * written by B64 as unsigned big-endian bytes in Base64, left-padded to a fixed width when a width
 * is given.
 */
using System;
using Org.BouncyCastle.Crypto.Parameters;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Java 格式 RSA 密钥转 .NET XML 格式
    /// </summary>
    public class PayUtils
    {
        /// <summary>
        /// 私钥（PKCS#8 或 PKCS#1 Base64）转 XML
        /// </summary>
        public static string RSAPrivateKeyJava2DotNet(string privateKey)
        {
            // If loadPrivateKey returns anything other than an RSA CRT private key, this cast
            // throws InvalidCastException.
            RsaPrivateCrtKeyParameters k = (RsaPrivateCrtKeyParameters)RsaKeyHelper.loadPrivateKey(privateKey);
            // .NET 要求 D 与模数等长，P、Q、DP、DQ、InverseQ 为其一半，不足补前导0
            int n = k.Modulus.ToByteArrayUnsigned().Length, h = (n + 1) / 2;
            return "<RSAKeyValue><Modulus>" + B64(k.Modulus, n) + "</Modulus><Exponent>" + B64(k.PublicExponent, 0)
                + "</Exponent><P>" + B64(k.P, h) + "</P><Q>" + B64(k.Q, h) + "</Q><DP>" + B64(k.DP, h) + "</DP><DQ>" + B64(k.DQ, h)
                + "</DQ><InverseQ>" + B64(k.QInv, h) + "</InverseQ><D>" + B64(k.Exponent, n) + "</D></RSAKeyValue>";
        }

        /// <summary>
        /// 公钥（X.509 Base64）转 XML
        /// </summary>
        public static string RSAPublicKeyJava2DotNet(string publicKey)
        {
            RsaKeyParameters k = (RsaKeyParameters)RsaKeyHelper.loadPublicKey(publicKey);
            // Passing length 0 disables padding, so the modulus and exponent are written at their
            // minimal byte length.
            return "<RSAKeyValue><Modulus>" + B64(k.Modulus, 0) + "</Modulus><Exponent>" + B64(k.Exponent, 0) + "</Exponent></RSAKeyValue>";
        }

        private static string B64(Org.BouncyCastle.Math.BigInteger value, int length)
        {
            byte[] b = value.ToByteArrayUnsigned();
            // A value that is already at or above the requested length is left unchanged. Shorter
            // values are copied right-aligned into a zero-filled array. For example, a 127-byte P
            // with h = 128 gains one leading 0x00.
            if (b.Length < length)
            {
                byte[] p = new byte[length];
                Array.Copy(b, 0, p, length - b.Length, b.Length);
                b = p;
            }
            return Convert.ToBase64String(b);
        }
    }
}
