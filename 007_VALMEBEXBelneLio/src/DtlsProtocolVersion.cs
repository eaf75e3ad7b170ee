namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// DTLS protocol versions.
	/// </summary>
	public enum DtlsProtocolVersion
	{
		/// <summary>
		/// Numbering starts at 1, so a zero value matches no version.
		/// </summary>
		Dtls10 = 1,
		Dtls12 = 2
	}
}
