/*
 * Holds the four crypto-suite names used by crypto attributes and converts between those names and
 * EncryptionMode values. The two converters mirror each other, so each of the four names
 * round-trips through GetEncryptionMode and then GetCryptoSuite unchanged.
 */
namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Well known <see cref="CryptoAttribute"/> crypto-suites.
	/// </summary>
	public static class CryptoSuite {
		/// <summary>
		/// AES_CM_128_HMAC_SHA1_80
		/// </summary>
		public static string AesCM128HmacSha180 {
			get {
				return "AES_CM_128_HMAC_SHA1_80";
			}
		}

		/// <summary>
		/// AES_CM_128_HMAC_SHA1_32
		/// </summary>
		public static string AesCm128HmacSha132 {
			get {
				return "AES_CM_128_HMAC_SHA1_32";
			}
		}

		/// <summary>
		/// NULL_HMAC_SHA1_80
		/// </summary>
		public static string NullHmacSha180 {
			get {
				return "NULL_HMAC_SHA1_80";
			}
		}

		/// <summary>
		/// NULL_HMAC_SHA1_32
		/// </summary>
		public static string NullHmacSha132 {
			get {
				return "NULL_HMAC_SHA1_32";
			}
		}

		/// <summary>
		/// Matching is exact and case-sensitive, so any other string, including a lower-case
		/// spelling or null, falls through to EncryptionMode.Null.
		/// </summary>
		public static EncryptionMode GetEncryptionMode(string cryptoSuite) {
			if (cryptoSuite == AesCM128HmacSha180) {
				return EncryptionMode.Aes128Strong;
			}
			else if (cryptoSuite == AesCm128HmacSha132) {
				return EncryptionMode.Aes128Weak;
			}
			else if (cryptoSuite == NullHmacSha180) {
				return EncryptionMode.NullStrong;
			}
			else if (cryptoSuite == NullHmacSha132) {
				return EncryptionMode.NullWeak;
			}
			return EncryptionMode.Null;
		}

		/// <summary>
		/// Modes outside the four listed, EncryptionMode.Null among them, give null rather than a
		/// suite name, so the result can be null.
		/// </summary>
		public static string GetCryptoSuite(EncryptionMode encryptionMode) {
			if (encryptionMode == EncryptionMode.Aes128Strong) {
				return AesCM128HmacSha180;
			}
			else if (encryptionMode == EncryptionMode.Aes128Weak) {
				return AesCm128HmacSha132;
			}
			else if (encryptionMode == EncryptionMode.NullStrong) {
				return NullHmacSha180;
			}
			else if (encryptionMode == EncryptionMode.NullWeak) {
				return NullHmacSha132;
			}
			return null;
		}
	}
}
