namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base class for the network sockets (datagram and stream).
	/// </summary>
	public abstract class ManagedSocket
	{
		/// <summary>
		/// Gets whether or not the socket is closed.
		/// </summary>
		public abstract bool IsClosed { get; }

		/// <summary>
		/// Gets whether or not the socket is IP version 6 (if not it's version 4).
		/// </summary>
		public abstract bool IPv6 { get; }

		/// <summary>
		/// Gets the local port.
		/// </summary>
		public abstract int LocalPort { get; }

		/// <summary>
		/// Gets the local IP address.
		/// </summary>
		public abstract string LocalIPAddress { get; }

		/// <summary>
		/// Gets or sets the public IP addresses that map to the local address.
		/// </summary>
		public virtual string[] PublicIPAddresses { get; set; }

		/// <summary>
		/// Gets or sets the speed of the network adapter the socket is bound to (bits per second, 0 if unknown).
		/// </summary>
		public long AdapterSpeed { get; set; }

		/// <summary>
		/// Binds the socket to the specified IP address and port.
		/// </summary>
		public abstract bool Bind(string ipAddress, int port, out bool addressInUse);

		/// <summary>
		/// Closes the socket.
		/// </summary>
		public abstract void Close();
	}
}
