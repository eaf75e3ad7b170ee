/*
 * Supplies the object identifiers for RSA and elliptic-curve public keys, building a fresh long
 * array on each property read so callers may change the result.
 */
namespace VALMEBEX.BelneLio.X509 {
	internal class PublicKeyAlgorithm {

		// algorithmIdentifier	AlgorithmIdentifier	RFC 8017
		public static long[] RsaEncryption	{ get { return new long[] { 1, 2, 840, 113549, 1, 1, 1 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 5480 Section 2.1.1
		public static long[] EcPublicKey	{ get { return new long[] { 1, 2, 840, 10045, 2, 1 }; } }
	}
}
