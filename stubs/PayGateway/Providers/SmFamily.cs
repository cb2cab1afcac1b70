// Shared by the stand-ins for the gateways with Chinese national crypto (czyh, gf1, glyh2, ccts): the gateway's own
// SM2 key pairs (made on first use, one set per process), SM2 encryption and signatures (user id 1234567812345678),
// SM4 and HMAC-SM3, and the sorted k=v text the providers sign. Orders are kept in RsaFamilyBook.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.X509;

namespace PayGateway.Providers
{
    public static class Sm
    {
        private static readonly ECDomainParameters Domain = new ECNamedDomainParameters(GMObjectIdentifiers.sm2p256v1, GMNamedCurves.GetByName("sm2p256v1"));
        private static readonly SecureRandom Random = new SecureRandom();
        private static readonly Dictionary<string, AsymmetricCipherKeyPair> Pairs = new Dictionary<string, AsymmetricCipherKeyPair>();
        private static readonly byte[] UserId = Encoding.UTF8.GetBytes("1234567812345678");

        /// <summary>The named SM2 key pair of this process (made on first use)</summary>
        public static AsymmetricCipherKeyPair Pair(string name)
        {
            lock (Pairs)
            {
                if (!Pairs.TryGetValue(name, out AsymmetricCipherKeyPair pair))
                {
                    ECKeyPairGenerator generator = new ECKeyPairGenerator();
                    generator.Init(new ECKeyGenerationParameters(Domain, Random));
                    Pairs[name] = pair = generator.GenerateKeyPair();
                }
                return pair;
            }
        }

        public static ECPublicKeyParameters Pub(AsymmetricCipherKeyPair pair) => (ECPublicKeyParameters)pair.Public;

        public static ECPrivateKeyParameters Pri(AsymmetricCipherKeyPair pair) => (ECPrivateKeyParameters)pair.Private;

        /// <summary>public key x||y (no 04), upper-case hex</summary>
        public static string PubHex(AsymmetricCipherKeyPair pair) => HexOf(Pub(pair).Q.GetEncoded(false)).Substring(2);

        /// <summary>private key d, 32 bytes, upper-case hex</summary>
        public static string PriHex(AsymmetricCipherKeyPair pair) => HexOf(BigIntegers.AsUnsignedByteArray(32, Pri(pair).D));

        /// <summary>X.509 public key, hex</summary>
        public static string PubDerHex(AsymmetricCipherKeyPair pair) => Hex.ToHexString(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pair.Public).GetDerEncoded());

        /// <summary>public key from x||y or 04||x||y bytes</summary>
        public static ECPublicKeyParameters PubOf(byte[] q)
        {
            return new ECPublicKeyParameters(Domain.Curve.DecodePoint(q.Length == 64 ? Arrays.Prepend(q, 0x04) : q), Domain);
        }

        /// <summary>SM2 encryption; the ciphertext starts with 04 unless strip04</summary>
        public static byte[] Encrypt(ECPublicKeyParameters key, byte[] data, SM2Engine.Mode mode, bool strip04 = false)
        {
            SM2Engine engine = new SM2Engine(mode);
            engine.Init(true, new ParametersWithRandom(key, Random));
            byte[] c = engine.ProcessBlock(data, 0, data.Length);
            return strip04 ? Arrays.CopyOfRange(c, 1, c.Length) : c;
        }

        /// <summary>SM2 decryption; C1 with or without 04</summary>
        public static byte[] Decrypt(ECPrivateKeyParameters key, byte[] data, SM2Engine.Mode mode, bool has04 = true)
        {
            SM2Engine engine = new SM2Engine(mode);
            engine.Init(false, key);
            byte[] c = has04 ? data : Arrays.Prepend(data, 0x04);
            return engine.ProcessBlock(c, 0, c.Length);
        }

        /// <summary>SM2 signature check, r||s (plain) or DER</summary>
        public static bool Verify(ECPublicKeyParameters key, byte[] data, byte[] sign, bool der)
        {
            SM2Signer signer = new SM2Signer(der ? (IDsaEncoding)StandardDsaEncoding.Instance : PlainDsaEncoding.Instance);
            signer.Init(false, new ParametersWithID(key, UserId));
            signer.BlockUpdate(data, 0, data.Length);
            try { return signer.VerifySignature(sign); }
            catch (Exception) { return false; }
        }

        /// <summary>SM2 signature, r||s</summary>
        public static byte[] Sign(ECPrivateKeyParameters key, byte[] data)
        {
            SM2Signer signer = new SM2Signer(PlainDsaEncoding.Instance);
            signer.Init(true, new ParametersWithID(key, UserId));
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        /// <summary>SM4 with PKCS7 padding: ECB, or CBC when iv is given</summary>
        public static byte[] Sm4(bool encrypt, byte[] key, byte[] data, byte[] iv = null)
        {
            IBufferedCipher cipher = CipherUtilities.GetCipher(iv == null ? "SM4/ECB/PKCS7Padding" : "SM4/CBC/PKCS7Padding");
            cipher.Init(encrypt, iv == null ? (ICipherParameters)new KeyParameter(key) : new ParametersWithIV(new KeyParameter(key), iv));
            return cipher.DoFinal(data);
        }

        public static byte[] NewSm4Key()
        {
            byte[] key = new byte[16];
            Random.NextBytes(key);
            return key;
        }

        public static byte[] HmacSm3(byte[] key, byte[] data)
        {
            HMac mac = new HMac(new SM3Digest());
            mac.Init(new KeyParameter(key));
            mac.BlockUpdate(data, 0, data.Length);
            byte[] result = new byte[mac.GetMacSize()];
            mac.DoFinal(result, 0);
            return result;
        }

        public static string HexOf(byte[] data) => Hex.ToHexString(data).ToUpperInvariant();

        /// <summary>JSON read without turning dates or numbers into other text</summary>
        public static JObject Parse(string json)
        {
            return JsonConvert.DeserializeObject<JObject>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal });
        }

        /// <summary>k=v&amp;… of the non-empty fields in ordinal key order, without the signature field</summary>
        public static string Sorted(JObject obj, string signField)
        {
            Func<JToken, string> text = v => v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None);
            return string.Join("&", obj.Properties().Where(p => p.Name != signField && text(p.Value) != "").OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => p.Name + "=" + text(p.Value)));
        }
    }
}
