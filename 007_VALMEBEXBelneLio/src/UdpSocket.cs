namespace VALMEBEX.BelneLio {
	using System;
	using System.Net;
	using System.Net.Sockets;

	/// <summary>
	/// Represents a UDP/IP socket.
	/// </summary>
	public class UdpSocket : DatagramSocket {

		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(UdpSocket));
		private static ILog _Log = Log.GetLogger(typeof(UdpSocket));

		/// <summary>
		/// Defaults are read only at construction, so changing them affects only sockets created
		/// later.
		/// </summary>
		private static int _DefaultReceiveBufferSize = 65536;
		/// <summary>
		/// Gets or sets the default size of the receive buffer.
		/// </summary>
		/// <value>
		/// The size of the default receive buffer.
		/// </value>
		public static int DefaultReceiveBufferSize {
			get {
				return _DefaultReceiveBufferSize;
			}
			set {
				_DefaultReceiveBufferSize = value;
			}
		}

		private static int _DefaultSendBufferSize = 512000;
		/// <summary>
		/// Gets or sets the default size of the send buffer.
		/// </summary>
		/// <value>
		/// The size of the default send buffer.
		/// </value>
		public static int DefaultSendBufferSize {
			get {
				return _DefaultSendBufferSize;
			}
			set {
				_DefaultSendBufferSize = value;
			}
		}

		/// <summary>
		/// Gets the size of the receive buffer.
		/// </summary>
		/// <value>
		/// The size of the receive buffer.
		/// </value>
		public override int ReceiveBufferSize {
			get {
				// This reports the size the OS applied, which can differ from the size requested
				// in the constructor.
				return (int)Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer);
			}
		}

		/// <summary>
		/// Gets the size of the send buffer.
		/// </summary>
		/// <value>
		/// The size of the send buffer.
		/// </value>
		public override int SendBufferSize {
			get {
				return (int)Socket.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer);
			}
		}

		private volatile bool _IsClosed;
		private object _IsClosedLock = new object();

		/// <summary>
		/// Gets whether or not the socket is closed.
		/// </summary>
		/// <value>
		/// Whether or not the socket is closed.
		/// </value>
		public override bool IsClosed {
			get {
				lock (_IsClosedLock) {
					return _IsClosed;
				}
			}
		}

        /// <summary>
        /// Maximum number of datagram packets that can be queued for sending outbound
        /// </summary>
		public override int MaxQueuedPackets { get; set; }

		private static bool IsIPv6(string ipAddress) {
			return IPAddress.Parse(ipAddress).AddressFamily == AddressFamily.InterNetworkV6;
		}

		/// <summary>
		/// Gets the raw network socket.
		/// </summary>
		/// <value>
		/// The raw network socket.
		/// </value>
		public Socket Socket {
			get;
			private set;
		}

		private bool _IPv6;
		/// <summary>
		/// Gets whether or not the socket is IP version 6 (if not it's implicitly version 4).
		/// </summary>
		/// <value>
		///   <c>true</c> if [ip v6]; otherwise, <c>false</c>.
		/// </value>
		public override bool IPv6 {
			get {
				return _IPv6;
			}
		}

		private int _LocalPort;
		/// <summary>
		/// Gets the local port.
		/// </summary>
		/// <value>
		/// The local port.
		/// </value>
		public override int LocalPort {
			get {
				try {
					var socket = Socket;
					// The last successfully read port is cached. After close, or if the lookup
					// throws, the cached value is returned, which is 0 before any read succeeds.
					if (socket != null && !_IsClosed) {
						_LocalPort = ((IPEndPoint)socket.LocalEndPoint).Port;
					}
				}
				catch (Exception) { }
				return _LocalPort;
			}
		}

		private string _LocalIPAddress;
		/// <summary>
		/// Gets the local IP address.
		/// </summary>
		/// <value>
		/// The local IP address.
		/// </value>
		public override string LocalIPAddress {
			get {
				try {
					var socket = Socket;
					// As with LocalPort, the wildcard address set in the constructor is returned
					// until a lookup succeeds.
					if (socket != null && !_IsClosed) {
						_LocalIPAddress = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
					}
				}
				catch (Exception) { }
				return _LocalIPAddress;
			}
		}

		/// <summary>
		/// Default (settable) value that will disable the usage of Socket.IOControl.
		/// On some platforms that do not support this feature, performance may be impacted by many orders of magnitude.
		/// </summary>
		public static bool DisableSocketIOControl { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpSocket"/> class.
		/// </summary>
		/// <param name="ipv6">if set to <c>true</c> [IPv6].</param>
		public UdpSocket(bool ipv6)
			: this(ipv6, DefaultSendBufferSize, DefaultReceiveBufferSize) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="UdpSocket"/> class.
		/// </summary>
		/// <param name="ipv6">if set to <c>true</c> [IPv6].</param>
		/// <param name="sendBufferSize">The send buffer size.</param>
		/// <param name="receiveBufferSize">Size of the receive buffer.</param>
		public UdpSocket(bool ipv6, int sendBufferSize, int receiveBufferSize) {
			_IPv6 = ipv6;
			if (ipv6) {
				_LocalIPAddress = "::";
			}
			else {
				_LocalIPAddress = "0.0.0.0";
			}
			_LocalPort = 0;
			Socket = new Socket(IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
			MaxQueuedPackets = -1;
			try {
				// Failure to switch to non-blocking mode is ignored and the socket stays usable.
				Socket.Blocking = false;
			} catch { }
			if (!DisableSocketIOControl) {
				try {
					const int SIO_UDP_CONNRESET = -1744830452; // Constant IOControl Code to avoid locking up UDP sockets.
					var SIO_UDP_CONNRESET_ENABLED = new byte[1];
					var optionOutValue = new byte[1];
					Socket.IOControl(SIO_UDP_CONNRESET, SIO_UDP_CONNRESET_ENABLED, optionOutValue);
				} catch (PlatformNotSupportedException) {
					_Log.Info(".NET on this platform does not support Socket.IOControl. Will not make any further attempts to use this API.");
					// This flag is static and is set only on PlatformNotSupportedException. Other
					// failures are ignored and are attempted again for each new socket.
					DisableSocketIOControl = true;
				} catch { }
			}
			// A negative size skips tuning entirely and keeps the OS default. Any size from 0 to
			// 2047 is raised to 2048.
			if (receiveBufferSize >= 0) {
				receiveBufferSize = Math.Max(2048, receiveBufferSize);
				// Each size is tried in turn, halving and rounding up, until the OS accepts one.
				// For 65536 that is 65536, 32768, ... down to 2048. The loop stops once a size
				// drops below 2048, so if every attempt fails the OS default stays in place.
				for (int size = receiveBufferSize; size >= 2048; size = (int)Math.Ceiling(size / 2f)) {
					if (SetReceiveBufferSize(size)) {
						break;
					}
				}
				_Log.Verbose(string.Format("Socket receive buffer size is {0}.", ReceiveBufferSize));
			}
			if (sendBufferSize >= 0) {
				sendBufferSize = Math.Max(2048, sendBufferSize);
				// The default 512000 tries 512000, 256000, 128000, 64000, 32000, 16000, 8000 and
				// 4000. It stops before 2000, which is below the 2048 floor.
				for (int size = sendBufferSize; size >= 2048; size = (int)Math.Ceiling(size / 2f)) {
					if (SetSendBufferSize(size)) {
						break;
					}
				}
				_Log.Verbose(string.Format("Socket send buffer size is {0}.", SendBufferSize));
			}
			RaiseSocketCreated();
		}

		/// <summary>
		/// On socket created.
		/// </summary>
		public static event Action1<UdpSocket> OnSocketCreated;

		private void RaiseSocketCreated() {
			// Copying to a local keeps an unsubscribe between the null check and the call from
			// causing a null dereference. The event is static and fires for every new instance,
			// after buffer sizes are applied.
			var onSocketCreated = OnSocketCreated;
			if (onSocketCreated != null) {
				onSocketCreated(this);
			}
		}

		private bool SetReceiveBufferSize(int size) {
			try {
				var socket = Socket;
				if (socket != null) {
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, size);
					return true;
				}
				else {
					_Log.Debug(string.Format("Could not set socket receive buffer size to {0}.", size));
					return false;
				}
			}
			catch {
				_Log.Debug(string.Format("Could not set socket receive buffer size to {0}.", size));
				return false;
			}
		}

		private bool SetSendBufferSize(int size) {
			try {
				var socket = Socket;
				if (socket != null) {
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, size);
					return true;
				}
				else {
					_Log.Debug(string.Format("Could not set socket send buffer size to {0}.", size));
					return false;
				}
			}
			catch {
				_Log.Debug(string.Format("Could not set socket send buffer size to {0}.", size));
				return false;
			}
		}

		/// <summary>
		/// Gets or sets whether or not Dscp should be tried for IPv4
		/// </summary>
		/// <value>
		/// Whether or not to try Dscp for IPv4
		/// </value>
		public static bool AttemptIPv4Dscp { get; set; }

		/// <summary>
		/// Gets or sets whether or not Dscp should be tried for IPv6
		/// </summary>
		/// <value>
		/// Whether or not to try Dscp for IPv6
		/// </value>
		public static bool AttemptIPv6Dscp { get; set; }

		private static void TuneSocket(Socket socket) {
			int dscpQos = 0xB8;  // EF (Expedited Forwarding), DSCP 46, for low-loss, low-latency traffic (RFC 4594).
			if (socket.AddressFamily == AddressFamily.InterNetworkV6) {
				if (AttemptIPv6Dscp) {
					// Not supported yet
				}
			} else {
				if (AttemptIPv4Dscp) {
					try {
						socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.TypeOfService, dscpQos); //Socket.IP_TOS
					}
					catch (SocketException socketException) {
						// The flag is static, so one failure turns DSCP off for every later
						// socket. Only a SocketException has this effect.
						AttemptIPv4Dscp = false; //If we fail to enable, DO NOT try again to enable for future sockets
						_Log.Debug("Could not enable DSCP for TCP/IPv4. Disabling for future sockets.", socketException);
					}
				}
			}
		}

		/// <summary>
		/// Binds the socket to the specified IP address and port.
		/// </summary>
		/// <param name="ipAddress">The IP address.</param>
		/// <param name="port">The port.</param>
		/// <param name="addressInUse">Outputs whether or not the address is already in use.</param>
		/// <returns>
		///   <c>true</c> if the bind request was successful; otherwise <c>false</c>.
		/// </returns>
		public override bool Bind(string ipAddress, int port, out bool addressInUse) {
			addressInUse = false;
			// IsIPv6 parses the address outside the try block, so an unparsable address throws
			// instead of returning false.
			var displayIpAddress = IsIPv6(ipAddress) ? string.Format("[{0}]:{1}", ipAddress, port.ToString()) : string.Format("{0}:{1}", ipAddress, port.ToString());
			try {
				var s = Socket;
				if (s != null) {
					// This must be set before Bind, because .NET rejects the option once the
					// socket is bound.
					s.ExclusiveAddressUse = true;
					s.Bind(new IPEndPoint(IPAddress.Parse(ipAddress), port));
					// Tuning runs only after a successful bind.
					TuneSocket(s);
					return true;
				}
				else {
					_Log.Error(string.Format("Failed to bind UDP socket to address {0}. Socket not initialised.", displayIpAddress));
					return false;
				}
			}
			catch (SocketException ex) {
				// AccessDenied is grouped with AddressAlreadyInUse. Neither is logged, which
				// leaves the caller to decide whether to try another port.
				addressInUse = (ex.SocketErrorCode == SocketError.AddressAlreadyInUse || ex.SocketErrorCode == SocketError.AccessDenied);
				if (!addressInUse) {
					_Log.Error(string.Format("Failed to bind UDP socket to address {0}. Socket error code: {1}.", displayIpAddress, ex.SocketErrorCode.ToString()), ex);
				}
				return false;
			}
		}

		private bool _SendQueueInitialized;
		private BitrateQueue _SendQueue = new BitrateQueue();
		/// <summary>
		/// Gets the send queue.
		/// </summary>
		/// <value>
		/// The send queue.
		/// </value>
		public BitrateQueue SendQueue {
			get {
				return _SendQueue;
			}
		}

		private bool _ReceiveQueueInitialized;
		private BitrateQueue _ReceiveQueue = new BitrateQueue();
		/// <summary>
		/// Gets the receive queue.
		/// </summary>
		/// <value>
		/// The receive queue.
		/// </value>
		public BitrateQueue ReceiveQueue {
			get {
				return _ReceiveQueue;
			}
		}

		private EndPoint _RemoteEndPoint;

		/// <summary>
		/// Sends a buffer to the specified location.
		/// </summary>
		/// <param name="buffer">The data buffer.</param>
		/// <param name="ipAddress">The IP address.</param>
		/// <param name="port">The port.</param>
		/// <returns>
		/// The error if one occurred.
		/// </returns>
		public override Error Send(DataBuffer buffer, string ipAddress, int port) {

			// With a bitrate of -1 the send happens inline and its error is returned. On the
			// throttled path null is returned at once, and the later DoSend result is discarded by
			// the dequeue handler.
			if (_SendQueue.Bitrate == -1) { // unlimited
				// immediately dequeue packet
				return DoSend(buffer, ipAddress, port);
			}

			// rate limited
			if (!_SendQueueInitialized) {
				_SendQueueInitialized = true;
				// add the dequeue handler
				_SendQueue.OnDequeue += SendQueue_OnDequeue;
			}

			// enqueue packet for throttling
			_SendQueue.Enqueue(buffer, ipAddress, port, null);
			return null;
		}

		private void SendQueue_OnDequeue(DataBuffer buffer, string ipAddress, int port, object state) {
			DoSend(buffer, ipAddress, port);
		}

		/// <summary>
		/// Raise receive success.
		/// </summary>
		/// <param name="callback"></param>
		/// <param name="buffer"></param>
		/// <param name="ipAddress"></param>
		/// <param name="port"></param>
		protected override void RaiseReceiveSuccess(Action3<DataBuffer, string, int> callback, DataBuffer buffer, string ipAddress, int port) {

			if (_ReceiveQueue.Bitrate == -1) { // unlimited
				// immediate dequeue
				base.RaiseReceiveSuccess(callback, buffer, ipAddress, port);
				return;
			}
			else {
				// limited
				if (!_ReceiveQueueInitialized) {
					_ReceiveQueueInitialized = true;
					// add the dequeue handler
					_ReceiveQueue.OnDequeue += ReceiveQueue_OnDequeue;
				}

				// enqueue packets for throttling
				_ReceiveQueue.Enqueue(buffer, ipAddress, port, callback);
			}
		}

		private void ReceiveQueue_OnDequeue(DataBuffer buffer, string ipAddress, int port, object state) {
			var callback = (Action3<DataBuffer, string, int>)state;
			base.RaiseReceiveSuccess(callback, buffer, ipAddress, port);
		}

		private Error DoSend(DataBuffer buffer, string ipAddress, int port) {
			try {

				if (IsIPv6(ipAddress) != _IPv6) {
					// A mismatch means the destination is the other family. That is why the
					// destination is labelled with the opposite version to the socket.
					return new Error(ErrorCode.IPProtocolMismatch, string.Format("Attempted to send data to IP {0} (IPv{1}) from socket bound to {2} (IPv{3}).", ipAddress, _IPv6 ? "4" : "6", LocalIPAddress, _IPv6 ? "6" : "4"));
				}

				int bytesSent = -1;
				var socket = Socket;
				if (socket != null && !IsClosed) {
					var remoteEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), port);
					bytesSent = socket.SendTo(buffer.Data, buffer.Index, buffer.Length, SocketFlags.None, remoteEndPoint);
				}

				// A null or closed socket leaves bytesSent at -1. That result is reported the same
				// way as a zero-byte send.
				if (bytesSent > 0) {
					return null;
				}
				else {
					if (_IPv6) {
						return new Error(ErrorCode.SocketSendError, string.Format("Error occurred on socket [{0}]:{1}.", LocalIPAddress, LocalPort));
					}
					else {
						return new Error(ErrorCode.SocketSendError, string.Format("Error occurred on socket {0}:{1}.", LocalIPAddress, LocalPort));
					}
				}

			}
			catch (SocketException e) {
				// Transient errors drop the datagram and return null, so the caller sees the same
				// result as a successful send.
				if (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.NoBufferSpaceAvailable || e.SocketErrorCode == SocketError.IOPending || e.SocketErrorCode == SocketError.TimedOut) {
					var message = string.Format("Temporarily failed to send on UDP socket to {0}:{1}. Message: {2}", ipAddress, port, e.Message);
					_Log.Debug(message, e);
					return null;
				}
				else if (e.SocketErrorCode == SocketError.NetworkUnreachable) {
					return new Error(ErrorCode.NetworkUnreachable, e);
				}
				else {
					// This rethrow is not caught by the general handler below, because sibling
					// catch clauses do not catch each other. Any other SocketException therefore
					// reaches the caller of Send, or the dequeue handler.
					throw;
				}
			}
			catch (Exception e) {
				var message = string.Format("Failed to send on UDP socket to {0}:{1}. Message: {2}", ipAddress, port, e.Message);
				_Log.Warn(message, e);
				return new Error(ErrorCode.SocketSendError, e);
			}
		}

		/// <summary>
		/// Receives asynchronously, firing the appropriate callback upon success or failure.
		/// </summary>
		/// <param name="onSuccess">The success callback.</param>
		/// <param name="onFailure">The failure callback.</param>
		public override void ReceiveAsync(Action3<DataBuffer, string, int> onSuccess, Action1<Exception> onFailure) {
			ReceiveAsync(onSuccess, onFailure, 1);
		}

		private void ReceiveAsync(Action3<DataBuffer, string, int> onSuccess, Action1<Exception> onFailure, int count) {
			try {
				var socket = Socket;
				if (socket != null && !IsClosed) {

					// One endpoint field is shared by every receive. Its address and port are
					// reset to the wildcard of the socket's family before each call. The callback
					// reads whatever EndReceiveFrom stored back into the field.
					if (_RemoteEndPoint == null) {
						_RemoteEndPoint = (socket.AddressFamily == AddressFamily.InterNetwork) ? new System.Net.IPEndPoint(IPAddress.Any, 0) : new System.Net.IPEndPoint(IPAddress.IPv6Any, 0);
					}
					var remoteEndPoint = (IPEndPoint)_RemoteEndPoint;
					if (socket.AddressFamily == AddressFamily.InterNetwork) {
						remoteEndPoint.Address = IPAddress.Any;
					}
					else {
						remoteEndPoint.Address = IPAddress.IPv6Any;
					}
					remoteEndPoint.Port = 0;

					// Every receive takes a 2048-byte pooled buffer. It is returned in the finally
					// block below, after the success or failure callback has run.
					DataBuffer receiveBuffer = _DataBufferPool.Take(2048);

					socket.BeginReceiveFrom(receiveBuffer.Data, receiveBuffer.Index, receiveBuffer.Length, SocketFlags.None, ref _RemoteEndPoint,
						result => {
							try {
								// When the socket closed while the receive was pending, failure is
								// reported and EndReceiveFrom is not called.
								if (_IsClosed) {
									RaiseReceiveFailure(onFailure, new Exception("Could not receive. Socket is closed."));
									return;
								}
								var bytesReceived = 0;
								DataBuffer subsetBuffer = null;
								var bytesReceivedSuccessfully = false;
								try {
									bytesReceived = socket.EndReceiveFrom(result, ref _RemoteEndPoint);
									subsetBuffer = receiveBuffer.Subset(0, bytesReceived);
									bytesReceivedSuccessfully = true;

								}
								catch (Exception e) {
									RaiseReceiveFailure(onFailure, new Exception(string.Format("Could not receive. {0}", e.Message), e));
								}
								// Success is raised only if EndReceiveFrom returned. A thrown
								// error has already been reported as failure above.
								if (bytesReceivedSuccessfully && _RemoteEndPoint != null) {
									remoteEndPoint = (IPEndPoint)_RemoteEndPoint;
									RaiseReceiveSuccess(onSuccess, subsetBuffer, remoteEndPoint.Address.ToString(), remoteEndPoint.Port);
								}
							}
							finally {
								receiveBuffer.Free();
							}
						}, null);
				}
			}
			catch (SocketException ex) {
				if (ex.SocketErrorCode == SocketError.ConnectionReset || ex.SocketErrorCode == SocketError.NetworkReset) {
					// Count starts at 1, so a reset is retried up to 10 times. The 11th
					// consecutive reset is reported as a failure. Retries run synchronously on the
					// same stack.
					if (count > 10) {
						RaiseReceiveFailure(onFailure, ex);
					}
					else {
						ReceiveAsync(onSuccess, onFailure, count + 1);
					}
				}
				else {
					RaiseReceiveFailure(onFailure, ex);
				}
			}
			catch (Exception ex) {
				RaiseReceiveFailure(onFailure, ex);
			}
		}

		/// <summary>
		/// Closes the socket.
		/// </summary>
		public override void Close() {
			// The lock makes Close idempotent, since only the first caller gets past this check.
			// Both queues are destroyed before the socket is closed.
			lock (_IsClosedLock) {
				if (_IsClosed) {
					return;
				}
				_IsClosed = true;
			}
			if(_SendQueue != null) {
				_SendQueue.Destroy();
			}
			if(_ReceiveQueue != null) {
				_ReceiveQueue.Destroy();
			}
			if (Socket != null) {
				Socket.Close();
				Socket.Dispose();
			}
		}
	}
}
