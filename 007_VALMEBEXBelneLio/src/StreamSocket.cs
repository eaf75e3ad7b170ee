using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base class for stream (TCP/TLS) sockets.
	/// </summary>
	public abstract class StreamSocket : ManagedSocket
	{
		/// <summary>
		/// One logger is shared by all stream sockets. It records exceptions thrown by callbacks,
		/// which the Raise helpers swallow.
		/// </summary>
		static ILog _log = Log.GetLogger(typeof(StreamSocket));

		/// <summary>
		/// Gets whether this is a server (accepting) socket.
		/// </summary>
		public abstract bool Server { get; }

		/// <summary>
		/// Gets whether this socket is secured with TLS.
		/// </summary>
		public abstract bool Secure { get; }

		/// <summary>
		/// Gets the remote port.
		/// </summary>
		public abstract int RemotePort { get; }

		/// <summary>
		/// Gets the remote IP address.
		/// </summary>
		public abstract string RemoteIPAddress { get; }

		/// <summary>
		/// Gets the remote host name (used for TLS server name validation).
		/// </summary>
		public abstract string RemoteHostname { get; }

		/// <summary>
		/// Gets or sets the callback raised when data is received.
		/// </summary>
		public Action1<DataBuffer> OnReceiveSuccess { get; set; }

		/// <summary>
		/// Gets or sets the callback raised when a receive fails (exception, timed out).
		/// </summary>
		public Action2<Exception, bool> OnReceiveFailure { get; set; }

		/// <summary>
		/// Accepts incoming connections asynchronously. <paramref name="onSocket"/> is raised for each accepted socket.
		/// </summary>
		public abstract void AcceptAsync(Action0 onSuccess, Action1<Exception> onFailure, Action1<StreamSocket> onSocket);

		/// <summary>
		/// Connects to a remote endpoint asynchronously.
		/// </summary>
		public abstract void ConnectAsync(string hostname, string ipAddress, int port, int timeout, Action0 onSuccess, Action2<Exception, bool> onFailure);

		/// <summary>
		/// Sends a buffer synchronously.
		/// </summary>
		public abstract bool Send(DataBuffer buffer);

		/// <summary>
		/// Sends a buffer asynchronously.
		/// </summary>
		public abstract void SendAsync(DataBuffer buffer, int timeout, Action0 onSuccess, Action2<Exception, bool> onFailure);

		/// <summary>
		/// Receives asynchronously, raising <see cref="OnReceiveSuccess"/> or <see cref="OnReceiveFailure"/>.
		/// </summary>
		/// <param name="timeout">The timeout in milliseconds (0 or less waits indefinitely).</param>
		public abstract void ReceiveAsync(int timeout);

		/// <summary>
		/// Each Raise helper skips a null callback and logs any exception the callback throws
		/// instead of rethrowing it. An exception in a handler therefore never reaches the caller
		/// of the helper.
		/// </summary>
		protected void RaiseAcceptSuccess(Action0 callback)
		{
			try
			{
				if (callback != null)
				{
					callback();
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising accept success.", ex);
			}
		}

		protected void RaiseAcceptFailure(Action1<Exception> callback, Exception exception)
		{
			try
			{
				if (callback != null)
				{
					callback(exception);
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising accept failure.", ex);
			}
		}

		/// <summary>
		/// Raised once per accepted connection. If the handler throws, the exception is only
		/// logged; nothing here closes the accepted socket.
		/// </summary>
		protected void RaiseAcceptSocket(Action1<StreamSocket> callback, StreamSocket socket)
		{
			try
			{
				if (callback != null)
				{
					callback(socket);
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising accept socket.", ex);
			}
		}

		protected void RaiseConnectSuccess(Action0 callback)
		{
			try
			{
				if (callback != null)
				{
					callback();
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising connect success.", ex);
			}
		}

		/// <summary>
		/// timedOut is passed through unchanged, so the handler can tell a timeout from another
		/// failure.
		/// </summary>
		protected void RaiseConnectFailure(Action2<Exception, bool> callback, Exception exception, bool timedOut)
		{
			try
			{
				if (callback != null)
				{
					callback(exception, timedOut);
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising connect failure.", ex);
			}
		}

		protected void RaiseSendSuccess(Action0 callback)
		{
			try
			{
				if (callback != null)
				{
					callback();
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising send success.", ex);
			}
		}

		protected void RaiseSendFailure(Action2<Exception, bool> callback, Exception exception, bool timedOut)
		{
			try
			{
				if (callback != null)
				{
					callback(exception, timedOut);
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising send failure.", ex);
			}
		}

		/// <summary>
		/// The callback comes in as an argument, so the caller decides which handler gets the
		/// buffer.
		/// </summary>
		protected void RaiseReceiveSuccess(Action1<DataBuffer> callback, DataBuffer buffer)
		{
			try
			{
				if (callback != null)
				{
					callback(buffer);
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising receive success.", ex);
			}
		}

		/// <summary>
		/// As with connect and send, timedOut goes to the handler untouched alongside the
		/// exception.
		/// </summary>
		protected void RaiseReceiveFailure(Action2<Exception, bool> callback, Exception exception, bool timedOut)
		{
			try
			{
				if (callback != null)
				{
					callback(exception, timedOut);
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising receive failure.", ex);
			}
		}
	}
}
