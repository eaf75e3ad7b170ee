namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The family of an IP address.
	/// </summary>
	public enum AddressType
	{
		/// <summary>
		/// Zero is the default value, so an unset field reads as Unknown.
		/// </summary>
		Unknown = 0,
		IPv4 = 1,
		IPv6 = 2
	}
}
