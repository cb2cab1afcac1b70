/*
 * Offers SM2 signing, verification, and C1C2C3 encryption and decryption over hex-encoded keys and
 * data. It converts the hex with UtilHelper and passes the default user ID and plain r||s encoding
 * to SM2Helper.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;

namespace talmenex.Helper
{
    /// <summary>
    /// SM2 国密（十六进制密钥与密文）：签名为 r||s，密文为 C1C2C3
    /// </summary>
    public class SM2Helper_Ext1
    {
        /// <summary>
        /// 签名 UTF-8 文本，返回十六进制（大写）
        /// </summary>
        public string CreatSign(string privateKeyHex, string content)
        {
            // A null user ID makes SM2Helper use its default, so VerifySign checks these
            // signatures without any extra setup.
            return UtilHelper.ByteToHexStr(SM2Helper.Sign(SM2Helper.PrivateKey(UtilHelper.StrToHexByte(privateKeyHex)), Encoding.UTF8.GetBytes(content), null, PlainDsaEncoding.Instance));
        }

        /// <summary>
        /// 验签
        /// </summary>
        public bool VerifySign(string publicKeyHex, string content, string signHex)
        {
            // The public key hex may be 128 characters (x||y) or 130 characters with a leading 04.
            return SM2Helper.Verify(SM2Helper.PublicKey(UtilHelper.StrToHexByte(publicKeyHex)), Encoding.UTF8.GetBytes(content), UtilHelper.StrToHexByte(signHex), null, PlainDsaEncoding.Instance);
        }

        /// <summary>
        /// 加密 UTF-8 文本，返回十六进制密文（大写，04||C1C2C3）
        /// </summary>
        public string EncryptC1C2C3(string publicKeyHex, string content)
        {
            return UtilHelper.ByteToHexStr(SM2Helper.Encrypt(SM2Helper.PublicKey(UtilHelper.StrToHexByte(publicKeyHex)), Encoding.UTF8.GetBytes(content), SM2Engine.Mode.C1C2C3));
        }

        /// <summary>
        /// 解密十六进制密文，返回明文的十六进制（大写）
        /// </summary>
        public string DeceyptC1C2C3(string privateKeyHex, string cipherHex)
        {
            // The plaintext comes back as the hex of its bytes, not as text; a caller who wants
            // the string must decode the hex and then the UTF-8.
            return UtilHelper.ByteToHexStr(SM2Helper.Decrypt(SM2Helper.PrivateKey(UtilHelper.StrToHexByte(privateKeyHex)), UtilHelper.StrToHexByte(cipherHex), SM2Engine.Mode.C1C2C3));
        }
    }
}
