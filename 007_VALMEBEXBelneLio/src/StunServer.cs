/*
 * Runs a STUN server that listens on UDP, TCP and TLS addresses and answers Binding requests with
 * the sender's address. Start opens every listener under a state lock and closes them all again if
 * any one fails; each UDP socket and each stream listener then re-arms its own asynchronous
 * receive or accept loop until it is closed. Accepted stream sockets become connections kept in a
 * dictionary under a separate lock, and both UDP datagrams and buffered stream data go through
 * ProcessBuffer, which parses one message, asks the overridable Process for a response and sends
 * it back on the same transport.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A STUN server (RFC 5389) listening on UDP, TCP and TLS addresses. Answers binding requests.
	/// </summary>
	public class StunServer
	{
		/// <summary>
		/// Static, so one pooled buffer source serves every server instance for outgoing responses.
		/// </summary>
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(StunServer));

		/// <summary>
		/// Guards IsStarted and the two listener lists during Start and Stop.
		/// </summary>
		private readonly object _StateLock = new object();
		private readonly List<DatagramSocket> _UdpSockets = new List<DatagramSocket>();
		private readonly List<StreamSocket> _TcpListeners = new List<StreamSocket>();
		/// <summary>
		/// Open stream connections keyed by their Id; an entry is removed when its connection
		/// reports that it closed.
		/// </summary>
		private readonly Dictionary<string, Turn.TcpConnection> _TcpConnections = new Dictionary<string, Turn.TcpConnection>();
		private readonly object _TcpConnectionsLock = new object();
		/// <summary>
		/// Defaults to -1, meaning no send timeout.
		/// </summary>
		private int _StreamSendTimeout = -1;

		/// <summary>
		/// Gets the logger (named after the concrete server type).
		/// </summary>
		protected ILog Log { get; private set; }

		/// <summary>
		/// Gets the label used in log messages ("STUN", "TURN").
		/// </summary>
		protected virtual string Label
		{
			get { return "STUN"; }
		}

		/// <summary>
		/// Gets whether the server is started.
		/// </summary>
		public bool IsStarted { get; private set; }

		/// <summary>
		/// Gets or sets a function that creates the UDP sockets (null for the default <see cref="UdpSocket"/>).
		/// </summary>
		public Function1<DatagramSocketCreateArgs, DatagramSocket> CreateDatagramSocket { get; set; }

		/// <summary>
		/// Gets or sets a function that creates the TCP/TLS server sockets (null for the default <see cref="TcpSocket"/>).
		/// </summary>
		public Function1<StreamSocketCreateArgs, StreamSocket> CreateStreamSocket { get; set; }

		/// <summary>
		/// Gets or sets the certificate presented on the TLS addresses.
		/// </summary>
		public X509Certificate2 TlsCertificate { get; set; }

		/// <summary>
		/// Gets or sets the timeout in milliseconds for sends on stream sockets (-1 for none).
		/// </summary>
		public int StreamSendTimeout
		{
			get { return _StreamSendTimeout; }
			set
			{
				// Values below -1 are dropped silently, and the previous timeout stays in effect.
				if (value >= -1)
				{
					_StreamSendTimeout = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the value of the SOFTWARE attribute added to responses (null for none).
		/// </summary>
		public string Software { get; set; }

		public StunServer()
		{
			// The logger is named after the runtime type, so subclasses log under their own name.
			Log = VALMEBEX.BelneLio.Log.GetLogger(GetType());
		}

		/// <summary>
		/// Starts the server on UDP addresses.
		/// </summary>
		public bool Start(ServerAddress[] udpAddresses)
		{
			return Start(udpAddresses, null, null);
		}

		/// <summary>
		/// Starts the server on UDP and TCP addresses.
		/// </summary>
		public bool Start(ServerAddress[] udpAddresses, ServerAddress[] tcpAddresses)
		{
			return Start(udpAddresses, tcpAddresses, null);
		}

		/// <summary>
		/// Starts the server. Any of the address lists may be null.
		/// </summary>
		public virtual bool Start(ServerAddress[] udpAddresses, ServerAddress[] tcpAddresses, ServerAddress[] tlsAddresses)
		{
			// Holding the lock for the whole start keeps a concurrent Stop from acting on a
			// half-opened set of sockets.
			lock (_StateLock)
			{
				// A second Start while running is refused instead of adding more listeners.
				if (IsStarted)
				{
					return false;
				}
				try
				{
					// Null lists count as empty, so Start(udp) alone opens only UDP listeners.
					foreach (var address in udpAddresses ?? new ServerAddress[0])
					{
						StartUdp(address);
					}
					foreach (var address in tcpAddresses ?? new ServerAddress[0])
					{
						StartStream(address, false);
					}
					foreach (var address in tlsAddresses ?? new ServerAddress[0])
					{
						StartStream(address, true);
					}
				}
				catch (Exception ex)
				{
					// Any bind or setup failure closes every socket opened so far, so a failed
					// Start leaves nothing listening and IsStarted false.
					Log.Error(string.Format("Could not start {0} server.", Label), ex);
					CloseSockets();
					return false;
				}
				IsStarted = true;
				return true;
			}
		}

		/// <summary>
		/// Stops the server.
		/// </summary>
		public virtual bool Stop()
		{
			lock (_StateLock)
			{
				if (!IsStarted)
				{
					return false;
				}
				// Once their sockets report closed, the receive and accept loops stop re-arming.
				IsStarted = false;
				CloseSockets();
				return true;
			}
		}

		/// <summary>
		/// Called with _StateLock held, from Start and Stop; close errors are swallowed so that one
		/// failing socket does not keep the rest open.
		/// </summary>
		private void CloseSockets()
		{
			foreach (var socket in _UdpSockets)
			{
				try { socket.Close(); } catch { }
			}
			_UdpSockets.Clear();
			foreach (var socket in _TcpListeners)
			{
				try { socket.Close(); } catch { }
			}
			_TcpListeners.Clear();
			// Connections are copied out and the dictionary cleared under its lock, then closed
			// after the lock is released.
			Turn.TcpConnection[] connections;
			lock (_TcpConnectionsLock)
			{
				connections = new Turn.TcpConnection[_TcpConnections.Count];
				_TcpConnections.Values.CopyTo(connections, 0);
				_TcpConnections.Clear();
			}
			foreach (var connection in connections)
			{
				try { connection.Close(); } catch { }
			}
		}

		private static bool IsIPv6(string ipAddress)
		{
			return LocalNetwork.GetAddressType(ipAddress) == AddressType.IPv6;
		}

		private void StartUdp(ServerAddress address)
		{
			// The family of the configured IP decides whether an IPv6 or an IPv4 socket is
			// created.
			var ipv6 = IsIPv6(address.IPAddress);
			DatagramSocket socket = null;
			if (CreateDatagramSocket != null)
			{
				socket = CreateDatagramSocket(new DatagramSocketCreateArgs(ipv6));
			}
			// A factory that returns null falls back to the default UDP socket.
			if (socket == null)
			{
				socket = new UdpSocket(ipv6);
			}
			socket.PublicIPAddresses = address.PublicIPAddresses;
			var addressInUse = false;
			// On bind failure the socket is closed and an exception thrown, which Start catches to
			// roll everything back.
			if (!socket.Bind(address.IPAddress, address.Port, out addressInUse))
			{
				try { socket.Close(); } catch { }
				throw new Exception(string.Format("Could not bind UDP socket to {0}.{1}", address.ToString(), addressInUse ? " Address is in use." : string.Empty));
			}
			_UdpSockets.Add(socket);
			// Built from the socket's own local IP and port rather than the requested ones,
			// together with the configured public addresses.
			var localAddress = new ServerAddress(socket.LocalIPAddress, socket.LocalPort, address.PublicIPAddresses);
			if (Log.IsInfoEnabled)
			{
				Log.Info(string.Format("{0} server listening on UDP {1}.", Label, localAddress.ToString()));
			}
			ReceiveUdp(socket, localAddress);
		}

		private void ReceiveUdp(DatagramSocket socket, ServerAddress localAddress)
		{
			// A closed socket ends the loop here, since nothing re-arms it.
			if (socket.IsClosed)
			{
				return;
			}
			// Each received datagram is processed and then the receive is re-armed; a processing
			// error is only logged, so one bad packet does not stop the loop.
			socket.ReceiveAsync((buffer, ipAddress, port) =>
			{
				try
				{
					int readLength;
					ProcessBuffer(buffer, socket, null, localAddress, new TransportAddress(ipAddress, port), out readLength);
				}
				catch (Exception ex)
				{
					Log.Debug(string.Format("Could not process UDP packet from {0}:{1}.", ipAddress, port.ToString()), ex);
				}
				ReceiveUdp(socket, localAddress);
			}, ex =>
			{
				// A receive error re-arms the loop unless the socket has been closed.
				if (!socket.IsClosed)
				{
					Log.Debug("Could not receive on UDP server socket.", ex);
					ReceiveUdp(socket, localAddress);
				}
			});
		}

		private void StartStream(ServerAddress address, bool secure)
		{
			var ipv6 = IsIPv6(address.IPAddress);
			StreamSocket socket = null;
			if (CreateStreamSocket != null)
			{
				socket = CreateStreamSocket(new StreamSocketCreateArgs(ipv6, secure, true));
			}
			if (socket == null)
			{
				// The certificate check applies only to the default socket; a socket from
				// CreateStreamSocket is used as returned.
				if (secure && TlsCertificate == null)
				{
					throw new Exception("A TLS certificate is required to listen on TLS addresses.");
				}
				socket = new TcpSocket(true, ipv6, secure) { ServerCertificate = TlsCertificate };
			}
			socket.PublicIPAddresses = address.PublicIPAddresses;
			var addressInUse = false;
			if (!socket.Bind(address.IPAddress, address.Port, out addressInUse))
			{
				try { socket.Close(); } catch { }
				throw new Exception(string.Format("Could not bind {0} socket to {1}.{2}", secure ? "TLS" : "TCP", address.ToString(), addressInUse ? " Address is in use." : string.Empty));
			}
			_TcpListeners.Add(socket);
			if (Log.IsInfoEnabled)
			{
				Log.Info(string.Format("{0} server listening on {1} {2}.", Label, secure ? "TLS" : "TCP", new ServerAddress(socket.LocalIPAddress, socket.LocalPort).ToString()));
			}
			Accept(socket);
		}

		private void Accept(StreamSocket listener)
		{
			if (listener.IsClosed)
			{
				return;
			}
			// The first callback re-arms the accept, the second re-arms after an error unless the
			// listener is closed, and each accepted socket goes to AddTcpConnection.
			listener.AcceptAsync(() =>
			{
				Accept(listener);
			}, ex =>
			{
				if (!listener.IsClosed)
				{
					Log.Debug("Could not accept on stream server socket.", ex);
					Accept(listener);
				}
			}, AddTcpConnection);
		}

		private void AddTcpConnection(StreamSocket socket)
		{
			var connection = new Turn.TcpConnection(socket, ProcessTcpReceive);
			// OnClose is attached before the connection is registered and starts listening, so a
			// close removes it from the dictionary.
			connection.OnClose = RemoveTcpConnection;
			lock (_TcpConnectionsLock)
			{
				_TcpConnections[connection.Id] = connection;
			}
			if (Log.IsDebugEnabled)
			{
				Log.Debug(string.Format("{0}Accepted connection from {1}.", GetPrefix(false, socket.Secure), connection.ClientAddress.ToString()));
			}
			connection.StartListening();
		}

		private void RemoveTcpConnection(Turn.TcpConnection connection)
		{
			lock (_TcpConnectionsLock)
			{
				_TcpConnections.Remove(connection.Id);
			}
		}

		private void ProcessTcpReceive(Turn.TcpConnection connection, CircularDataBuffer receiveBuffer)
		{
			// A stream may hold several messages or a partial one: each pass parses from the
			// front, discards the bytes used and stops when no full message can be read, leaving
			// the rest for the next receive.
			while (receiveBuffer.Length > 0)
			{
				int readLength;
				var processed = ProcessBuffer(DataBuffer.Wrap(receiveBuffer.ToArray()), null, connection.Socket, connection.ServerAddress, connection.ClientAddress, out readLength);
				// A parse failure or a zero length leaves the data in place and ends the loop.
				if (!processed || readLength <= 0)
				{
					break;
				}
				receiveBuffer.Discard(readLength);
			}
		}

		/// <summary>
		/// Gets a log prefix naming the transport ("UDP", "TCP", "TLS") and the server type.
		/// </summary>
		protected string GetPrefix(bool udp, bool secure)
		{
			// For example, GetPrefix(false, true) on this class gives "[STUN/TLS] ".
			return string.Format("[{0}/{1}] ", Label, udp ? "UDP" : (secure ? "TLS" : "TCP"));
		}

		/// <summary>
		/// Processes a received buffer. Returns true when a complete message was read (<paramref name="readLength"/> bytes).
		/// </summary>
		protected virtual bool ProcessBuffer(DataBuffer buffer, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress, out int readLength)
		{
			// readLength is zero on every failure path, so stream callers never discard bytes for
			// a message that was not read.
			readLength = 0;
			Stun.Message request = null;
			try
			{
				// Parse exceptions are only logged; they end up as a null request below.
				request = Stun.Message.ReadFrom(buffer, 0, out readLength);
			}
			catch (Exception ex)
			{
				if (Log.IsVerboseEnabled)
				{
					Log.Verbose(string.Format("{0}Could not parse message from {1}.", GetPrefix(tcpServerSocket == null, tcpServerSocket != null && tcpServerSocket.Secure), remoteAddress.ToString()), ex);
				}
			}
			if (request == null)
			{
				readLength = 0;
				return false;
			}

			// Both callers here pass exactly one of udpServerSocket and tcpServerSocket, which
			// also tells the log prefix and Send which transport to use.
			var response = Process(request, udpServerSocket, tcpServerSocket, localAddress, remoteAddress);
			if (response != null)
			{
				Send(response, udpServerSocket, tcpServerSocket, remoteAddress);
			}
			return true;
		}

		private void Send(Stun.Message message, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, TransportAddress remoteAddress)
		{
			// A SOFTWARE attribute already set by Process is kept; otherwise the configured value
			// is added.
			if (Software != null && message.GetSoftware() == null)
			{
				message.SetSoftware(new Stun.SoftwareAttribute(Software));
			}
			// The pooled buffer is sized to the whole encoded message and given back in the
			// finally block.
			var buffer = _DataBufferPool.Take(message.GetLength());
			try
			{
				message.WriteTo(buffer, 0);
				// UDP sends synchronously and returns an error object; stream sends are
				// asynchronous with the configured timeout. In both cases failures are only
				// logged.
				if (udpServerSocket != null)
				{
					var error = udpServerSocket.Send(buffer, remoteAddress.IPAddress, remoteAddress.Port);
					if (error != null && Log.IsDebugEnabled)
					{
						Log.Debug(string.Format("{0}Could not send response to {1}: {2}", GetPrefix(true, false), remoteAddress.ToString(), error.GetDescription()));
					}
				}
				else if (tcpServerSocket != null)
				{
					tcpServerSocket.SendAsync(buffer, StreamSendTimeout, null, (ex, timedOut) =>
					{
						if (Log.IsDebugEnabled)
						{
							Log.Debug(string.Format("{0}Could not send response to {1}.", GetPrefix(false, tcpServerSocket.Secure), remoteAddress.ToString()), ex);
						}
					});
				}
			}
			finally
			{
				buffer.Free();
			}
		}

		/// <summary>
		/// Processes a STUN message and returns the response to send (null for none).
		/// </summary>
		protected virtual Stun.Message Process(Stun.Message request, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress)
		{
			if (request.MessageType != Stun.MessageType.Request)
			{
				// indications and responses get no answer
				return null;
			}
			if (request is Stun.BindingRequest)
			{
				if (Log.IsVerboseEnabled)
				{
					Log.Verbose(string.Format("{0}Processing binding request from {1}.", GetPrefix(tcpServerSocket == null, tcpServerSocket != null && tcpServerSocket.Secure), remoteAddress.ToString()));
				}
				// The success response reuses the request's transaction ID so the client can match
				// it.
				var response = new Stun.BindingResponse(request.TransactionId, true);
				// Both the XOR-MAPPED-ADDRESS and the plain RFC 3489 MAPPED-ADDRESS carry the IP
				// and port the request came from.
				response.SetXorMappedAddress(new Stun.XorMappedAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port, request.TransactionId));
				response.SetMappedAddress(new Stun.MappedAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port));
				// The transaction transmit counter is echoed only when the request carried one.
				var ttc = request.GetTransactionTransmitCounter();
				if (ttc != null)
				{
					response.SetTransactionTransmitCounter(ttc);
				}
				response.SetFingerprint(new Stun.FingerprintAttribute());
				return response;
			}
			// Any request method other than Binding is answered with 400 Bad Request.
			return CreateExceptionResponse(request, remoteAddress, new Stun.BadRequestError());
		}

		/// <summary>
		/// Creates the error response to a request.
		/// </summary>
		protected virtual Stun.Message CreateExceptionResponse(Stun.Message request, TransportAddress remoteAddress, Stun.Error error)
		{
			// Builds an error response of the request's own method; when CreateMessage returns
			// null for that method, a Binding error response is used instead.
			var response = Stun.Message.CreateMessage(request.Method, Stun.MessageType.ErrorResponse, request.TransactionId);
			if (response == null)
			{
				response = new Stun.BindingResponse(request.TransactionId, false);
			}
			// error.StunCode must be within 300 to 699 or the ErrorCodeAttribute constructor
			// throws; a null error.Message becomes an empty reason.
			response.SetErrorCode(new Stun.ErrorCodeAttribute(error.StunCode, error.Message));
			if (Log.IsDebugEnabled)
			{
				Log.Debug(string.Format("Sending {0} error {1} to {2}: {3}", Label, error.StunCode.ToString(), remoteAddress.ToString(), error.Message));
			}
			return response;
		}
	}
}
