// Shared by the stand-ins for the gateways whose requests or replies are encrypted (bjzf, yft, yd5, zhyh, wp, wfyh,
// Lyb, cs7, cslg, nsh5): the gateway's own RSA key pairs (made on first use, one set per process), its certificate and pfx files, RSA block
// encryption, and the settings answer. Orders are kept in RsaFamilyBook.
// POST <prefix>settings with a folder as body writes the key files the provider reads into that folder and answers
// the provider's [UNIONPAY] settings (the gateway's address and public keys, the merchant keys the gateway made) as
// kmjxc.ini text, e.g. curl -s -d "$PWD" http://127.0.0.1:18080/bjzf/settings > kmjxc.ini
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace PayGateway.Providers
{
    public abstract class SealedProvider : IGatewayHttpProvider
    {
        protected readonly RsaFamilyBook Book;

        protected SealedProvider(string tag)
        {
            Book = new RsaFamilyBook(tag);
        }

        public abstract string Prefix { get; }

        public string Handle(string path, string body)
        {
            return Handle(path.Substring(Prefix.Length), "", new NameValueCollection(), body, new WebHeaderCollection());
        }

        public string Handle(HttpListenerRequest request, string body, WebHeaderCollection answerHeaders)
        {
            string path = request.Url.AbsolutePath;
            if (path == Prefix + "settings")
                return "[UNIONPAY]\r\n" + string.Join("\r\n", Settings("http://" + request.Url.Authority + Prefix, body.Trim())) + "\r\n";
            int q = request.RawUrl.IndexOf('?');
            return Handle(path.Substring(Prefix.Length), q < 0 ? "" : request.RawUrl.Substring(q + 1), request.Headers, body, answerHeaders);
        }

        /// <summary>
        /// 接口的 ini 设置行（key=value）；dir 为写密钥文件的目录
        /// </summary>
        protected abstract string[] Settings(string url, string dir);

        /// <summary>
        /// 应答一个请求：op 为前缀后的路径，query 为原始查询串
        /// </summary>
        protected abstract string Handle(string op, string query, NameValueCollection headers, string body, WebHeaderCollection answerHeaders);
    }

    /// <summary>
    /// RSA key pairs, PKCS#1 block encryption, certificate and pfx files
    /// </summary>
    public static class Sealed
    {
        private static readonly SecureRandom Random = new SecureRandom();

        private static readonly System.Collections.Generic.Dictionary<string, AsymmetricCipherKeyPair> Pairs = new System.Collections.Generic.Dictionary<string, AsymmetricCipherKeyPair>();

        /// <summary>The named key pair of this process (made on first use)</summary>
        public static AsymmetricCipherKeyPair Pair(string name, int bits = 1024)
        {
            lock (Pairs)
            {
                if (!Pairs.TryGetValue(name, out AsymmetricCipherKeyPair pair)) Pairs[name] = pair = NewPair(bits);
                return pair;
            }
        }

        public static AsymmetricCipherKeyPair NewPair(int bits = 1024)
        {
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new RsaKeyGenerationParameters(BigInteger.ValueOf(65537), Random, bits, 25));
            return generator.GenerateKeyPair();
        }

        /// <summary>X.509 public key, Base64</summary>
        public static string PublicKey(AsymmetricCipherKeyPair pair)
        {
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());
        }

        /// <summary>PKCS#8 (or PKCS#1) private key, Base64</summary>
        public static string PrivateKey(AsymmetricCipherKeyPair pair, bool pkcs1 = false)
        {
            PrivateKeyInfo info = PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private);
            return Convert.ToBase64String(pkcs1 ? info.ParsePrivateKey().GetDerEncoded() : info.GetDerEncoded());
        }

        /// <summary>
        /// RSA/ECB/PKCS1 in blocks (modulus - 11 bytes in, modulus bytes out); a private key encrypts with block type 1
        /// </summary>
        public static byte[] Rsa(bool encrypt, AsymmetricKeyParameter key, byte[] data)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
            cipher.Init(encrypt, key);
            int size = ((RsaKeyParameters)key).Modulus.BitLength / 8 - (encrypt ? 11 : 0);
            using (MemoryStream ms = new MemoryStream())
            {
                for (int offset = 0; offset < data.Length; offset += size)
                {
                    byte[] block = cipher.DoFinal(data, offset, Math.Min(size, data.Length - offset));
                    ms.Write(block, 0, block.Length);
                }
                return ms.ToArray();
            }
        }

        public static string Rsa64(AsymmetricKeyParameter key, string text)
        {
            return Convert.ToBase64String(Rsa(true, key, System.Text.Encoding.UTF8.GetBytes(text)));
        }

        public static string Unrsa64(AsymmetricKeyParameter key, string base64)
        {
            return System.Text.Encoding.UTF8.GetString(Rsa(false, key, Convert.FromBase64String(base64)));
        }

        /// <summary>PEM text of a Base64 DER key</summary>
        public static string Pem(string type, string base64)
        {
            string body = string.Join("\n", Enumerable.Range(0, (base64.Length + 63) / 64).Select(i => base64.Substring(i * 64, Math.Min(64, base64.Length - i * 64))));
            return "-----BEGIN " + type + "-----\n" + body + "\n-----END " + type + "-----\n";
        }

        /// <summary>Self-signed certificate of the key pair</summary>
        public static X509Certificate Certificate(AsymmetricCipherKeyPair pair, string name)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            X509Name subject = new X509Name("CN=" + name);
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(pair.Public);
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private, Random));
        }

        /// <summary>pfx file with the key pair and its certificate</summary>
        public static void WritePfx(string file, AsymmetricCipherKeyPair pair, string name, string password)
        {
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            X509CertificateEntry cert = new X509CertificateEntry(Certificate(pair, name));
            store.SetCertificateEntry(name, cert);
            store.SetKeyEntry(name, new AsymmetricKeyEntry(pair.Private), new[] { cert });
            using (FileStream fs = File.Create(file)) store.Save(fs, password.ToCharArray(), Random);
        }
    }
}
