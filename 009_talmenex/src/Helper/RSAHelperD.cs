/*
 * Signs text with the first private key found in a PKCS#12 file and reports success as a bool,
 * putting either the Base64 signature or an error message in the out parameter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace talmenex.Helper
{
    /// <summary>
    /// 证书文件（pfx）签名
    /// </summary>
    public class RSAHelperD
    {
        /// <summary>
        /// 用 pfx 证书私钥对 UTF-8 文本做 MD5withRSA 签名；成功 sign 为 Base64，失败 sign 为错误信息
        /// </summary>
        public static bool SignMD5withRSA(string pfxFile, string password, string data, out string sign)
        {
            try
            {
                Pkcs12Store store;
                using (FileStream fs = File.OpenRead(pfxFile))
                {
                    store = new Pkcs12StoreBuilder().Build();
                    // A null password is loaded as an empty one.
                    store.Load(fs, (password ?? "").ToCharArray());
                }
                // Picks the first alias that holds a key; if none does, First throws and the catch
                // below turns that into a false result.
                string alias = store.Aliases.Cast<string>().First(a => store.IsKeyEntry(a));
                ISigner signer = SignerUtilities.GetSigner("MD5withRSA");
                signer.Init(true, store.GetKey(alias).Key);
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                signer.BlockUpdate(bytes, 0, bytes.Length);
                sign = Convert.ToBase64String(signer.GenerateSignature());
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, from opening the file to generating the signature, ends here.
                sign = "签名异常:" + ex.Message;
                return false;
            }
        }
    }
}
