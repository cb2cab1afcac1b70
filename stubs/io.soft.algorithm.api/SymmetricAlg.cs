// Stand-in for SymmetricAlg of the vendor's soft algorithm SDK (namespace io.soft.algorithm.api).
namespace io.soft.algorithm.api
{
    public enum SymmetricAlg
    {
        SM4
    }
}
