using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Requested Transport STUN Attribute.
	/// </summary>
	public class RequestedTransportAttribute : Attribute
	{
		/// <summary>
		/// IP protocol numbers for TCP (6) and UDP (17), exposed through read-only properties.
		/// </summary>
		private static Int32 _TcpProtocol = 6;
		private static Int32 _UdpProtocol = 17;

		/// <summary>
		/// Gets the requested transport protocol.
		/// </summary>
		public Int32 Protocol { get; set; }

		public static Int32 UdpProtocol { get { return _UdpProtocol; } }

		public static Int32 TcpProtocol { get { return _TcpProtocol; } }

		public override Int32 TypeValue
		{
			get { return Attribute.RequestedTransportType; }
		}

		/// <summary>
		/// Constructs with the specified transport protocol.
		/// </summary>
		/// <param name="protocol">The requested transport protocol.</param>
		public RequestedTransportAttribute(Int32 protocol)
		{
			Protocol = protocol;
		}

		/// <summary>
		/// Only the first byte is the protocol. The three reserved bytes that follow are skipped.
		/// </summary>
		public static RequestedTransportAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new RequestedTransportAttribute(buffer.Read8(offset));
		}

		/// <summary>
		/// One protocol byte plus three reserved zero bytes gives 4.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			return 4;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			// The out offset moves past the protocol byte, so the 24-bit zero fill follows it
			// directly.
			buffer.Write8(Protocol, offset, out offset);
			buffer.Write24(0, offset); /* RFFU - must be set to 0, not read, and ignored by receiver */
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("REQUESTED-TRANSPORT {0}", Protocol.ToString());
		}
	}
}
