namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// SRTP protection: AES-128 counter mode or no encryption, with an 80-bit (strong) or 32-bit (weak) HMAC-SHA1 tag; Null is plain RTP.
	/// </summary>
	public enum EncryptionMode
	{
		/// <summary>
		/// Null modes still authenticate packets; only encryption is off.
		/// </summary>
		Aes128Strong = 1,
		Aes128Weak = 2,
		NullStrong = 3,
		NullWeak = 4,
		Null = 5
	}
}
