namespace VALMEBEX.BelneLio.Dtls
{
	/// <summary>
	/// DTLS handshake message types (RFC 6347). <see cref="Unknown"/> marks records that are not
	/// plaintext handshake messages (e.g. the encrypted Finished).
	/// </summary>
	public enum HandshakeType
	{
		/// <summary>
		/// Set by the parser for unlisted type bytes and for every record that is not a plaintext
		/// handshake.
		/// </summary>
		Unknown = -1,
		HelloRequest = 0,
		ClientHello = 1,
		ServerHello = 2,
		HelloVerifyRequest = 3,
		NewSessionTicket = 4,
		Certificate = 11,
		ServerKeyExchange = 12,
		CertificateRequest = 13,
		ServerHelloDone = 14,
		CertificateVerify = 15,
		ClientKeyExchange = 16,
		Finished = 20
	}
}
