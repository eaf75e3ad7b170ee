namespace VALMEBEX.BelneLio.X509 {
	/// <summary>
	/// Each getter returns a new array of OID arcs. The RSA forms differ only in their last arc (2,
	/// 4, 5, 11, 12, 13) and take NULL parameters in AlgorithmIdentifier. The DSA and ECDSA forms
	/// take none.
	/// </summary>
	internal class SignatureAlgorithm {

		/// <summary>
		/// The SHA-2 ECDSA OIDs sit one arc deeper (4.3.x) than ecdsa-with-SHA1 (4.1). The SHA-2
		/// DSA OIDs use a different root, 2.16.840.
		/// </summary>
		public static long[] Md2WithRsaEncryption	{ get { return new long[] { 1, 2, 840, 113549, 1, 1, 2 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 8017
		public static long[] Md5WithRsaEncryption	{ get { return new long[] { 1, 2, 840, 113549, 1, 1, 4 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 8017
		public static long[] Sha1WithRsaEncryption	{ get { return new long[] { 1, 2, 840, 113549, 1, 1, 5 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 8017
		public static long[] Sha256WithRsaEncryption{ get { return new long[] { 1, 2, 840, 113549, 1, 1, 11 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 8017
		public static long[] Sha384WithRsaEncryption{ get { return new long[] { 1, 2, 840, 113549, 1, 1, 12 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 8017
		public static long[] Sha512WithRsaEncryption{ get { return new long[] { 1, 2, 840, 113549, 1, 1, 13 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 3279 Section 2.2.2
		public static long[] DsaWithSha1			{ get { return new long[] { 1, 2, 840, 10040, 4, 3 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 5758 Section 3.1
		public static long[] DsaWithSha224			{ get { return new long[] { 2, 16, 840, 1, 101, 3, 4, 3, 1 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 5758 Section 3.1
		public static long[] DsaWithSha256			{ get { return new long[] { 2, 16, 840, 1, 101, 3, 4, 3, 2 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 5758 Section 3.2
		public static long[] EcdsaWithSha1			{ get { return new long[] { 1, 2, 840, 10045, 4, 1 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 5758 Section 3.2
		public static long[] EcdsaWithSha224	{ get { return new long[] { 1, 2, 840, 10045, 4, 3, 1 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 5758 Section 3.2
		public static long[] EcdsaWithSha256		{ get { return new long[] { 1, 2, 840, 10045, 4, 3, 2 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 5758 Section 3.2
		public static long[] EcdsaWithSha384		{ get { return new long[] { 1, 2, 840, 10045, 4, 3, 3 }; } }

		// algorithmIdentifier	AlgorithmIdentifier	RFC 5758 Section 3.2
		public static long[] EcdsaWithSha512		{ get { return new long[] { 1, 2, 840, 10045, 4, 3, 4 }; } }
	}
}
