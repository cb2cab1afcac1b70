/*
 * Computes SHA-256 digests of UTF-8 text and returns them as lowercase hex or as base64. The
 * static methods are stateless, and each call creates its own hash provider.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace talmenex.Helper
{
    public class Sha256Helper
    {
        public static string GetResultHex(string content)
        {
            // A null input throws here, before the try, so that exception is not wrapped.
            byte[] tmp = System.Text.Encoding.UTF8.GetBytes(content);
            try
            {
                SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                byte[] result = sha256.ComputeHash(tmp);

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < result.Length; i++)
                {
                    // "x2" writes two lowercase hex digits per byte, so the 32-byte digest becomes
                    // 64 characters.
                    sb.Append(result[i].ToString("x2"));
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("GetSHA256HashFromString() fail,error:" + ex.Message);
            }
        }
        public static string GetSHA256HashFromString(string strData)
        {
            byte[] bytValue = System.Text.Encoding.UTF8.GetBytes(strData);
            try
            {
                SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
                // The 32-byte digest encodes to 44 base64 characters that end in one '=' pad.
                return Convert.ToBase64String(sha256.ComputeHash(bytValue));
            }
            catch (Exception ex)
            {
                throw new Exception("GetSHA256HashFromString() fail,error:" + ex.Message);
            }
        }
    }
}
