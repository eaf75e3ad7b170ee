namespace VALMEBEX.BelneLio.Dtls
{
	/// <summary>
	/// DTLS record content types (RFC 6347).
	/// </summary>
	public enum ContentType
	{
		/// <summary>
		/// Returned by the parser for any content type byte outside 20–23.
		/// </summary>
		Unknown = -1,
		ChangeCipherSpec = 20,
		Alert = 21,
		Handshake = 22,
		ApplicationData = 23
	}
}
