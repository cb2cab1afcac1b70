using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using talmenex.Km_UnionPayAll;

namespace talmenex.Helper
{
    /// <summary>
    /// RSA 签名（私钥为 PKCS#8 或 PKCS#1 Base64/PEM）与公钥加密
    /// </summary>
    public class RSAHelperB
    {
        /// <summary>
        /// SHA1withRSA 签名 UTF-8 文本，返回 Base64
        /// </summary>
        public static string CreateSignRSA(string data, string privateKey)
        {
            return Sign("SHA1withRSA", data, privateKey);
        }

        /// <summary>
        /// 参数排序后（见 datasort）SHA1withRSA 签名；flag 为调用方保留参数，不影响结果
        /// </summary>
        public static string CreateSignRSA(Dictionary<string, object> data, string privateKey, string flag)
        {
            return Sign("SHA1withRSA", datasort(data), privateKey);
        }

        /// <summary>
        /// 参数排序后（见 datasort）SHA256withRSA 签名；flag 为调用方保留参数，不影响结果
        /// </summary>
        public static string CreateSignRSA2(Dictionary<string, object> data, string privateKey, string flag = "")
        {
            return Sign("SHA256withRSA", datasort(data), privateKey);
        }

        /// <summary>
        /// SHA256withRSA 签名 UTF-8 文本（私钥在前），返回 Base64
        /// </summary>
        public static string CreateSignRSA2(string privateKey, string data)
        {
            return Sign("SHA256withRSA", data, privateKey);
        }

        /// <summary>
        /// MD5withRSA 签名 UTF-8 文本，返回 Base64
        /// </summary>
        public static string CreateMD5withRSA_Ext(string data, string privateKey)
        {
            return Sign("MD5withRSA", data, privateKey);
        }

        /// <summary>
        /// 公钥（X.509 Base64）分块加密 UTF-8 明文，返回 Base64
        /// </summary>
        public static string RSAEncrypt(string data, string publicKey)
        {
            return new RSAHelperA().ResEncryptData(data, publicKey);
        }

        /// <summary>
        /// JSON 对象按键名 ASCII 排序后的紧凑 JSON 文本
        /// </summary>
        public static string JsonSort(JObject json)
        {
            return new JObject(json.Properties().OrderBy(p => p.Name, StringComparer.Ordinal)).ToString(Formatting.None);
        }

        /// <summary>
        /// 参数按键名 ASCII 排序拼成 k1=v1&amp;k2=v2，空值不参与
        /// </summary>
        public static string datasort(Dictionary<string, object> dic)
        {
            return UtilHelper.datasort(dic);
        }

        private static string Sign(string algorithm, string data, string privateKey)
        {
            ISigner signer = SignerUtilities.GetSigner(algorithm);
            signer.Init(true, RsaKeyHelper.loadPrivateKey(privateKey));
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            signer.BlockUpdate(bytes, 0, bytes.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }
    }
}
