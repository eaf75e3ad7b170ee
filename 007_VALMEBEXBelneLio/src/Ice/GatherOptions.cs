namespace VALMEBEX.BelneLio.Ice
{
	/// <summary>
	/// Options for gathering local ICE candidates.
	/// </summary>
	internal class GatherOptions
	{
		/// <summary>
		/// Gets or sets which candidates are gathered (all, no host, relay only).
		/// </summary>
		public IceGatherPolicy Policy { get; set; }

		/// <summary>
		/// Gets or sets the STUN/TURN servers (may be null).
		/// </summary>
		public IceServer[] Servers { get; set; }

		/// <summary>
		/// Gets or sets the local port range for the host sockets.
		/// </summary>
		public IcePortRange PortRange { get; set; }

		/// <summary>
		/// Gets or sets the address types (IPv4, IPv6) of the local addresses to use.
		/// </summary>
		public AddressType[] AddressTypes { get; set; }

		/// <summary>
		/// Gets or sets the local IP addresses to use (null for all local addresses).
		/// </summary>
		public string[] PrivateIPAddresses { get; set; }

		/// <summary>
		/// Gets or sets public IP addresses known to map to the local addresses (server-reflexive candidates without STUN).
		/// </summary>
		public string[] PublicIPAddresses { get; set; }

		/// <summary>
		/// Gets or sets the timeout in milliseconds of a STUN/TURN transaction with a server.
		/// </summary>
		public int StunRequestTimeout { get; set; }

		/// <summary>
		/// Gets or sets the maximum number of binding requests sent to a STUN server.
		/// </summary>
		public int StunBindingRequestLimit { get; set; }

		/// <summary>
		/// Gets or sets the maximum number of allocate requests sent to a TURN server address.
		/// </summary>
		public int TurnAllocateRequestLimit { get; set; }

		/// <summary>
		/// Gets or sets the timeout in milliseconds for TCP/TLS connections to TURN servers.
		/// </summary>
		public int TcpConnectTimeout { get; set; }

		/// <summary>
		/// Gets or sets a function that creates the UDP sockets (null for <see cref="UdpSocket"/>).
		/// </summary>
		public Function1<DatagramSocketCreateArgs, DatagramSocket> CreateDatagramSocket { get; set; }

		/// <summary>
		/// Gets or sets a function that creates the TCP/TLS sockets (null for <see cref="TcpSocket"/>).
		/// </summary>
		public Function1<StreamSocketCreateArgs, StreamSocket> CreateStreamSocket { get; set; }

		/// <summary>
		/// A null port range falls back to a default IcePortRange, and null address types fall back
		/// to both IPv4 and IPv6. Servers is stored as passed and may stay null.
		/// </summary>
		public GatherOptions(IceGatherPolicy policy, IceServer[] servers, IcePortRange portRange, AddressType[] addressTypes)
		{
			Policy = policy;
			Servers = servers;
			PortRange = portRange ?? new IcePortRange();
			AddressTypes = addressTypes ?? new[] { AddressType.IPv4, AddressType.IPv6 };
			// The defaults are a 10000 ms STUN/TURN transaction timeout, at most 7 binding
			// requests, 3 allocate requests per TURN address and a 10000 ms TCP/TLS connect
			// timeout. The IP address lists and socket factories stay null until set.
			StunRequestTimeout = 10000;
			StunBindingRequestLimit = 7;
			TurnAllocateRequestLimit = 3;
			TcpConnectTimeout = 10000;
		}
	}
}
