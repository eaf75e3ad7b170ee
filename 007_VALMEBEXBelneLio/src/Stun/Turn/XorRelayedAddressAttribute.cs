using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// The XorRelayedAddress STUN attribute.
	/// </summary>
	public class XorRelayedAddressAttribute : Attribute
	{
		/// <summary>
		/// The IP Address associated with this attribute.
		/// </summary>
		public String IPAddress { get; set; }

		/// <summary>
		/// The Port associated with this attribute.
		/// </summary>
		public Int32 Port { get; set; }

		/// <summary>
		/// The transaction ID associated with this attribute.
		/// </summary>
		public DataBuffer TransactionId { get; private set; }

		public override Int32 TypeValue
		{
			get { return Attribute.XorRelayedAddressType; }
		}

		private XorRelayedAddressAttribute()
		{
		}

		/// <summary>
		/// The address is normalised through SanitizeIPAddress. The transaction id is kept because
		/// the port and address writers XOR-encode with it.
		/// </summary>
		public XorRelayedAddressAttribute(String ipAddress, Int32 port, DataBuffer transactionId)
		{
			IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
			Port = port;
			TransactionId = transactionId;
		}

		/// <summary>
		/// Byte 0 is skipped, byte 1 gives the family, bytes 2-3 the XOR-encoded port, and byte 4
		/// onward the address. An unknown family returns null instead of an attribute.
		/// </summary>
		public static XorRelayedAddressAttribute ReadValueFrom(DataBuffer buffer, Int32 offset, DataBuffer transactionId)
		{
			var addressType = ReadAddressType(buffer, (offset + 1));
			if (addressType == AddressType.Unknown)
			{
				return null;
			}

			var port = ReadXorPort(buffer, (offset + 2), transactionId);
			var ipAddress = ReadXorIPAddress(buffer, (offset + 4), addressType, transactionId);

			return new XorRelayedAddressAttribute
            {
                TransactionId = transactionId,
                Port = port,
                IPAddress = ipAddress
            };
		}

		/// <summary>
		/// 4 header bytes plus the address: 8 in total for IPv4, and 20 for anything else, which is
		/// treated as IPv6.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			if (LocalNetwork.GetAddressType(IPAddress) == AddressType.IPv4)
			{
				return 8;
			}
			return 20;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			var ipAddressType = LocalNetwork.GetAddressType(IPAddress);

			// Byte 0 is written as zero, ahead of the family, port and address.
			buffer.Write8(0, offset);
			WriteAddressType(buffer, (offset + 1), ipAddressType);
			WriteXorPort(buffer, (offset + 2), Port, TransactionId);
			WriteXorIPAddress(buffer, (offset + 4), ipAddressType, IPAddress, TransactionId);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override String ToString()
		{
			return String.Format("XOR-RELAYED-ADDRESS {0}:{1}", IPAddress, Port.ToString());
		}
	}
}
