namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A local address a server listens on, with the public IP addresses that map to it.
	/// </summary>
	public class ServerAddress
	{
		/// <summary>
		/// Gets the local IP address.
		/// </summary>
		public string IPAddress { get; private set; }

		/// <summary>
		/// Gets the local port.
		/// </summary>
		public int Port { get; private set; }

		/// <summary>
		/// Gets the public IP addresses that map to the local IP address (may be empty).
		/// </summary>
		public string[] PublicIPAddresses { get; private set; }

		public ServerAddress(string ipAddress, int port)
			: this(ipAddress, port, null)
		{ }

		public ServerAddress(string ipAddress, int port, string[] publicIPAddresses)
		{
			IPAddress = ipAddress;
			Port = port;
			// A null list becomes an empty array, so PublicIPAddresses is never null.
			PublicIPAddresses = publicIPAddresses ?? new string[0];
		}

		public override string ToString()
		{
			// A colon marks an IPv6 address. The brackets keep its colons apart from the port
			// separator, e.g. "[::1]:3478" rather than "::1:3478".
			if (IPAddress != null && IPAddress.Contains(":"))
			{
				return string.Format("[{0}]:{1}", IPAddress, Port.ToString());
			}
			return string.Format("{0}:{1}", IPAddress, Port.ToString());
		}
	}
}
