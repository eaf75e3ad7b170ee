using System;

namespace VALMEBEX.BelneLio.Stun
{
	// https://tools.ietf.org/html/rfc5389#section-15.5

	/// <summary>
	/// The FINGERPRINT STUN attribute: CRC-32 of the message up to this attribute, XORed with 0x5354554e.
	/// </summary>
	public class FingerprintAttribute : Attribute
	{
		private const int MessageHeaderSize = 20;
		private const uint XorValue = 0x5354554e;

		/// <summary>
		/// Built once from the reflected CRC-32 polynomial 0xEDB88320 and shared by every instance.
		/// </summary>
		private static readonly uint[] _crcTable = CreateCrcTable();

		/// <summary>
		/// The message (header and the attributes before this one) the fingerprint covers.
		/// </summary>
		public DataBuffer MessageBuffer { get; set; }

		/// <summary>
		/// The fingerprint value read from the wire.
		/// </summary>
		public long Value { get; private set; }

		public override int TypeValue
		{
			get { return Attribute.FingerprintType; }
		}

		public FingerprintAttribute()
		{
		}

		public static FingerprintAttribute ReadValueFrom(DataBuffer buffer, int offset, int length, DataBuffer messageBuffer)
		{
			// The value must be exactly 4 bytes; any other length gives null, and the attribute is
			// skipped.
			if (length != 4)
			{
				return null;
			}
			return new FingerprintAttribute
			{
				Value = buffer.Read32(offset),
				MessageBuffer = messageBuffer
			};
		}

		protected override int GetValueLength()
		{
			return 4;
		}

		/// <summary>
		/// MessageBuffer must hold everything written before this attribute. The CRC is taken with
		/// the header length already counting the fingerprint. Example: a 44-byte buffer (20 header
		/// + 24 attributes) gets length 24 + 8 = 32.
		/// </summary>
		protected override void WriteValueTo(DataBuffer buffer, int offset)
		{
			if (MessageBuffer == null)
			{
				throw new Exception("Message buffer must be set before writing fingerprint attribute.");
			}

			const int lengthOffset = 2;

			var oldLength = MessageBuffer.Read16(lengthOffset);
			try
			{
				// the length in the header covers the message up to and including the fingerprint
				MessageBuffer.Write16(MessageBuffer.Length - MessageHeaderSize + GetLength(), lengthOffset);
				buffer.Write32(Compute(MessageBuffer), offset);
			}
			finally
			{
				// The previous length is put back even if Compute throws.
				MessageBuffer.Write16(oldLength, lengthOffset);
			}
		}

		private static long Compute(DataBuffer data)
		{
			// Standard CRC-32, starting from all ones and finishing with an all-ones XOR, and then
			// XORed with XorValue.
			var crc = 0xFFFFFFFFu;
			var bytes = data.Data;
			var end = data.Index + data.Length;
			for (var i = data.Index; i < end; i++)
			{
				crc = _crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
			}
			return (crc ^ 0xFFFFFFFFu) ^ XorValue;
		}

		private static uint[] CreateCrcTable()
		{
			var table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				var c = n;
				for (var k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				}
				table[n] = c;
			}
			return table;
		}

		public override string ToString()
		{
			return "FINGERPRINT";
		}
	}
}
