// Stand-in for SM2 of the vendor's soft algorithm SDK (namespace io.soft.algorithm.api), used by
// the ccts provider. Real SM2 encryption on BouncyCastle; ciphertext C1C2C3 with C1 as x||y (no 04),
// the form ccts reads back from the server.
using System;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using talmenex.Helper;

namespace io.soft.algorithm.api
{
    public class SM2
    {
        private ECPublicKeyParameters publicKey;

        /// <summary>公钥为 04||x||y 或 x||y；私钥不用</summary>
        public static SM2 newInstance(byte[] publicKey, byte[] privateKey)
        {
            return new SM2 { publicKey = SM2Helper.PublicKey(publicKey) };
        }

        public byte[] encryptWithC1C2C3(byte[] data)
        {
            byte[] c = SM2Helper.Encrypt(publicKey, data, SM2Engine.Mode.C1C2C3);
            byte[] r = new byte[c.Length - 1];
            Array.Copy(c, 1, r, 0, r.Length);
            return r;
        }
    }
}
