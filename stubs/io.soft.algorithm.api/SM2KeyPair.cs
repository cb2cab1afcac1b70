// Stand-in for SM2KeyPair of the vendor's soft algorithm SDK (namespace io.soft.algorithm.api),
// used by the ccts provider. Real SM2 key pair on BouncyCastle; keys as hex, public key x||y.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;
using talmenex.Helper;

namespace io.soft.algorithm.api
{
    public class SM2KeyPair
    {
        private readonly AsymmetricCipherKeyPair pair;

        public SM2KeyPair(AsymmetricCipherKeyPair pair)
        {
            this.pair = pair;
        }

        /// <summary>私钥 d，64位十六进制</summary>
        public string getPriHexInSoft()
        {
            return UtilHelper.ByteToHexStr(BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)pair.Private).D));
        }

        /// <summary>公钥 x||y（不带04），128位十六进制</summary>
        public string getPubHexInSoft()
        {
            return UtilHelper.ByteToHexStr(((ECPublicKeyParameters)pair.Public).Q.GetEncoded(false)).Substring(2);
        }
    }
}
