// Stand-in for SymmetricKey of the vendor's soft algorithm SDK (namespace io.soft.algorithm.api),
// used by the ccts provider: a random key of the requested length.
using talmenex.Helper;

namespace io.soft.algorithm.api
{
    public class SymmetricKey
    {
        private byte[] value;

        public static SymmetricKey newInstance(SymmetricAlg alg, int bits)
        {
            return new SymmetricKey { value = SM4Helper_Ext1.GenerateKey(bits) };
        }

        public byte[] getValue()
        {
            return value;
        }
    }
}
