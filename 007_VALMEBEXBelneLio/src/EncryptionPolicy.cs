namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Whether a stream encrypts its media (DTLS-SRTP or SDES-SRTP).
	/// </summary>
	public enum EncryptionPolicy
	{
		/// <summary>Encryption is required; an unencrypted remote peer is refused.</summary>
		Required = 1,
		/// <summary>Encryption is used when the remote peer offers or accepts it.</summary>
		Negotiated = 2,
		/// <summary>Media is sent in the clear (plain RTP).</summary>
		Disabled = 3
	}
}
