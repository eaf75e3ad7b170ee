namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// DTLS roles (RFC 5763 setup attribute: actpass = auto, active = client, passive = server).
	/// </summary>
	public enum DtlsRole
	{
		/// <summary>
		/// Numbering starts at 1, so default(DtlsRole) is no role at all.
		/// </summary>
		Auto = 1,
		Client = 2,
		Server = 3
	}
}
