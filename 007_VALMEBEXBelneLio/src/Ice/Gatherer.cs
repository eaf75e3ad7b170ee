using System;
using System.Collections.Generic;
using System.Net;

namespace VALMEBEX.BelneLio.Ice
{
	/// <summary>
	/// Gathers the local ICE candidates of one component: a UDP socket per local address (host candidates),
	/// server-reflexive and relayed candidates from the STUN/TURN servers, and TCP/TLS relayed candidates.
	/// </summary>
	internal class Gatherer
	{
		private static ILog _Log = Log.GetLogger(typeof(Gatherer));

		private readonly object _Lock;
		private readonly IScheduler _Scheduler;
		private readonly List<SocketManager> _SocketManagers = new List<SocketManager>();
		private IceGatheringState _State = IceGatheringState.New;
		private LogContext _LogContext;
		private bool _Starting;

		/// <summary>
		/// Gets the identifier.
		/// </summary>
		public string Id { get; private set; }

		/// <summary>
		/// Gets the component (RTP or RTCP) the candidates are gathered for.
		/// </summary>
		public Component Component { get; private set; }

		/// <summary>
		/// Gets the gather options.
		/// </summary>
		public GatherOptions Options { get; private set; }

		/// <summary>
		/// Gets or sets the local ICE parameters (username fragment and password).
		/// </summary>
		public IceParameters LocalParameters { get; set; }

		/// <summary>
		/// Gets the transaction manager shared by the socket managers and the ICE transport.
		/// </summary>
		public TransactionManager TransactionManager { get; private set; }

		/// <summary>
		/// Gets the error that made gathering fail, if any.
		/// </summary>
		public Error Error { get; private set; }

		/// <summary>
		/// Raised when the gathering state changes.
		/// </summary>
		public event Action1<Gatherer> OnStateChange;

		/// <summary>
		/// Raised for each new local candidate.
		/// </summary>
		public event Action2<Gatherer, Candidate> OnLocalCandidate;

		/// <summary>
		/// Raised when non-STUN data arrives on a local candidate.
		/// </summary>
		public event Action3<DataBuffer, Candidate, TransportAddress> OnIncomingApplicationData;

		/// <summary>
		/// Gets or sets the handler of STUN requests (connectivity checks) arriving on a local candidate.
		/// </summary>
		public Action3<Stun.Message, Candidate, TransportAddress> OnStunRequest { get; set; }

		internal LogContext LogContext
		{
			get
			{
				if (_LogContext == null)
				{
					_LogContext = new LogContext();
				}
				return _LogContext;
			}
		}

		public Gatherer(object lockObject, IScheduler scheduler, GatherOptions options, IceParameters localParameters)
			: this(lockObject, scheduler, options, localParameters, Component.Rtp)
		{ }

		public Gatherer(object lockObject, IScheduler scheduler, GatherOptions options, IceParameters localParameters, Component component)
		{
			if (lockObject == null)
			{
				throw new Exception("Lock object cannot be null.");
			}
			if (options == null)
			{
				throw new Exception("Gather options cannot be null.");
			}
			Id = Utility.GenerateId();
			_Lock = lockObject;
			_Scheduler = scheduler;
			Options = options;
			LocalParameters = localParameters;
			Component = component;
			// Each gatherer creates its own transaction manager, so the RTCP gatherer does not
			// share this one.
			TransactionManager = new TransactionManager(lockObject, scheduler);
		}

		/// <summary>
		/// Creates the gatherer of the RTCP component, with the same options and local parameters.
		/// </summary>
		public Gatherer CreateRtcpGatherer()
		{
			// The same lock object is shared, so both components serialise on it.
			return new Gatherer(_Lock, _Scheduler, Options, LocalParameters, Component.Rtcp);
		}

		internal void UpdateLogContext(LogContext context)
		{
			// The context is cloned so that later changes by the caller do not reach the managers.
			_LogContext = context != null ? context.Clone() : new LogContext();
			lock (_Lock)
			{
				foreach (var manager in _SocketManagers)
				{
					manager.UpdateLogContext(_LogContext);
				}
			}
		}

		/// <summary>
		/// Gets the gathering state.
		/// </summary>
		public IceGatheringState State
		{
			get
			{
				lock (_Lock)
				{
					return _State;
				}
			}
		}

		private void SetState(IceGatheringState state)
		{
			Action1<Gatherer> handler;
			lock (_Lock)
			{
				// Closed is terminal, and a repeated state is not reported again.
				if (_State == state || _State == IceGatheringState.Closed)
				{
					return;
				}
				_State = state;
				// The handler is read under the lock but invoked outside it, so it may call back
				// into the gatherer.
				handler = OnStateChange;
			}
			if (_Log.IsDebugEnabled)
			{
				_Log.Debug(LogContext, string.Format("ICE gatherer {0} ({1}) is {2}.", Id, Component.ToString(), state.ToString().ToLower()));
			}
			if (handler != null)
			{
				// A throwing handler is logged so it cannot break the caller's state transition.
				try
				{
					handler(this);
				}
				catch (Exception ex)
				{
					_Log.Error(LogContext, "Unhandled exception in ICE gatherer state change handler.", ex);
				}
			}
		}

		/// <summary>
		/// Gets the local candidates gathered so far.
		/// </summary>
		public Candidate[] LocalCandidates
		{
			get
			{
				var candidates = new List<Candidate>();
				lock (_Lock)
				{
					foreach (var manager in _SocketManagers)
					{
						candidates.AddRange(manager.LocalCandidates.Values);
					}
				}
				return candidates.ToArray();
			}
		}

		/// <summary>
		/// Gets the default candidate (advertised in the connection line of the SDP): the local candidate
		/// with the highest priority, preferring IPv4.
		/// </summary>
		public Candidate DefaultLocalCandidate
		{
			get
			{
				Candidate best = null;
				foreach (var candidate in LocalCandidates)
				{
					if (best == null)
					{
						best = candidate;
						continue;
					}
					var bestIPv4 = LocalNetwork.GetAddressType(best.IPAddress) == AddressType.IPv4;
					var candidateIPv4 = LocalNetwork.GetAddressType(candidate.IPAddress) == AddressType.IPv4;
					// IPv4 beats IPv6 whatever the priorities. Within one family the higher
					// priority wins, and ties keep the earlier candidate. The result is null when
					// there are no candidates.
					if ((candidateIPv4 && !bestIPv4) || (candidateIPv4 == bestIPv4 && candidate.Priority > best.Priority))
					{
						best = candidate;
					}
				}
				return best;
			}
		}

		/// <summary>
		/// Gets the send buffer size of the UDP sockets.
		/// </summary>
		public int SendBufferSize
		{
			get
			{
				var socket = FirstDatagramSocket();
				// The default applies when no UDP socket exists yet or all of them are closed.
				return socket == null ? UdpSocket.DefaultSendBufferSize : socket.SendBufferSize;
			}
		}

		/// <summary>
		/// Gets the receive buffer size of the UDP sockets.
		/// </summary>
		public int ReceiveBufferSize
		{
			get
			{
				var socket = FirstDatagramSocket();
				return socket == null ? UdpSocket.DefaultReceiveBufferSize : socket.ReceiveBufferSize;
			}
		}

		private DatagramSocket FirstDatagramSocket()
		{
			lock (_Lock)
			{
				foreach (var manager in _SocketManagers)
				{
					var datagramManager = manager as DatagramSocketManager;
					if (datagramManager != null && datagramManager.Socket != null && !datagramManager.Socket.IsClosed)
					{
						return datagramManager.Socket;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Finds the local candidate with the given address and port.
		/// </summary>
		public Candidate FindMatchingLocalCandidate(string ipAddress, int port)
		{
			foreach (var candidate in LocalCandidates)
			{
				// IP addresses are compared as exact strings, so the text form must match the
				// candidate's.
				if (candidate.Port == port && candidate.IPAddress == ipAddress)
				{
					return candidate;
				}
			}
			return null;
		}

		/// <summary>
		/// Registers a peer-reflexive candidate discovered by a connectivity check with the socket manager
		/// of its base candidate. Returns the registered candidate (an existing one if it is already known).
		/// </summary>
		public Candidate RegisterLocalPeerReflexiveCandidate(LocalReflexiveCandidate candidate)
		{
			var baseCandidate = candidate.LocalHostBaseCandidate;
			SocketManager owner = null;
			lock (_Lock)
			{
				foreach (var manager in _SocketManagers)
				{
					// A candidate without a base, or whose base no manager owns, goes to the first
					// manager. With no managers it is returned unregistered.
					if (baseCandidate != null && manager.LocalCandidates.ContainsKey(baseCandidate.ToString()))
					{
						owner = manager;
						break;
					}
				}
				if (owner == null && _SocketManagers.Count > 0)
				{
					owner = _SocketManagers[0];
				}
			}
			return owner == null ? candidate : owner.RegisterLocalPeerReflexiveCandidate(candidate);
		}

		/// <summary>
		/// Starts gathering.
		/// </summary>
		public bool Start()
		{
			lock (_Lock)
			{
				// Only a new gatherer starts; a started or stopped one is refused, not restarted.
				if (_State != IceGatheringState.New)
				{
					_Log.Debug(LogContext, string.Format("Could not start ICE gatherer {0}: it is {1}.", Id, _State.ToString().ToLower()));
					return false;
				}
			}
			SetState(IceGatheringState.Gathering);
			if (_Scheduler != null)
			{
				// starts the scheduler that runs the STUN/TURN transactions (no-op if it already runs)
				TransactionManager.Start();
			}
			// This blocks UpdateState while DoStart runs. It is reset in finally so that a throw
			// from DoStart does not leave state updates blocked.
			_Starting = true;
			try
			{
				if (!DoStart())
				{
					return false;
				}
			}
			finally
			{
				_Starting = false;
			}
			// The state is settled here once all managers exist, since their own events were
			// ignored while starting.
			UpdateState();
			return true;
		}

		private bool DoStart()
		{
			// Servers are resolved first, because the loop below skips any server still without an
			// IP address.
			var servers = Options.Servers ?? new IceServer[0];
			foreach (var server in servers)
			{
				ResolveServer(server);
			}

			var localAddresses = GetLocalAddresses();
			if (localAddresses.Count == 0)
			{
				Error = new Error(ErrorCode.SocketIPError, new Exception("No local IP addresses are available for ICE."));
				SetState(IceGatheringState.Failed);
				return false;
			}

			// All UDP sockets are bound and registered before any manager starts, so their list
			// indices, and with them the priorities, are already fixed.
			var datagramManagers = new List<DatagramSocketManager>();
			foreach (var localAddress in localAddresses)
			{
				var socket = CreateBoundDatagramSocket(localAddress.IPAddress);
				if (socket == null)
				{
					continue;
				}
				socket.AdapterSpeed = localAddress.AdapterSpeed;
				socket.PublicIPAddresses = Options.PublicIPAddresses;
				var manager = new DatagramSocketManager(_Lock, socket, TransactionManager, LogContext);
				AddSocketManager(manager);
				datagramManagers.Add(manager);
			}

			if (datagramManagers.Count == 0)
			{
				Error = new Error(ErrorCode.SocketIPError, new Exception("Could not bind a UDP socket on any local IP address."));
				SetState(IceGatheringState.Failed);
				return false;
			}

			foreach (var manager in datagramManagers)
			{
				// One manager failing to start is logged and does not stop the others.
				try
				{
					manager.Start(Options);
				}
				catch (Exception ex)
				{
					_Log.Debug(LogContext, "Could not start datagram socket manager.", ex);
				}
			}

			foreach (var server in servers)
			{
				if (server.IPAddresses == null || server.IPAddresses.Length == 0)
				{
					continue;
				}
				// TURN over TCP or TLS gets its own stream socket for each local address.
				if (server.IsTurn && (server.IsTcp || server.IsSecure))
				{
					StartStreamRelays(server, localAddresses);
				}
				// a TURN URL without ?transport= is both UDP and TCP
				if (server.IsStun || (server.IsTurn && server.IsUdp && !server.IsSecure))
				{
					foreach (var manager in datagramManagers)
					{
						try
						{
							manager.GatherLocalNonHostCandidates(server, Options.Policy);
						}
						catch (Exception ex)
						{
							_Log.Debug(LogContext, string.Format("Could not gather candidates from {0}.", server.Url), ex);
						}
					}
				}
			}

			return true;
		}

		private class GatherAddress
		{
			public string IPAddress;
			public long AdapterSpeed;
		}

		private List<GatherAddress> GetLocalAddresses()
		{
			var result = new List<GatherAddress>();
			var privateIPAddresses = Options.PrivateIPAddresses;
			// Configured private addresses replace interface enumeration entirely. They carry no
			// adapter speed (0).
			if (privateIPAddresses != null && privateIPAddresses.Length > 0)
			{
				foreach (var ipAddress in privateIPAddresses)
				{
					result.Add(new GatherAddress { IPAddress = ipAddress });
				}
				return result;
			}
			LocalAddress[] localAddresses;
			try
			{
				localAddresses = LocalNetwork.GetLocalAddresses(Options.AddressTypes);
			}
			catch (Exception ex)
			{
				_Log.Warn(LogContext, "Could not list the local network addresses.", ex);
				localAddresses = new LocalAddress[0];
			}
			foreach (var localAddress in localAddresses)
			{
				result.Add(new GatherAddress { IPAddress = localAddress.IPAddress, AdapterSpeed = localAddress.AdapterSpeed });
			}
			if (result.Count == 0)
			{
				// no usable interface (e.g. only loopback): fall back to loopback so local peers can still connect
				foreach (var addressType in Options.AddressTypes)
				{
					// The loopback fallback applies only when IPv4 is allowed. With IPv6 only, the
					// result stays empty and DoStart fails.
					if (addressType == AddressType.IPv4)
					{
						result.Add(new GatherAddress { IPAddress = "127.0.0.1" });
					}
				}
			}
			return result;
		}

		private DatagramSocket CreateBoundDatagramSocket(string ipAddress)
		{
			var ipv6 = LocalNetwork.GetAddressType(ipAddress) == AddressType.IPv6;
			var portRange = Options.PortRange ?? new IcePortRange();
			// Ports are tried from a random start, wrapping around the range, and at most 100 of
			// them. Example: the range 5000-5009 gives a count of 10, and with a start of 7 the
			// order is 5007, 5008, 5009, 5000 and so on.
			var count = portRange.Maximum - portRange.Minimum + 1;
			var start = new Random().Next(count);
			var attempts = Math.Min(count, 100);
			for (var i = 0; i < attempts; i++)
			{
				var port = portRange.Minimum + ((start + i) % count);
				DatagramSocket socket = null;
				var create = Options.CreateDatagramSocket;
				if (create != null)
				{
					socket = create(new DatagramSocketCreateArgs(ipv6));
				}
				if (socket == null)
				{
					socket = new UdpSocket(ipv6);
				}
				var addressInUse = false;
				if (socket.Bind(ipAddress, port, out addressInUse))
				{
					return socket;
				}
				try { socket.Close(); } catch { }
				// Only an address-in-use failure moves on to the next port. Any other bind failure
				// gives up on this local address at once.
				if (!addressInUse)
				{
					_Log.Debug(LogContext, string.Format("Could not bind UDP socket to {0}.", ipAddress));
					return null;
				}
			}
			_Log.Warn(LogContext, string.Format("Could not bind UDP socket to {0}: no free port in {1}-{2}.", ipAddress, portRange.Minimum.ToString(), portRange.Maximum.ToString()));
			return null;
		}

		private void StartStreamRelays(IceServer server, List<GatherAddress> localAddresses)
		{
			foreach (var localAddress in localAddresses)
			{
				var ipv6 = LocalNetwork.GetAddressType(localAddress.IPAddress) == AddressType.IPv6;
				string serverIPAddress = null;
				foreach (var address in server.IPAddresses)
				{
					// The first server address of the same IP family as the local address is used.
					// A local address without such a server address gets no stream relay.
					if ((LocalNetwork.GetAddressType(address) == AddressType.IPv6) == ipv6)
					{
						serverIPAddress = address;
						break;
					}
				}
				if (serverIPAddress == null)
				{
					continue;
				}
				StreamSocket socket = null;
				var create = Options.CreateStreamSocket;
				if (create != null)
				{
					socket = create(new StreamSocketCreateArgs(ipv6, server.IsSecure));
				}
				if (socket == null)
				{
					socket = new TcpSocket(false, ipv6, server.IsSecure);
				}
				var addressInUse = false;
				// Port 0 lets the operating system choose the local port. A failed bind just skips
				// this local address.
				if (!socket.Bind(localAddress.IPAddress, 0, out addressInUse))
				{
					try { socket.Close(); } catch { }
					continue;
				}
				socket.AdapterSpeed = localAddress.AdapterSpeed;
				var manager = new StreamSocketManager(_Lock, socket, TransactionManager, server, _Scheduler, serverIPAddress, LogContext);
				AddSocketManager(manager);
				try
				{
					manager.Start(Options);
				}
				catch (Exception ex)
				{
					_Log.Debug(LogContext, string.Format("Could not start stream socket manager for {0}.", server.Url), ex);
				}
			}
		}

		private void ResolveServer(IceServer server)
		{
			// Addresses already set on the server are kept and not resolved again.
			if (server.IPAddresses != null && server.IPAddresses.Length > 0)
			{
				return;
			}
			var host = server.Host;
			if (string.IsNullOrEmpty(host))
			{
				return;
			}
			System.Net.IPAddress parsed;
			if (System.Net.IPAddress.TryParse(host, out parsed))
			{
				// An IP literal is stored in its normalised text form without a DNS lookup.
				server.IPAddresses = new[] { parsed.ToString() };
				return;
			}
			try
			{
				var addresses = System.Net.Dns.GetHostAddresses(host);
				var ipAddresses = new List<string>();
				foreach (var address in addresses)
				{
					// Only IPv4 and IPv6 results are kept.
					if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork || address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
					{
						ipAddresses.Add(address.ToString());
					}
				}
				server.IPAddresses = ipAddresses.ToArray();
			}
			catch (Exception ex)
			{
				// On failure IPAddresses stays unset, so DoStart skips this server.
				_Log.Warn(LogContext, string.Format("Could not resolve ICE server host {0}.", host), ex);
			}
		}

		private void AddSocketManager(SocketManager manager)
		{
			manager.OnLocalCandidate = candidate =>
			{
				AssignPriority(manager, candidate);
				// The event handlers are read each time a callback fires, so subscribers added
				// after Start still receive them.
				var handler = OnLocalCandidate;
				if (handler != null)
				{
					handler(this, candidate);
				}
			};
			manager.OnIncomingData = (buffer, candidate, remoteAddress) =>
			{
				var handler = OnIncomingApplicationData;
				if (handler != null)
				{
					handler(buffer, candidate, remoteAddress);
				}
			};
			manager.OnStunRequest = (message, candidate, remoteAddress) =>
			{
				var handler = OnStunRequest;
				if (handler != null)
				{
					handler(message, candidate, remoteAddress);
				}
			};
			// Every manager state change re-evaluates the gatherer's state.
			manager.OnStateChange = m => UpdateState();
			lock (_Lock)
			{
				_SocketManagers.Add(manager);
			}
		}

		/// <summary>
		/// Gives a new local candidate its ICE priority (RFC 8445 5.1.2): the type preference of its type, a local
		/// preference that favours IPv4 and the earlier local addresses, and its component. Connectivity checks
		/// and the choice of the nominated pair rank pairs by these priorities.
		/// </summary>
		private void AssignPriority(SocketManager manager, Candidate candidate)
		{
			// A candidate that already carries a priority keeps it.
			if (candidate.Priority > 0)
			{
				return;
			}
			int index;
			lock (_Lock)
			{
				// IndexOf gives -1 if the manager is not yet in the list, because its callbacks
				// are set before AddSocketManager adds it. That case is treated as index 0.
				index = Math.Max(0, _SocketManagers.IndexOf(manager));
			}
			var ipv4 = LocalNetwork.GetAddressType(candidate.IPAddress) == AddressType.IPv4;
			// IPv4 local preferences start at 65535 and IPv6 ones at 32767, minus the manager's
			// index. Earlier addresses therefore rank higher, and any IPv4 candidate outranks any
			// IPv6 one. Example: IPv4 on the third manager (index 2) gets 65533, and IPv6 on the
			// first gets 32767.
			var localPreference = Math.Max(0, (ipv4 ? 65535 : 32767) - index);
			// A relayed candidate is ranked by its transport to the TURN server, not by the UDP of
			// the allocation itself.
			var protocol = candidate.Type == CandidateType.Relayed ? candidate.RelayProtocol : candidate.Protocol;
			candidate.Preference = localPreference;
			candidate.PriorityOverSignalling = Candidate.CalculatePriority(candidate.Type, localPreference, Component, protocol);
		}

		private void UpdateState()
		{
			IceGatheringState state;
			lock (_Lock)
			{
				// While Start is still creating and starting managers, their state changes must
				// not settle the state, because with only some managers added all of them could
				// already look finished. Start calls this itself afterwards. Failed, closing and
				// closed states are never left from here.
				if (_Starting || (_State != IceGatheringState.Gathering && _State != IceGatheringState.Complete))
				{
					return;
				}
				var gathering = false;
				var usable = false;
				foreach (var manager in _SocketManagers)
				{
					var managerState = manager.State;
					if (managerState == IceGatheringState.New || managerState == IceGatheringState.Gathering)
					{
						gathering = true;
					}
					if (managerState != IceGatheringState.Failed && managerState != IceGatheringState.Closed)
					{
						usable = true;
					}
					else if (Error == null && manager.Error != null)
					{
						// Only the first manager error is kept as the gatherer's error.
						Error = manager.Error;
					}
				}
				// Any manager still new or gathering keeps the gatherer gathering. Otherwise it is
				// complete if a manager is still usable or any candidate was gathered, and it
				// fails only when neither holds.
				if (gathering)
				{
					state = IceGatheringState.Gathering;
				}
				else if (usable || LocalCandidatesExist())
				{
					state = IceGatheringState.Complete;
				}
				else
				{
					state = IceGatheringState.Failed;
				}
			}
			SetState(state);
		}

		private bool LocalCandidatesExist()
		{
			// Called with _Lock already held by UpdateState.
			foreach (var manager in _SocketManagers)
			{
				if (manager.LocalCandidates.Count > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Stops gathering and closes the sockets.
		/// </summary>
		public bool Stop()
		{
			SocketManager[] managers;
			lock (_Lock)
			{
				if (_State == IceGatheringState.Closed)
				{
					// A second Stop returns false. A Stop issued while closing runs again.
					return false;
				}
				// The managers are copied under the lock and stopped outside it.
				managers = _SocketManagers.ToArray();
			}
			SetState(IceGatheringState.Closing);
			foreach (var manager in managers)
			{
				try
				{
					// The handler is detached first so the managers' own transitions while
					// stopping do not re-enter UpdateState.
					manager.OnStateChange = null;
					manager.Stop();
				}
				catch (Exception ex)
				{
					_Log.Debug(LogContext, "Could not stop socket manager.", ex);
				}
			}
			SetState(IceGatheringState.Closed);
			return true;
		}
	}
}
