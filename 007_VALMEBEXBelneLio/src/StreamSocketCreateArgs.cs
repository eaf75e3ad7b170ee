namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Arguments for creating a stream socket.
	/// </summary>
	public class StreamSocketCreateArgs
	{
		/// <summary>
		/// Gets whether the socket is IP version 6.
		/// </summary>
		public bool IPv6 { get; private set; }

		/// <summary>
		/// Gets whether the socket is secure (TLS).
		/// </summary>
		public bool Secure { get; private set; }

		/// <summary>
		/// Gets whether the socket is a server (listening) socket.
		/// </summary>
		public bool Server { get; private set; }

		/// <summary>
		/// Gets or sets the index of the stream the socket is created for.
		/// </summary>
		public int StreamIndex { get; set; }

		/// <summary>
		/// The two-argument form always creates a client socket, because it passes false for
		/// server.
		/// </summary>
		public StreamSocketCreateArgs(bool ipv6, bool secure)
			: this(ipv6, secure, false)
		{ }

		/// <summary>
		/// StreamIndex is not set here and stays 0 until assigned.
		/// </summary>
		public StreamSocketCreateArgs(bool ipv6, bool secure, bool server)
		{
			IPv6 = ipv6;
			Secure = secure;
			Server = server;
		}
	}
}
