/*
 * Abstract base for datagram sockets. Implementations supply send, asynchronous receive, buffer
 * sizes and a queue limit. They report receive outcomes through the two Raise helpers, which
 * shield the caller from the callbacks.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public abstract class DatagramSocket : ManagedSocket
	{
		static ILog _log = Log.GetLogger(typeof(DatagramSocket));

		public abstract int SendBufferSize { get; }
		public abstract int ReceiveBufferSize { get; }

		public abstract Error Send(DataBuffer buffer, string ipAddress, int port);
		public abstract void ReceiveAsync(Action3<DataBuffer, string, int> onSuccess, Action1<Exception> onFailure);

		/// <summary>
		/// Gets or sets the maximum number of packets that will be queued. Packets received beyond this limit
		/// will be dropped.
		/// </summary>
		public abstract int MaxQueuedPackets { get; set; }

		/// <summary>
		/// A null callback is skipped. Any exception the callback throws is logged and swallowed,
		/// so it never propagates to the code raising the event. Subclasses may override this path.
		/// </summary>
		protected virtual void RaiseReceiveSuccess(Action3<DataBuffer, string, int> callback, DataBuffer buffer, string ipAddress, int port)
		{
			try
			{
				if (callback != null)
				{
					callback(buffer, ipAddress, port);
				}
			}
			catch (Exception ex)
			{
				_log.Error("An unexpected exception was thrown while raising receive success.", ex);
			}
		}

		/// <summary>
		/// Same guard as for success: a null callback is skipped and its exceptions are only
		/// logged. This one is not virtual.
		/// </summary>
		protected void RaiseReceiveFailure(Action1<Exception> callback, Exception exception)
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
				_log.Error("An unexpected exception was thrown while raising receive failure.", ex);
			}
		}
	}
}
