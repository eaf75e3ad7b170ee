namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Well known <see cref="CryptoAttribute"/> session parameters.
	/// </summary>
	public static class CryptoSessionParam {
		/// <summary>
		/// UNENCRYPTED_SRTP
		/// </summary>
		public static string UnencryptedSRTP {
			get {
				// The parser stores session parameters exactly as written, so these names only
				// match when the text is identical.
				return "UNENCRYPTED_SRTP";
			}
		}

		/// <summary>
		/// UNENCRYPTED_SRTCP
		/// </summary>
		public static string UnencryptedSRTCP {
			get {
				return "UNENCRYPTED_SRTCP";
			}
		}

		/// <summary>
		/// UNAUTHENTICATED_SRTP
		/// </summary>
		public static string UnauthenticatedSRTP {
			get {
				return "UNAUTHENTICATED_SRTP";
			}
		}
	}
}
