/*
 * Encodes and decodes the MAPPED-ADDRESS value: a zero byte, an address family byte, a two-byte
 * port and the raw IPv4 or IPv6 address bytes, with no XOR masking.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
	// https://tools.ietf.org/html/rfc5389#section-15.1

	/// <summary>
	/// The MAPPED-ADDRESS STUN attribute (the plain, un-XORed form of RFC 3489).
	/// </summary>
	public class MappedAddressAttribute : Attribute
	{
		public string IPAddress { get; set; }

		public int Port { get; set; }

		public override int TypeValue
		{
			get { return Attribute.MappedAddressType; }
		}

		private MappedAddressAttribute()
		{
		}

		public MappedAddressAttribute(string ipAddress, int port)
		{
			// Only this constructor sanitizes the address; values set through the IPAddress
			// property or parsed from the wire are kept as given.
			IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
			Port = port;
		}

		public static MappedAddressAttribute ReadValueFrom(DataBuffer buffer, int offset)
		{
			// An unknown family byte makes the whole attribute unreadable, so null is returned.
			var addressType = ReadAddressType(buffer, offset + 1);
			if (addressType == AddressType.Unknown)
			{
				return null;
			}
			return new MappedAddressAttribute
			{
				Port = ReadPort(buffer, offset + 2),
				IPAddress = ReadIPAddress(buffer, offset + 4, addressType)
			};
		}

		protected override int GetValueLength()
		{
			// IPv4 needs 4 header bytes plus 4 address bytes; any other address is sized as IPv6,
			// 4 plus 16.
			if (LocalNetwork.GetAddressType(IPAddress) == AddressType.IPv4)
			{
				return 8;
			}
			return 20;
		}

		protected override void WriteValueTo(DataBuffer buffer, int offset)
		{
			var addressType = LocalNetwork.GetAddressType(IPAddress);
			buffer.Write8(0, offset);
			WriteAddressType(buffer, offset + 1, addressType);
			WritePort(buffer, offset + 2, Port);
			WriteIPAddress(buffer, offset + 4, addressType, IPAddress);
		}

		public override string ToString()
		{
			return string.Format("MAPPED-ADDRESS {0}:{1}", IPAddress, Port.ToString());
		}
	}
}
