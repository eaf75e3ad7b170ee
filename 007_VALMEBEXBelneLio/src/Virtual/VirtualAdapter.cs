using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Virtual
{
	/// <summary>
	/// A simulated network adapter with one IP address. Adapters created in the same process form one
	/// network: packets sent to an address are delivered to the adapter that owns it.
	/// </summary>
	internal class VirtualAdapter
	{
		/// <summary>
		/// Process-wide registry keyed by the exact address string. Differently written forms of
		/// one address are separate keys.
		/// </summary>
		private static readonly Dictionary<string, VirtualAdapter> _Adapters = new Dictionary<string, VirtualAdapter>();
		private static readonly object _AdaptersLock = new object();

		private const int EphemeralPortMin = 49152;
		private const int EphemeralPortMax = 65535;

		private readonly object _Lock = new object();
		// bound ports, by protocol and local port
		private readonly Dictionary<string, ReceivePort> _Ports = new Dictionary<string, ReceivePort>();
		// connection ports (TCP), by protocol, local port and remote address
		private readonly Dictionary<string, ReceivePort> _ConnectionPorts = new Dictionary<string, ReceivePort>();
		/// <summary>
		/// Cursor for automatic port allocation. It cycles through 49152..65535 and continues after
		/// the last port handed out.
		/// </summary>
		private int _NextPort = EphemeralPortMin;

		/// <summary>
		/// Gets the adapter's IP address.
		/// </summary>
		public string IPAddress { get; private set; }

		/// <summary>
		/// Creates an adapter and attaches it to the virtual network.
		/// </summary>
		public VirtualAdapter(string ipAddress)
		{
			if (ipAddress == null)
			{
				throw new ArgumentNullException("ipAddress");
			}
			IPAddress = ipAddress;
			lock (_AdaptersLock)
			{
				if (_Adapters.ContainsKey(ipAddress))
				{
					throw new Exception(string.Format("A virtual adapter with IP address {0} already exists.", ipAddress));
				}
				_Adapters[ipAddress] = this;
			}
		}

		/// <summary>
		/// Detaches the adapter from the virtual network.
		/// </summary>
		public void Remove()
		{
			lock (_AdaptersLock)
			{
				_Adapters.Remove(IPAddress);
			}
		}

		private static string PortKey(ProtocolType protocolType, int port)
		{
			return protocolType.ToString() + "|" + port.ToString();
		}

		private static string ConnectionKey(ProtocolType protocolType, int localPort, string remoteIPAddress, int remotePort)
		{
			return PortKey(protocolType, localPort) + "|" + remoteIPAddress + ":" + remotePort.ToString();
		}

		/// <summary>
		/// Binds a port. A null IP address means the adapter's address, port 0 means any free port.
		/// </summary>
		public bool Bind(ProtocolType protocolType, string ipAddress, int port, out bool addressInUse, out string localIPAddress, out int localPort)
		{
			addressInUse = false;
			localIPAddress = null;
			localPort = 0;
			if (ipAddress != null && ipAddress != IPAddress && ipAddress != "0.0.0.0" && ipAddress != "::")
			{
				return false;
			}
			lock (_Lock)
			{
				if (port == 0)
				{
					// This tries 65535 - 49152 + 1 = 16384 candidates, so every ephemeral port is
					// checked once, starting at the cursor.
					for (var i = 0; i <= EphemeralPortMax - EphemeralPortMin; i++)
					{
						var candidate = _NextPort;
						_NextPort = _NextPort == EphemeralPortMax ? EphemeralPortMin : _NextPort + 1;
						if (!_Ports.ContainsKey(PortKey(protocolType, candidate)))
						{
							port = candidate;
							break;
						}
					}
					// Candidates start at 49152, so port is still 0 only if all 16384 ephemeral
					// ports are taken.
					if (port == 0)
					{
						addressInUse = true;
						return false;
					}
				}
				else if (_Ports.ContainsKey(PortKey(protocolType, port)))
				{
					addressInUse = true;
					return false;
				}
				// An explicit port is not range-checked; any value not already bound for this
				// protocol is accepted.
				_Ports[PortKey(protocolType, port)] = new ReceivePort();
			}
			localIPAddress = IPAddress;
			localPort = port;
			return true;
		}

		/// <summary>
		/// Releases a port and its connections.
		/// </summary>
		public void Unbind(ProtocolType protocolType, int port)
		{
			lock (_Lock)
			{
				var key = PortKey(protocolType, port);
				_Ports.Remove(key);
				// The trailing "|" keeps port 5000 from matching the connections of port 50000
				// ("Tcp|5000|" is not a prefix of "Tcp|50000|...").
				var prefix = key + "|";
				var connectionKeys = new List<string>();
				// Keys are collected first because removing from a Dictionary while enumerating it
				// throws.
				foreach (var connectionKey in _ConnectionPorts.Keys)
				{
					if (connectionKey.StartsWith(prefix, StringComparison.Ordinal))
					{
						connectionKeys.Add(connectionKey);
					}
				}
				foreach (var connectionKey in connectionKeys)
				{
					_ConnectionPorts.Remove(connectionKey);
				}
			}
		}

		private void OpenConnection(ProtocolType protocolType, int localPort, string remoteIPAddress, int remotePort)
		{
			lock (_Lock)
			{
				var key = ConnectionKey(protocolType, localPort, remoteIPAddress, remotePort);
				if (!_ConnectionPorts.ContainsKey(key))
				{
					_ConnectionPorts[key] = new ReceivePort();
				}
			}
		}

		private ReceivePort GetReceivePort(ProtocolType protocolType, int localPort, string remoteIPAddress, int remotePort)
		{
			lock (_Lock)
			{
				ReceivePort port;
				// A connection-specific queue wins. Otherwise the bound port's queue is used,
				// which is where Connect packets from new peers arrive.
				if (remoteIPAddress != null && _ConnectionPorts.TryGetValue(ConnectionKey(protocolType, localPort, remoteIPAddress, remotePort), out port))
				{
					return port;
				}
				_Ports.TryGetValue(PortKey(protocolType, localPort), out port);
				return port;
			}
		}

		/// <summary>
		/// Sends a packet over the virtual network. Returns false if no bound port receives it.
		/// </summary>
		public bool Send(Packet packet)
		{
			// Sending Connect or ConnectAck opens a per-peer queue on this adapter before
			// delivery, so a reply arriving at once finds it. The queue is opened even if delivery
			// then fails.
			if (packet.Type == PacketType.Connect || packet.Type == PacketType.ConnectAck)
			{
				// the sender's side of a stream connection gets its own receive port
				OpenConnection(packet.ProtocolType, packet.SourcePort, packet.DestinationIPAddress, packet.DestinationPort);
			}
			VirtualAdapter destination;
			lock (_AdaptersLock)
			{
				// The ?? guards against a null destination, which a Dictionary rejects as a key
				// with an exception.
				_Adapters.TryGetValue(packet.DestinationIPAddress ?? string.Empty, out destination);
			}
			if (destination == null)
			{
				return false;
			}
			// The sender's endpoint selects the destination's connection queue, so established
			// traffic bypasses the listener's queue.
			var port = destination.GetReceivePort(packet.ProtocolType, packet.DestinationPort, packet.SourceIPAddress, packet.SourcePort);
			if (port == null)
			{
				return false;
			}
			port.Send(packet);
			return true;
		}

		/// <summary>
		/// Waits for a packet of a given type on a local port (from a given remote address, if not null).
		/// Returns null on timeout or if the port is not bound. A negative timeout waits indefinitely.
		/// </summary>
		public Packet Receive(int localPort, string remoteIPAddress, int remotePort, ProtocolType protocolType, int timeout, PacketType packetType)
		{
			var port = GetReceivePort(protocolType, localPort, remoteIPAddress, remotePort);
			if (port == null)
			{
				return null;
			}
			return port.Receive(timeout, packetType);
		}

		public override string ToString()
		{
			return IPAddress;
		}
	}
}
