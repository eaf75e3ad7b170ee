namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Well known <see cref="CryptoAttribute"/> key methods.
	/// </summary>
	public static class CryptoKeyMethod {
		/// <summary>
		/// inline
		/// </summary>
		public static string Inline {
			get {
				// Used as a key into KeyParams, so it must match the parsed text exactly.
				return "inline";
			}
		}
	}
}
