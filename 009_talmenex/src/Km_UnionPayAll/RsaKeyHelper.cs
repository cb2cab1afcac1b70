/*
 * Parses RSA keys from Base64 DER text, with or without PEM armour lines, into BouncyCastle key
 * parameters. Every loader first strips the armour and whitespace with KeyClear, then decodes the
 * Base64. loadPrivateKey tries the PKCS#8 wrapper first and falls back to the bare PKCS#1
 * structure, so PayUtils accepts either private-key form.
 */
using System;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// RSA 密钥读取（Base64 或 PEM 文本）
    /// </summary>
    public class RsaKeyHelper
    {
        /// <summary>
        /// 去掉 PEM 头尾行与空白，只留 Base64 正文
        /// </summary>
        public static string KeyClear(string key)
        {
            // The inner replace drops any marker of the form -----...-----, such as a BEGIN or END
            // line. The outer replace removes all whitespace, including line breaks inside the
            // body. A null key becomes an empty string.
            return Regex.Replace(Regex.Replace(key ?? "", "-----[^-]+-----", ""), @"\s", "");
        }

        /// <summary>
        /// PKCS#1 私钥
        /// </summary>
        public static AsymmetricKeyParameter loadPrivateKeyPk1(string privateKey)
        {
            RsaPrivateKeyStructure k = RsaPrivateKeyStructure.GetInstance(Convert.FromBase64String(KeyClear(privateKey)));
            // PKCS#1 fields map onto the CRT parameters in this order: Prime1 and Prime2 are P and
            // Q, Exponent1 and Exponent2 are DP and DQ, and Coefficient is QInv.
            return new RsaPrivateCrtKeyParameters(k.Modulus, k.PublicExponent, k.PrivateExponent, k.Prime1, k.Prime2, k.Exponent1, k.Exponent2, k.Coefficient);
        }

        /// <summary>
        /// PKCS#8 私钥
        /// </summary>
        public static AsymmetricKeyParameter loadPrivateKeyPk8(string privateKey)
        {
            return PrivateKeyFactory.CreateKey(Convert.FromBase64String(KeyClear(privateKey)));
        }

        /// <summary>
        /// 私钥，PKCS#8 或 PKCS#1
        /// </summary>
        public static AsymmetricKeyParameter loadPrivateKey(string privateKey)
        {
            try
            {
                return loadPrivateKeyPk8(privateKey);
            }
            catch (Exception)
            {
                // Any exception from the PKCS#8 attempt, including bad Base64, leads to this
                // PKCS#1 attempt. If this attempt also fails, its exception reaches the caller.
                return loadPrivateKeyPk1(privateKey);
            }
        }

        /// <summary>
        /// X.509 公钥
        /// </summary>
        public static AsymmetricKeyParameter loadPublicKey(string publicKey)
        {
            return PublicKeyFactory.CreateKey(Convert.FromBase64String(KeyClear(publicKey)));
        }
    }
}
