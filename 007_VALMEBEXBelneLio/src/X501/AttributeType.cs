namespace VALMEBEX.BelneLio.X501 {
	/// <summary>
	/// Each getter returns a fresh array, so callers may modify the result without affecting anyone
	/// else.
	/// </summary>
	internal class AttributeType {

		// id-at-commonName	RFC 5280 Appendix A.1
		public static long[] CommonName { get { return new long[] { 2, 5, 4, 3 }; } }
	}
}
