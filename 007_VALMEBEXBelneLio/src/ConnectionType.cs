namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents the current connection type.
	/// </summary>
	public class ConnectionType
	{
		/// <summary>
		/// Lowercase literals; comparisons using == are case-sensitive.
		/// </summary>
		public static string Mcu { get => "mcu"; }
		public static string Sfu { get => "sfu"; }
		public static string Peer { get => "peer"; }
	}
}
