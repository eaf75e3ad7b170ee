/*
 * Computes MD5, SHA-1 or SHA-256 digests with a HashAlgorithm chosen once in the constructor from
 * the hash type. Compute calls from the base class reach DoCompute, which wraps the digest in a
 * new buffer. Destroy clears the algorithm, and ComputeHash on a cleared algorithm throws.
 */
using System;
using System.Security.Cryptography;

namespace VALMEBEX.BelneLio
{
    public class HashContext : HashContextBase
    {
        HashAlgorithm Provider;
        HashType _Type;

        public HashContext(HashType type) : base(type)
        {
            _Type = type;
            SetProvider();
        }

        void SetProvider() {
            switch (_Type) {
                case HashType.Md5:
                    Provider = Crypto.Md5HashAlgorithm();
                    break;
                case HashType.Sha1:
                    Provider = Crypto.Sha1HashAlgorithm();
                    break;
                case HashType.Sha256:
                    Provider = Crypto.Sha256HashAlgorithm();
                    break;
                default:
                    // Any other HashType makes the constructor throw.
                    throw new Exception("Unrecognized hash type.");
            }
        }

        internal HashAlgorithm GetProvider()
        {
            return Provider;
        }

        void ClearProvider()
        {
            Provider.Clear();
        }

        static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(HashContext));

        protected override void DoDestroy()
        {
            ClearProvider();
        }

        protected override DataBuffer DoCompute(DataBuffer input)
        {
            // Hashes only the window of Length bytes starting at Index, not the whole backing
            // array. For example, Index 4 and Length 10 hash bytes 4 to 13.
            return DataBuffer.Wrap(Provider.ComputeHash(input.Data, input.Index, input.Length));
        }
    }
}
