namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The library that provides DTLS and certificate cryptography.
	/// </summary>
	public enum CryptoLibrary
	{
		/// <summary>
		/// Values start at 1, so an unset value (0) matches neither library.
		/// </summary>
		BouncyCastle = 1,
		OpenSsl = 2
	}
}
