using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base class of the packet transports stacked under the media and data streams (ICE, DTLS).
	/// (File named Transport.Root.cs because Transport.cs in this folder holds the generic Rtp.Transport.)
	/// </summary>
	internal abstract class Transport
	{
		/// <summary>
		/// Raised when a packet arrives.
		/// </summary>
		public abstract event Action1<DataBuffer> OnReceive;

		/// <summary>
		/// Gets whether the transport is closed.
		/// </summary>
		public abstract bool IsClosed { get; }

		/// <summary>
		/// Gets the next transport-wide sequence number (for transport-wide congestion control).
		/// </summary>
		public abstract int NextTransportSequenceNumber { get; }

		/// <summary>
		/// Gets the round-trip time in milliseconds, or -1 if unknown.
		/// </summary>
		public virtual int RoundTripTime
		{
			// Returns -1 for "unknown"; transports that do not measure round-trip time keep this
			// value, so callers must treat negative values as missing.
			get { return -1; }
		}

		/// <summary>
		/// Sends a packet.
		/// </summary>
		public abstract void Send(DataBuffer buffer);
	}
}
