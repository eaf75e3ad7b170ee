/*
 * Encodes and decodes STUN attributes as a 16-bit type, a 16-bit value length and a value
 * zero-padded to a multiple of 4 bytes. Subclasses supply the type, value length and value bytes,
 * and this base writes the header and padding around them. ReadFrom works the other way: it reads
 * the header and hands the value offset to the static ReadValueFrom of the class matching the
 * type. It passes the transaction id to the XOR-address types and the whole message buffer to
 * message integrity and fingerprint. Protected helpers let subclasses read and write address
 * families, ports and plain or XOR-masked IP addresses.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
	/// <summary>
	/// Base of the STUN attributes: a 16-bit type, a 16-bit length and a value padded to 4 bytes.
	/// </summary>
	public abstract class Attribute
	{
		/// <summary>
		/// Two bytes of type plus two bytes of length, which precede every value.
		/// </summary>
		private const int HeaderSize = 4;

		// http://www.iana.org/assignments/stun-parameters/stun-parameters.xhtml
		public static int MappedAddressType { get { return 0x0001; } }
		public static int UsernameType { get { return 0x0006; } }
		public static int MessageIntegrityType { get { return 0x0008; } }
		public static int ErrorCodeType { get { return 0x0009; } }
		public static int UnknownAttributesType { get { return 0x000A; } }
		public static int ChannelNumberType { get { return 0x000C; } }
		public static int LifetimeType { get { return 0x000D; } }
		public static int XorPeerAddressType { get { return 0x0012; } }
		public static int DataType { get { return 0x0013; } }
		public static int RealmType { get { return 0x0014; } }
		public static int NonceType { get { return 0x0015; } }
		public static int XorRelayedAddressType { get { return 0x0016; } }
		public static int RequestedAddressFamilyType { get { return 0x0017; } }
		public static int EvenPortType { get { return 0x0018; } }
		public static int RequestedTransportType { get { return 0x0019; } }
		public static int DontFragmentType { get { return 0x001A; } }
		public static int XorMappedAddressType { get { return 0x0020; } }
		public static int ReservationTokenType { get { return 0x0022; } }
		public static int PriorityType { get { return 0x0024; } }
		public static int UseCandidateType { get { return 0x0025; } }
		public static int ConnectionIdType { get { return 0x002A; } }
		public static int SoftwareType { get { return 0x8022; } }
		public static int AlternateServerType { get { return 0x8023; } }
		public static int TransactionTransmitCounterType { get { return 0x8025; } }
		public static int FingerprintType { get { return 0x8028; } }
		public static int ControlledType { get { return 0x8029; } }
		public static int ControllingType { get { return 0x802A; } }

		public abstract int TypeValue { get; }

		protected abstract int GetValueLength();

		protected abstract void WriteValueTo(DataBuffer buffer, int offset);

		/// <summary>
		/// Gets the length of the attribute on the wire: header, value and padding.
		/// </summary>
		public int GetLength()
		{
			// The padded size is counted here, so a 5-byte value gives 4 + 8 = 12.
			return HeaderSize + Pad(GetValueLength());
		}

		public void WriteTo(DataBuffer buffer, int offset, out int offsetPlus)
		{
			var valueLength = GetValueLength();
			var paddedLength = Pad(valueLength);
			// The length field holds the unpadded value length, because padding bytes are not part
			// of the value; a 5-byte value writes 5 here, then 3 zero bytes, and sets offsetPlus
			// to offset + 12.
			buffer.Write16(TypeValue, offset);
			buffer.Write16(valueLength, offset + 2);
			WriteValueTo(buffer, offset + HeaderSize);
			for (var i = valueLength; i < paddedLength; i++)
			{
				buffer.Write8(0, offset + HeaderSize + i);
			}
			offsetPlus = offset + HeaderSize + paddedLength;
		}

		/// <summary>
		/// Gets the length on the wire of the attribute at the offset, or -1 if the buffer does not hold a whole attribute.
		/// </summary>
		public static int NextLength(DataBuffer buffer, int offset)
		{
			// The header must fit before its length field can be read at offset + 2.
			if (buffer == null || offset < 0 || offset + HeaderSize > buffer.Length)
			{
				return -1;
			}
			var length = HeaderSize + Pad(buffer.Read16(offset + 2));
			// Checks the padded end against the buffer; with a 10-byte buffer, offset 0 and a
			// value length of 5, the length is 4 + 8 = 12, which exceeds 10, so -1 is returned.
			if (offset + length > buffer.Length)
			{
				return -1;
			}
			return length;
		}

		/// <summary>
		/// Reads the attribute at the offset. Returns null for types this library does not know (they are skipped).
		/// </summary>
		public static Attribute ReadFrom(DataBuffer buffer, int offset, out int offsetPlus, DataBuffer transactionId, DataBuffer messageBuffer)
		{
			var type = buffer.Read16(offset);
			var length = buffer.Read16(offset + 2);
			// offsetPlus is set before the type dispatch, so a caller can step past an attribute
			// of unknown type even though null is returned for it.
			offsetPlus = offset + HeaderSize + Pad(length);

			// NextLength is how a caller can confirm that the whole attribute lies inside the
			// buffer before calling this method.
			var valueOffset = offset + HeaderSize;
			if (type == MappedAddressType)
			{
				return MappedAddressAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == UsernameType)
			{
				return UsernameAttribute.ReadValueFrom(buffer, valueOffset, length);
			}
			if (type == MessageIntegrityType)
			{
				// Receives the whole message buffer as well as the value, since the value is
				// checked against the message bytes around it.
				return MessageIntegrityAttribute.ReadValueFrom(buffer, valueOffset, length, messageBuffer);
			}
			if (type == ErrorCodeType)
			{
				return ErrorCodeAttribute.ReadValueFrom(buffer, valueOffset, length);
			}
			if (type == UnknownAttributesType)
			{
				return UnknownAttributesAttribute.ReadValueFrom(buffer, valueOffset, length);
			}
			if (type == ChannelNumberType)
			{
				return Turn.ChannelNumberAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == LifetimeType)
			{
				return Turn.LifetimeAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == XorPeerAddressType)
			{
				return Turn.XorPeerAddressAttribute.ReadValueFrom(buffer, valueOffset, transactionId);
			}
			if (type == DataType)
			{
				return Turn.DataAttribute.ReadValueFrom(buffer, valueOffset, length);
			}
			if (type == RealmType)
			{
				return RealmAttribute.ReadValueFrom(buffer, valueOffset, length);
			}
			if (type == NonceType)
			{
				return NonceAttribute.ReadValueFrom(buffer, valueOffset, length);
			}
			if (type == XorRelayedAddressType)
			{
				return Turn.XorRelayedAddressAttribute.ReadValueFrom(buffer, valueOffset, transactionId);
			}
			if (type == RequestedAddressFamilyType)
			{
				return Turn.RequestedAddressFamilyAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == EvenPortType)
			{
				return Turn.EvenPortAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == RequestedTransportType)
			{
				return Turn.RequestedTransportAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == DontFragmentType)
			{
				return Turn.DontFragmentAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == XorMappedAddressType)
			{
				return XorMappedAddressAttribute.ReadValueFrom(buffer, valueOffset, transactionId);
			}
			if (type == ReservationTokenType)
			{
				return Turn.ReservationTokenAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == PriorityType)
			{
				return Ice.PriorityAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == UseCandidateType)
			{
				return Ice.UseCandidateAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == ConnectionIdType)
			{
				return Turn.ConnectionIdAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == SoftwareType)
			{
				return SoftwareAttribute.ReadValueFrom(buffer, valueOffset, length);
			}
			if (type == AlternateServerType)
			{
				return AlternateServerAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == TransactionTransmitCounterType)
			{
				return TransactionTransmitCounterAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == FingerprintType)
			{
				return FingerprintAttribute.ReadValueFrom(buffer, valueOffset, length, messageBuffer);
			}
			if (type == ControlledType)
			{
				return Ice.ControlledAttribute.ReadValueFrom(buffer, valueOffset);
			}
			if (type == ControllingType)
			{
				return Ice.ControllingAttribute.ReadValueFrom(buffer, valueOffset);
			}
			// Unknown types, including any comprehension-required ones, end up here as null.
			return null;
		}

		private static int Pad(int length)
		{
			// Rounds up to the next multiple of 4 by adding 3 and clearing the low two bits: 0
			// stays 0, 5 becomes 8, 8 stays 8.
			return (length + 3) & ~3;
		}

		#region Address helpers

		// STUN address family values (RFC 5389 section 15.1)
		private const int FamilyIPv4 = 0x01;
		private const int FamilyIPv6 = 0x02;

		protected static AddressType ReadAddressType(DataBuffer buffer, int offset)
		{
			// The family is a single byte; any value other than the two known ones maps to
			// Unknown.
			var family = buffer.Read8(offset);
			if (family == FamilyIPv4)
			{
				return AddressType.IPv4;
			}
			if (family == FamilyIPv6)
			{
				return AddressType.IPv6;
			}
			return AddressType.Unknown;
		}

		protected static void WriteAddressType(DataBuffer buffer, int offset, AddressType addressType)
		{
			// Every type other than IPv6, Unknown included, is written with the IPv4 family byte.
			buffer.Write8(addressType == AddressType.IPv6 ? FamilyIPv6 : FamilyIPv4, offset);
		}

		protected static int ReadPort(DataBuffer buffer, int offset)
		{
			return buffer.Read16(offset);
		}

		protected static void WritePort(DataBuffer buffer, int offset, int port)
		{
			buffer.Write16(port, offset);
		}

		protected static string ReadIPAddress(DataBuffer buffer, int offset, AddressType addressType)
		{
			// An Unknown family reads 4 bytes, the same as IPv4.
			var bytes = new byte[addressType == AddressType.IPv6 ? 16 : 4];
			for (var i = 0; i < bytes.Length; i++)
			{
				bytes[i] = (byte)buffer.Read8(offset + i);
			}
			return new System.Net.IPAddress(bytes).ToString();
		}

		protected static void WriteIPAddress(DataBuffer buffer, int offset, AddressType addressType, string ipAddress)
		{
			var bytes = GetAddressBytes(addressType, ipAddress);
			buffer.WriteBytes(bytes, offset);
		}

		protected static int ReadXorPort(DataBuffer buffer, int offset, DataBuffer transactionId)
		{
			// The port is XOR-ed with the high 16 bits of the magic cookie; XOR undoes itself, so
			// reading and writing use the same step.
			return buffer.Read16(offset) ^ (int)(Message.MagicCookieValue >> 16);
		}

		protected static void WriteXorPort(DataBuffer buffer, int offset, int port, DataBuffer transactionId)
		{
			buffer.Write16(port ^ (int)(Message.MagicCookieValue >> 16), offset);
		}

		protected static string ReadXorIPAddress(DataBuffer buffer, int offset, AddressType addressType, DataBuffer transactionId)
		{
			// Each address byte is XOR-ed with the byte at the same position in the mask, so IPv4
			// uses only the 4 cookie bytes and IPv6 uses all 16.
			var mask = GetXorMask(transactionId);
			var bytes = new byte[addressType == AddressType.IPv6 ? 16 : 4];
			for (var i = 0; i < bytes.Length; i++)
			{
				bytes[i] = (byte)(buffer.Read8(offset + i) ^ mask[i]);
			}
			return new System.Net.IPAddress(bytes).ToString();
		}

		protected static void WriteXorIPAddress(DataBuffer buffer, int offset, AddressType addressType, string ipAddress, DataBuffer transactionId)
		{
			var mask = GetXorMask(transactionId);
			var bytes = GetAddressBytes(addressType, ipAddress);
			for (var i = 0; i < bytes.Length; i++)
			{
				bytes[i] = (byte)(bytes[i] ^ mask[i]);
			}
			buffer.WriteBytes(bytes, offset);
		}

		private static byte[] GetAddressBytes(AddressType addressType, string ipAddress)
		{
			System.Net.IPAddress address;
			// Throws on a null or unparsable address instead of writing bytes that could not be
			// decoded.
			if (ipAddress == null || !System.Net.IPAddress.TryParse(ipAddress, out address))
			{
				throw new Exception(string.Format("Invalid IP address '{0}'.", ipAddress));
			}
			var bytes = address.GetAddressBytes();
			// A length mismatch also throws, for example an IPv4 string (4 bytes) paired with
			// AddressType.IPv6 (16 bytes).
			if (bytes.Length != (addressType == AddressType.IPv6 ? 16 : 4))
			{
				throw new Exception(string.Format("IP address '{0}' does not match its address type.", ipAddress));
			}
			return bytes;
		}

		// the magic cookie followed by the transaction id (RFC 5389 section 15.2)
		private static byte[] GetXorMask(DataBuffer transactionId)
		{
			// The mask is the 4 magic cookie bytes followed by up to 12 transaction id bytes.
			var mask = new byte[16];
			var cookie = Message.MagicCookieBytes;
			for (var i = 0; i < 4; i++)
			{
				mask[i] = cookie[i];
			}
			// When the transaction id is null or shorter than 12 bytes, the remaining mask bytes
			// stay zero, and XOR with zero leaves those address bytes unchanged.
			if (transactionId != null)
			{
				for (var i = 0; i < 12 && i < transactionId.Length; i++)
				{
					mask[4 + i] = (byte)transactionId.Read8(i);
				}
			}
			return mask;
		}

		#endregion
	}
}
