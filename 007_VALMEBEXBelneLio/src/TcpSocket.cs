/*
 * Wraps a .NET TCP socket as a StreamSocket that either listens and accepts or connects out,
 * optionally adding TLS on top. A server socket is bound with Bind, then AcceptAsync wraps each
 * accepted connection in a new TcpSocket that copies the listener's settings and, when secure,
 * finishes a TLS 1.2 handshake on a thread-pool thread before handing it to onSocket. A client
 * socket runs ConnectAsync, which may race a timeout timer, and builds a plain or TLS stream once
 * the connection is up. Once _Stream is set, Send writes synchronously under a lock, and
 * ReceiveAsync keeps at most one read outstanding and reports through OnReceiveSuccess and
 * OnReceiveFailure. Close runs its teardown once and disposes the timer, the stream and the
 * socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A TCP/IP stream socket, optionally secured with TLS.
	/// </summary>
	public class TcpSocket : StreamSocket
	{
		private static ILog _Log = Log.GetLogger(typeof(TcpSocket));

		private Socket _Socket;
		private System.IO.Stream _Stream;
		private readonly object _SendLock = new object();
		private readonly object _ReceiveLock = new object();
		private readonly object _IsClosedLock = new object();
		/// <summary>
		/// Read without a lock in many places; it is only set inside Close, under _IsClosedLock, so
		/// the teardown runs just once.
		/// </summary>
		private volatile bool _IsClosed;
		/// <summary>
		/// Guarded by _ReceiveLock. It keeps a single BeginRead outstanding; further ReceiveAsync
		/// calls made while it is set only rearm the timer.
		/// </summary>
		private bool _ReadPending;
		/// <summary>
		/// One-shot receive deadline. It is disposed and cleared when a read completes, when it
		/// fires, or on Close.
		/// </summary>
		private Timer _ReceiveTimer;
		private bool _Listening;

		private readonly bool _Server;
		private readonly bool _Secure;
		private readonly bool _IPv6;
		/// <summary>
		/// Cached endpoint values. The local ones are refreshed from the socket while it is open
		/// and keep their last value after Close; the remote ones come from ConnectAsync or the
		/// accept constructor.
		/// </summary>
		private string _LocalIPAddress;
		private int _LocalPort;
		private string _RemoteIPAddress;
		private int _RemotePort;
		private string _RemoteHostname;

		/// <summary>
		/// Gets or sets the certificate a secure server socket presents to its clients.
		/// </summary>
		public X509Certificate2 ServerCertificate { get; set; }

		/// <summary>
		/// Gets or sets whether a secure client socket accepts any server certificate.
		/// </summary>
		public bool AllowAnyServerCertificate { get; set; }

		/// <summary>
		/// Gets the raw network socket.
		/// </summary>
		public Socket Socket
		{
			get { return _Socket; }
		}

		public override bool IsClosed
		{
			get { return _IsClosed; }
		}

		public override bool Server
		{
			get { return _Server; }
		}

		public override bool Secure
		{
			get { return _Secure; }
		}

		public override bool IPv6
		{
			get { return _IPv6; }
		}

		public override int LocalPort
		{
			get
			{
				try
				{
					// Takes a snapshot of the field. Any exception is swallowed, so the last
					// cached port is returned; this is 0 before any bind.
					var socket = _Socket;
					if (socket != null && !_IsClosed && socket.LocalEndPoint != null)
					{
						_LocalPort = ((IPEndPoint)socket.LocalEndPoint).Port;
					}
				}
				catch (Exception) { }
				return _LocalPort;
			}
		}

		public override string LocalIPAddress
		{
			get
			{
				try
				{
					var socket = _Socket;
					if (socket != null && !_IsClosed && socket.LocalEndPoint != null)
					{
						_LocalIPAddress = ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
					}
				}
				catch (Exception) { }
				return _LocalIPAddress;
			}
		}

		public override int RemotePort
		{
			get { return _RemotePort; }
		}

		public override string RemoteIPAddress
		{
			get { return _RemoteIPAddress; }
		}

		public override string RemoteHostname
		{
			get { return _RemoteHostname; }
		}

		/// <summary>
		/// Initializes a new client socket.
		/// </summary>
		public TcpSocket(bool ipv6)
			: this(false, ipv6, false)
		{ }

		/// <summary>
		/// Initializes a new client or server socket.
		/// </summary>
		public TcpSocket(bool server, bool ipv6, bool secure)
		{
			_Server = server;
			_IPv6 = ipv6;
			_Secure = secure;
			// Unspecified address of the family, reported until the socket is bound or accepted.
			_LocalIPAddress = ipv6 ? "::" : "0.0.0.0";
			_Socket = new Socket(ipv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
			try
			{
				// Disables Nagle batching so small writes go out at once; a failure here is
				// ignored.
				_Socket.NoDelay = true;
			}
			catch { }
		}

		/// <summary>
		/// Wraps a socket accepted by a server socket.
		/// </summary>
		private TcpSocket(TcpSocket listener, Socket accepted)
		{
			// An accepted socket inherits the listener's family, TLS flag, certificate,
			// PublicIPAddresses and AdapterSpeed. _Stream stays null until AcceptAsync sets it.
			_Server = true;
			_IPv6 = listener._IPv6;
			_Secure = listener._Secure;
			ServerCertificate = listener.ServerCertificate;
			PublicIPAddresses = listener.PublicIPAddresses;
			AdapterSpeed = listener.AdapterSpeed;
			_Socket = accepted;
			try
			{
				accepted.NoDelay = true;
			}
			catch { }
			var remote = (IPEndPoint)accepted.RemoteEndPoint;
			_RemoteIPAddress = remote.Address.ToString();
			_RemotePort = remote.Port;
			var local = (IPEndPoint)accepted.LocalEndPoint;
			_LocalIPAddress = local.Address.ToString();
			_LocalPort = local.Port;
		}

		public override bool Bind(string ipAddress, int port, out bool addressInUse)
		{
			addressInUse = false;
			try
			{
				var socket = _Socket;
				if (socket == null || _IsClosed)
				{
					return false;
				}
				if (ipAddress == null)
				{
					// Null binds to all interfaces of the socket's family.
					ipAddress = _IPv6 ? "::" : "0.0.0.0";
				}
				// Stops another socket from sharing this port.
				socket.ExclusiveAddressUse = true;
				socket.Bind(new IPEndPoint(IPAddress.Parse(ipAddress), port));
				return true;
			}
			catch (SocketException ex)
			{
				// Both error codes set addressInUse without logging; any other SocketException is
				// logged. Either way the method returns false, and non-socket exceptions such as a
				// parse failure propagate.
				addressInUse = (ex.SocketErrorCode == SocketError.AddressAlreadyInUse || ex.SocketErrorCode == SocketError.AccessDenied);
				if (!addressInUse)
				{
					_Log.Error(string.Format("Failed to bind TCP socket to address {0}:{1}. Socket error code: {2}.", ipAddress, port.ToString(), ex.SocketErrorCode.ToString()), ex);
				}
				return false;
			}
		}

		public override void AcceptAsync(Action0 onSuccess, Action1<Exception> onFailure, Action1<StreamSocket> onSocket)
		{
			if (!_Server)
			{
				RaiseAcceptFailure(onFailure, new Exception("Client sockets cannot accept."));
				return;
			}
			try
			{
				var socket = _Socket;
				// Listen is called only on the first AcceptAsync, with a backlog of 128.
				if (!_Listening)
				{
					socket.Listen(128);
					_Listening = true;
				}
				// Each call accepts a single connection, so the caller calls AcceptAsync again for
				// the next one.
				socket.BeginAccept(result =>
				{
					Socket accepted = null;
					try
					{
						accepted = socket.EndAccept(result);
					}
					catch (Exception ex)
					{
						// EndAccept throws once Close has run; that case is not reported.
						if (!_IsClosed)
						{
							RaiseAcceptFailure(onFailure, ex);
						}
						return;
					}
					// onSuccess fires when the TCP accept completes, before any TLS handshake.
					// onSocket fires only after the handshake succeeds; a failed handshake is
					// logged at debug and closes the accepted socket without calling onFailure.
					RaiseAcceptSuccess(onSuccess);
					var acceptedSocket = new TcpSocket(this, accepted);
					if (_Secure)
					{
						ThreadPool.QueueUserWorkItem(_ =>
						{
							try
							{
								acceptedSocket.AuthenticateAsServer();
								RaiseAcceptSocket(onSocket, acceptedSocket);
							}
							catch (Exception ex)
							{
								_Log.Debug(string.Format("TLS handshake with {0}:{1} failed.", acceptedSocket.RemoteIPAddress, acceptedSocket.RemotePort.ToString()), ex);
								acceptedSocket.Close();
							}
						});
					}
					else
					{
						// ownsSocket is false, so Close disposes the stream and the socket
						// separately.
						acceptedSocket._Stream = new NetworkStream(accepted, false);
						RaiseAcceptSocket(onSocket, acceptedSocket);
					}
				}, null);
			}
			catch (Exception ex)
			{
				RaiseAcceptFailure(onFailure, ex);
			}
		}

		private void AuthenticateAsServer()
		{
			if (ServerCertificate == null)
			{
				throw new Exception("A secure server socket requires a server certificate.");
			}
			var ssl = new SslStream(new NetworkStream(_Socket, false), false);
			// Accepts only TLS 1.2, does not ask for a client certificate and does not check
			// revocation.
			ssl.AuthenticateAsServer(ServerCertificate, false, System.Security.Authentication.SslProtocols.Tls12, false);
			_Stream = ssl;
		}

		public override void ConnectAsync(string hostname, string ipAddress, int port, int timeout, Action0 onSuccess, Action2<Exception, bool> onFailure)
		{
			if (_Server)
			{
				RaiseConnectFailure(onFailure, new Exception("Server sockets cannot connect."), false);
				return;
			}
			_RemoteHostname = hostname;
			_RemoteIPAddress = ipAddress;
			_RemotePort = port;
			// Shared by the timer callback, the connect callback and the catch block;
			// Interlocked.Exchange lets only the first of them report. For example, if the timer
			// fires first, it closes the socket and reports a timeout with true; the EndConnect
			// failure that follows sees 1 and stays silent.
			var completed = 0;
			Timer timer = null;
			try
			{
				var socket = _Socket;
				// A timeout of zero or less means no timer.
				if (timeout > 0)
				{
					timer = new Timer(_ =>
					{
						if (Interlocked.Exchange(ref completed, 1) == 0)
						{
							Close();
							RaiseConnectFailure(onFailure, new Exception(string.Format("Connect to {0}:{1} timed out.", ipAddress, port.ToString())), true);
						}
					}, null, timeout, Timeout.Infinite);
				}
				socket.BeginConnect(new IPEndPoint(IPAddress.Parse(ipAddress), port), result =>
				{
					Exception error = null;
					try
					{
						socket.EndConnect(result);
						if (_Secure)
						{
							var ssl = new SslStream(new NetworkStream(socket, false), false, ValidateServerCertificate);
							// The name checked against the server certificate is the hostname when
							// one is given, otherwise the IP address.
							ssl.AuthenticateAsClient(hostname ?? ipAddress);
							_Stream = ssl;
						}
						else
						{
							_Stream = new NetworkStream(socket, false);
						}
					}
					catch (Exception ex)
					{
						error = ex;
					}
					if (timer != null)
					{
						timer.Dispose();
					}
					if (Interlocked.Exchange(ref completed, 1) == 0)
					{
						if (error == null)
						{
							RaiseConnectSuccess(onSuccess);
						}
						else
						{
							RaiseConnectFailure(onFailure, error, false);
						}
					}
				}, null);
			}
			catch (Exception ex)
			{
				if (timer != null)
				{
					timer.Dispose();
				}
				if (Interlocked.Exchange(ref completed, 1) == 0)
				{
					RaiseConnectFailure(onFailure, ex, false);
				}
			}
		}

		private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			// With AllowAnyServerCertificate set, every certificate passes. Otherwise any policy
			// error is logged and fails the handshake, which ConnectAsync reports as a failure
			// with false.
			if (errors == SslPolicyErrors.None || AllowAnyServerCertificate)
			{
				return true;
			}
			_Log.Warn(string.Format("TLS server certificate from {0} is not valid: {1}.", _RemoteHostname ?? _RemoteIPAddress, errors.ToString()));
			return false;
		}

		public override bool Send(DataBuffer buffer)
		{
			return Send(buffer, -1);
		}

		private bool Send(DataBuffer buffer, int timeout)
		{
			// Returns false until a connect or accept has set the stream, and after Close.
			var stream = _Stream;
			if (stream == null || _IsClosed)
			{
				return false;
			}
			lock (_SendLock)
			{
				if (timeout > 0)
				{
					// A positive timeout stays on the socket and also applies to later sends,
					// including Send(buffer), which passes -1.
					_Socket.SendTimeout = timeout;
				}
				// Write and Flush run under _SendLock so that bytes from concurrent sends do not
				// interleave; the call blocks until both finish.
				stream.Write(buffer.Data, buffer.Index, buffer.Length);
				stream.Flush();
			}
			return true;
		}

		public override void SendAsync(DataBuffer buffer, int timeout, Action0 onSuccess, Action2<Exception, bool> onFailure)
		{
			try
			{
				if (Send(buffer, timeout))
				{
					RaiseSendSuccess(onSuccess);
				}
				else
				{
					RaiseSendFailure(onFailure, new Exception("Socket closed"), false);
				}
			}
			catch (IOException ex)
			{
				var socketException = ex.InnerException as SocketException;
				// The timedOut flag is true only when the IOException wraps a SocketException with
				// the TimedOut code.
				RaiseSendFailure(onFailure, ex, socketException != null && socketException.SocketErrorCode == SocketError.TimedOut);
			}
			catch (Exception ex)
			{
				RaiseSendFailure(onFailure, ex, false);
			}
		}

		public override void ReceiveAsync(int timeout)
		{
			var stream = _Stream;
			if (stream == null || _IsClosed)
			{
				RaiseReceiveFailure(OnReceiveFailure, new Exception("Socket closed."), false);
				return;
			}
			lock (_ReceiveLock)
			{
				// Each call with a positive timeout restarts the deadline, even while a read is
				// already pending.
				if (timeout > 0)
				{
					if (_ReceiveTimer != null)
					{
						_ReceiveTimer.Dispose();
					}
					_ReceiveTimer = new Timer(ReceiveTimeout, null, timeout, Timeout.Infinite);
				}
				if (_ReadPending)
				{
					return;
				}
				_ReadPending = true;
			}
			// A new 8192-byte buffer per read, so one success carries at most 8192 bytes.
			var readBuffer = new byte[8192];
			try
			{
				stream.BeginRead(readBuffer, 0, readBuffer.Length, result =>
				{
					int read = 0;
					Exception error = null;
					try
					{
						read = stream.EndRead(result);
					}
					catch (Exception ex)
					{
						error = ex;
					}
					// Clears the pending flag and the timer before raising, so a handler can call
					// ReceiveAsync again right away.
					lock (_ReceiveLock)
					{
						_ReadPending = false;
						if (_ReceiveTimer != null)
						{
							_ReceiveTimer.Dispose();
							_ReceiveTimer = null;
						}
					}
					if (error != null)
					{
						Close();
						RaiseReceiveFailure(OnReceiveFailure, error, false);
					}
					else if (read == 0)
					{
						Close();
						RaiseReceiveFailure(OnReceiveFailure, new Exception("Socket closed."), false);
					}
					else
					{
						RaiseReceiveSuccess(OnReceiveSuccess, DataBuffer.Wrap(readBuffer, 0, read));
					}
				}, null);
			}
			catch (Exception ex)
			{
				// BeginRead threw, so no callback will clear the flag.
				lock (_ReceiveLock)
				{
					_ReadPending = false;
				}
				Close();
				RaiseReceiveFailure(OnReceiveFailure, ex, false);
			}
		}

		private void ReceiveTimeout(object state)
		{
			lock (_ReceiveLock)
			{
				// Null means the read finished or Close already cleared the timer, so a late
				// callback reports nothing.
				if (_ReceiveTimer == null)
				{
					return;
				}
				_ReceiveTimer.Dispose();
				_ReceiveTimer = null;
			}
			// A timeout does not close the socket or cancel the pending read; that read's result
			// is still raised later.
			RaiseReceiveFailure(OnReceiveFailure, new Exception("Receive timed out."), true);
		}

		public override void Close()
		{
			lock (_IsClosedLock)
			{
				if (_IsClosed)
				{
					return;
				}
				_IsClosed = true;
			}
			lock (_ReceiveLock)
			{
				if (_ReceiveTimer != null)
				{
					_ReceiveTimer.Dispose();
					_ReceiveTimer = null;
				}
			}
			try
			{
				if (_Stream != null)
				{
					_Stream.Dispose();
				}
			}
			catch { }
			try
			{
				if (_Socket != null)
				{
					// Shutdown is attempted only while connected; all errors during teardown are
					// ignored.
					if (_Socket.Connected)
					{
						_Socket.Shutdown(SocketShutdown.Both);
					}
					_Socket.Close();
				}
			}
			catch { }
		}

		public override string ToString()
		{
			// Shows "local -> remote" once a remote address is known, otherwise only the local
			// endpoint.
			if (!string.IsNullOrEmpty(_RemoteIPAddress))
			{
				return string.Format("{0}:{1} -> {2}:{3}", LocalIPAddress, LocalPort.ToString(), _RemoteIPAddress, _RemotePort.ToString());
			}
			return string.Format("{0}:{1}", LocalIPAddress, LocalPort.ToString());
		}
	}
}
