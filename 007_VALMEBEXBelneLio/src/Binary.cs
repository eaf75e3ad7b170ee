/*
 * Every public width-specific method is a thin wrapper over four private cores. WriteBits and
 * ReadBits move one bit at a time for widths 1 to 7 and 9 to 23, while WriteBytes and ReadBytes
 * move whole bytes for 8, 16, 24, 32, 40, 48, 56 and 64 bits. InRange and ByteCount decide, before
 * any access, whether the field fits in the buffer. Overloads that write into a caller's buffer
 * return that buffer, or null without writing; FromBytes methods throw; TryFromBytes methods
 * return false with a zero value. The bit-string helpers convert between byte arrays and text made
 * of '0' and '1' characters.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Reads and writes unsigned integers of 1 to 64 bits from and to byte arrays.
	/// Fields narrower than a byte, or not aligned to a byte, are addressed by a bit offset counted from the
	/// most significant bit and are always laid out most significant bit first.
	/// Byte-aligned fields of 16, 24, 32, 40, 48, 56 and 64 bits are big endian unless littleEndian is set.
	/// </summary>
	public static class Binary
	{
		/// <summary>
		/// True when count bytes starting at offset lie inside buffer. Testing offset &lt;= Length
		/// - count instead of offset + count &lt;= Length keeps the test from overflowing int for a
		/// large offset, and count is checked to be non-negative first so the subtraction stays in
		/// range. A null buffer fails the test instead of throwing.
		/// </summary>
		private static bool InRange(byte[] buffer, int offset, int count)
		{
			return buffer != null && offset >= 0 && count >= 0 && offset <= buffer.Length - count;
		}

		/// <summary>
		/// Number of bytes a field touches, counting the partial bytes at both ends. Example: 12
		/// bits at bitOffset 6 cover bit positions 6 through 17, and (6 + 12 + 7) / 8 = 3 bytes;
		/// the same 12 bits at bitOffset 4 need (4 + 12 + 7) / 8 = 2.
		/// </summary>
		private static int ByteCount(int bits, int bitOffset)
		{
			return (bitOffset + bits + 7) / 8;
		}

		/// <summary>
		/// Writes the low-order bits of value, as many as bits says, most significant first, into
		/// consecutive bit positions starting bitOffset bits into buffer[offset]. Each bit is set
		/// or cleared on its own, so bits of the touched bytes outside the field keep their values
		/// and neighbouring fields can share a byte. Bits of value above the field width are
		/// ignored. Returns false and leaves the buffer untouched when bitOffset is outside 0 to 7
		/// or the field would run past the end.
		/// </summary>
		private static bool WriteBits(long value, int bits, int bitOffset, byte[] buffer, int offset)
		{
			if (bitOffset < 0 || bitOffset > 7 || !InRange(buffer, offset, ByteCount(bits, bitOffset)))
			{
				return false;
			}
			var end = bitOffset + bits;
			for (var i = 0; i < bits; i++)
			{
				// Bit i of the field comes from bit (bits - 1 - i) of value, so the field's first
				// position gets the most significant bit. Example: value 5 (binary 101) written as
				// 3 bits at bitOffset 2 into a byte holding 0xFF sets positions 2, 3 and 4 to 1,
				// 0, 1, which gives 0xEF.
				var bit = (int)((value >> (bits - 1 - i)) & 1);
				var pos = bitOffset + i;
				// pos counts bits from the most significant bit of buffer[offset]. pos >> 3 picks
				// the byte and 0x80 >> (pos & 7) picks the bit within it, so pos 9 is mask 0x40 in
				// the second byte.
				var mask = 0x80 >> (pos & 7);
				var index = offset + (pos >> 3);
				buffer[index] = (byte)(bit != 0 ? (buffer[index] | mask) : (buffer[index] & ~mask));
			}
			return true;
		}

		/// <summary>
		/// Reads a field laid out the way WriteBits writes it, shifting each bit in at the bottom
		/// so that the first bit read ends up most significant. Throws ArgumentOutOfRangeException
		/// for a bitOffset outside 0 to 7, and IndexOutOfRangeException when the buffer is null or
		/// the field runs past its end.
		/// </summary>
		private static long ReadBits(byte[] buffer, int offset, int bitOffset, int bits)
		{
			if (bitOffset < 0 || bitOffset > 7)
			{
				throw new ArgumentOutOfRangeException("bitOffset");
			}
			if (!InRange(buffer, offset, ByteCount(bits, bitOffset)))
			{
				throw new IndexOutOfRangeException();
			}
			long value = 0;
			for (var i = 0; i < bits; i++)
			{
				var pos = bitOffset + i;
				// Example: for bytes 0x03, 0xC0 with bitOffset 6 and 4 bits, positions 6 and 7 of
				// the first byte and positions 8 and 9 (the top two bits of the second byte) are
				// all ones, which gives 15.
				value = (value << 1) | (long)((buffer[offset + (pos >> 3)] >> (7 - (pos & 7))) & 1);
			}
			return value;
		}

		/// <summary>
		/// Checks the same conditions that ReadBits throws on, so the call to ReadBits cannot
		/// throw; on failure value is 0.
		/// </summary>
		private static bool TryReadBits(byte[] buffer, int offset, int bitOffset, int bits, out long value)
		{
			if (bitOffset < 0 || bitOffset > 7 || !InRange(buffer, offset, ByteCount(bits, bitOffset)))
			{
				value = 0;
				return false;
			}
			value = ReadBits(buffer, offset, bitOffset, bits);
			return true;
		}

		/// <summary>
		/// Writes the low count bytes of value, most significant first, or mirrored when
		/// littleEndian is set; higher bytes of value are dropped. Example: 0x1234 with count 2
		/// gives 12 34 big endian and 34 12 little endian. Returns false without writing when the
		/// bytes would not fit.
		/// </summary>
		private static bool WriteBytes(long value, int count, bool littleEndian, byte[] buffer, int offset)
		{
			if (!InRange(buffer, offset, count))
			{
				return false;
			}
			for (var i = 0; i < count; i++)
			{
				var b = (byte)((value >> (8 * (count - 1 - i))) & 0xFF);
				buffer[offset + (littleEndian ? count - 1 - i : i)] = b;
			}
			return true;
		}

		/// <summary>
		/// Reads count bytes into a long, putting back at the top the byte that WriteBytes took
		/// from the top of value. Results for up to 7 bytes are never negative. With 8 bytes, a
		/// most significant byte of 0x80 or more gives a negative long. Throws
		/// IndexOutOfRangeException when buffer is null or the bytes do not fit.
		/// </summary>
		private static long ReadBytes(byte[] buffer, int offset, int count, bool littleEndian)
		{
			if (!InRange(buffer, offset, count))
			{
				throw new IndexOutOfRangeException();
			}
			long value = 0;
			for (var i = 0; i < count; i++)
			{
				value = (value << 8) | buffer[offset + (littleEndian ? count - 1 - i : i)];
			}
			return value;
		}

		/// <summary>
		/// Checks bounds first so that ReadBytes cannot throw; value is 0 on failure.
		/// </summary>
		private static bool TryReadBytes(byte[] buffer, int offset, int count, bool littleEndian, out long value)
		{
			if (!InRange(buffer, offset, count))
			{
				value = 0;
				return false;
			}
			value = ReadBytes(buffer, offset, count, littleEndian);
			return true;
		}

		/// <summary>
		/// Writes 1 for true and 0 for false into the single bit at bitOffset, leaving the other
		/// seven bits of the byte as they were.
		/// </summary>
		public static byte[] ToBytes1(bool value, int bitOffset, byte[] buffer, int offset)
		{
			return WriteBits((value ? 1L : 0L), 1, bitOffset, buffer, offset) ? buffer : null;
		}

		public static bool FromBytes1(byte[] buffer, int offset, int bitOffset)
		{
			return (ReadBits(buffer, offset, bitOffset, 1) != 0);
		}

		public static bool TryFromBytes1(byte[] buffer, int offset, int bitOffset, out bool value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 1, out v);
			// On failure v is 0, so value reads false along with the false return.
			value = (v != 0);
			return result;
		}

		/// <summary>
		/// As in each of ToBytes2 to ToBytes7, only the low bits of value that fit the width are
		/// kept; for example, ToBytes3 with 9 (binary 1001) writes 001.
		/// </summary>
		public static byte[] ToBytes2(int value, int bitOffset, byte[] buffer, int offset)
		{
			return WriteBits(value, 2, bitOffset, buffer, offset) ? buffer : null;
		}

		/// <summary>
		/// The result lies in 0 to 3; each narrow reader likewise returns 0 to 2^n - 1 for n bits
		/// and never a negative number.
		/// </summary>
		public static int FromBytes2(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 2);
		}

		public static bool TryFromBytes2(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 2, out v);
			value = (int)v;
			return result;
		}

		public static byte[] ToBytes3(int value, int bitOffset, byte[] buffer, int offset)
		{
			return WriteBits(value, 3, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes3(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 3);
		}

		public static bool TryFromBytes3(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 3, out v);
			value = (int)v;
			return result;
		}

		public static byte[] ToBytes4(int value, int bitOffset, byte[] buffer, int offset)
		{
			return WriteBits(value, 4, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes4(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 4);
		}

		public static bool TryFromBytes4(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 4, out v);
			value = (int)v;
			return result;
		}

		public static byte[] ToBytes5(int value, int bitOffset, byte[] buffer, int offset)
		{
			return WriteBits(value, 5, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes5(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 5);
		}

		public static bool TryFromBytes5(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 5, out v);
			value = (int)v;
			return result;
		}

		public static byte[] ToBytes6(int value, int bitOffset, byte[] buffer, int offset)
		{
			return WriteBits(value, 6, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes6(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 6);
		}

		public static bool TryFromBytes6(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 6, out v);
			value = (int)v;
			return result;
		}

		public static byte[] ToBytes7(int value, int bitOffset, byte[] buffer, int offset)
		{
			return WriteBits(value, 7, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes7(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 7);
		}

		public static bool TryFromBytes7(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 7, out v);
			value = (int)v;
			return result;
		}

		/// <summary>
		/// Allocates a one-byte array, and the cast keeps the low 8 bits, so 300 becomes 44.
		/// </summary>
		public static byte[] ToBytes8(int value)
		{
			return new byte[] { (byte)value };
		}

		/// <summary>
		/// Byte order makes no difference for a single byte, hence the fixed false.
		/// </summary>
		public static byte[] ToBytes8(int value, byte[] buffer, int offset)
		{
			return WriteBytes(value, 1, false, buffer, offset) ? buffer : null;
		}

		/// <summary>
		/// Returns 0 to 255, because a byte is not sign-extended.
		/// </summary>
		public static int FromBytes8(byte[] buffer, int offset)
		{
			return (int)ReadBytes(buffer, offset, 1, false);
		}

		public static bool TryFromBytes8(byte[] buffer, int offset, out int value)
		{
			long v;
			var result = TryReadBytes(buffer, offset, 1, false, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes9 reads them.</remarks>
		public static byte[] ToBytes9(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 9, bitOffset, buffer, offset) ? buffer : null;
		}

		/// <summary>
		/// Fields of 9 bits and the wider odd widths go through the bit reader even at bitOffset 0,
		/// so their readers take no byte-order argument.
		/// </summary>
		public static int FromBytes9(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 9);
		}

		public static bool TryFromBytes9(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 9, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes10 reads them.</remarks>
		public static byte[] ToBytes10(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 10, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes10(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 10);
		}

		public static bool TryFromBytes10(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 10, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes11 reads them.</remarks>
		public static byte[] ToBytes11(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 11, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes11(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 11);
		}

		public static bool TryFromBytes11(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 11, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes12 reads them.</remarks>
		public static byte[] ToBytes12(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			// Example: 0xABC at bitOffset 4 spans (4 + 12 + 7) / 8 = 2 bytes. It fills the low
			// nibble of the first byte with 0xA and the whole second byte with 0xBC, and keeps the
			// high nibble of the first byte.
			return WriteBits(value, 12, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes12(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 12);
		}

		public static bool TryFromBytes12(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 12, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes13 reads them.</remarks>
		public static byte[] ToBytes13(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 13, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes13(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 13);
		}

		public static bool TryFromBytes13(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 13, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes14 reads them.</remarks>
		public static byte[] ToBytes14(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 14, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes14(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 14);
		}

		public static bool TryFromBytes14(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 14, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes15 reads them.</remarks>
		public static byte[] ToBytes15(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 15, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes15(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 15);
		}

		public static bool TryFromBytes15(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 15, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes17 reads them.</remarks>
		public static byte[] ToBytes17(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 17, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes17(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 17);
		}

		public static bool TryFromBytes17(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 17, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes18 reads them.</remarks>
		public static byte[] ToBytes18(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 18, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes18(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 18);
		}

		public static bool TryFromBytes18(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 18, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes19 reads them.</remarks>
		public static byte[] ToBytes19(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 19, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes19(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 19);
		}

		public static bool TryFromBytes19(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 19, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes20 reads them.</remarks>
		public static byte[] ToBytes20(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 20, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes20(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 20);
		}

		public static bool TryFromBytes20(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 20, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes21 reads them.</remarks>
		public static byte[] ToBytes21(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 21, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes21(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 21);
		}

		public static bool TryFromBytes21(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 21, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes22 reads them.</remarks>
		public static byte[] ToBytes22(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 22, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes22(byte[] buffer, int offset, int bitOffset)
		{
			return (int)ReadBits(buffer, offset, bitOffset, 22);
		}

		public static bool TryFromBytes22(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 22, out v);
			value = (int)v;
			return result;
		}

		/// <remarks>Unaligned fields are written most significant bit first whatever littleEndian says, as FromBytes23 reads them.</remarks>
		public static byte[] ToBytes23(int value, int bitOffset, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBits(value, 23, bitOffset, buffer, offset) ? buffer : null;
		}

		public static int FromBytes23(byte[] buffer, int offset, int bitOffset)
		{
			// With 23 bits at most, the result fits a non-negative int, so the cast loses no bits.
			return (int)ReadBits(buffer, offset, bitOffset, 23);
		}

		public static bool TryFromBytes23(byte[] buffer, int offset, int bitOffset, out int value)
		{
			long v;
			var result = TryReadBits(buffer, offset, bitOffset, 23, out v);
			value = (int)v;
			return result;
		}

		public static byte[] ToBytes16(int value)
		{
			return ToBytes16(value, false);
		}

		public static byte[] ToBytes16(int value, bool littleEndian)
		{
			var buffer = new byte[2];
			// The array is sized exactly for two bytes, so WriteBytes cannot fail and its result
			// can be ignored. Example: 0x1234 gives {0x12, 0x34}, or {0x34, 0x12} little endian.
			WriteBytes(value, 2, littleEndian, buffer, 0);
			return buffer;
		}

		public static byte[] ToBytes16(int value, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBytes(value, 2, littleEndian, buffer, offset) ? buffer : null;
		}

		public static int FromBytes16(byte[] buffer, int offset)
		{
			return FromBytes16(buffer, offset, false);
		}

		public static int FromBytes16(byte[] buffer, int offset, bool littleEndian)
		{
			// Returns 0 to 65535, because the two bytes are not treated as a signed short.
			return (int)ReadBytes(buffer, offset, 2, littleEndian);
		}

		public static bool TryFromBytes16(byte[] buffer, int offset, bool littleEndian, out int value)
		{
			long v;
			var result = TryReadBytes(buffer, offset, 2, littleEndian, out v);
			value = (int)v;
			return result;
		}

		public static byte[] ToBytes24(int value)
		{
			return ToBytes24(value, false);
		}

		public static byte[] ToBytes24(int value, bool littleEndian)
		{
			var buffer = new byte[3];
			WriteBytes(value, 3, littleEndian, buffer, 0);
			return buffer;
		}

		public static byte[] ToBytes24(int value, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBytes(value, 3, littleEndian, buffer, offset) ? buffer : null;
		}

		public static int FromBytes24(byte[] buffer, int offset)
		{
			return FromBytes24(buffer, offset, false);
		}

		public static int FromBytes24(byte[] buffer, int offset, bool littleEndian)
		{
			return (int)ReadBytes(buffer, offset, 3, littleEndian);
		}

		public static bool TryFromBytes24(byte[] buffer, int offset, bool littleEndian, out int value)
		{
			long v;
			var result = TryReadBytes(buffer, offset, 3, littleEndian, out v);
			value = (int)v;
			return result;
		}

		/// <summary>
		/// Values of 32 bits and wider take a long so that the whole unsigned range fits;
		/// 0xFFFFFFFF round-trips as 4294967295, not -1.
		/// </summary>
		public static byte[] ToBytes32(long value)
		{
			return ToBytes32(value, false);
		}

		public static byte[] ToBytes32(long value, bool littleEndian)
		{
			var buffer = new byte[4];
			WriteBytes(value, 4, littleEndian, buffer, 0);
			return buffer;
		}

		public static byte[] ToBytes32(long value, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBytes(value, 4, littleEndian, buffer, offset) ? buffer : null;
		}

		public static long FromBytes32(byte[] buffer, int offset)
		{
			return FromBytes32(buffer, offset, false);
		}

		public static long FromBytes32(byte[] buffer, int offset, bool littleEndian)
		{
			// Never negative, because four bytes fill only the low half of the long.
			return ReadBytes(buffer, offset, 4, littleEndian);
		}

		public static bool TryFromBytes32(byte[] buffer, int offset, bool littleEndian, out long value)
		{
			long v;
			var result = TryReadBytes(buffer, offset, 4, littleEndian, out v);
			value = v;
			return result;
		}

		public static byte[] ToBytes40(long value)
		{
			return ToBytes40(value, false);
		}

		public static byte[] ToBytes40(long value, bool littleEndian)
		{
			var buffer = new byte[5];
			WriteBytes(value, 5, littleEndian, buffer, 0);
			return buffer;
		}

		public static byte[] ToBytes40(long value, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBytes(value, 5, littleEndian, buffer, offset) ? buffer : null;
		}

		public static long FromBytes40(byte[] buffer, int offset)
		{
			return FromBytes40(buffer, offset, false);
		}

		public static long FromBytes40(byte[] buffer, int offset, bool littleEndian)
		{
			return ReadBytes(buffer, offset, 5, littleEndian);
		}

		public static bool TryFromBytes40(byte[] buffer, int offset, bool littleEndian, out long value)
		{
			long v;
			var result = TryReadBytes(buffer, offset, 5, littleEndian, out v);
			value = v;
			return result;
		}

		public static byte[] ToBytes48(long value)
		{
			return ToBytes48(value, false);
		}

		public static byte[] ToBytes48(long value, bool littleEndian)
		{
			var buffer = new byte[6];
			WriteBytes(value, 6, littleEndian, buffer, 0);
			return buffer;
		}

		public static byte[] ToBytes48(long value, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBytes(value, 6, littleEndian, buffer, offset) ? buffer : null;
		}

		public static long FromBytes48(byte[] buffer, int offset)
		{
			return FromBytes48(buffer, offset, false);
		}

		public static long FromBytes48(byte[] buffer, int offset, bool littleEndian)
		{
			return ReadBytes(buffer, offset, 6, littleEndian);
		}

		public static bool TryFromBytes48(byte[] buffer, int offset, bool littleEndian, out long value)
		{
			long v;
			var result = TryReadBytes(buffer, offset, 6, littleEndian, out v);
			value = v;
			return result;
		}

		public static byte[] ToBytes56(long value)
		{
			return ToBytes56(value, false);
		}

		public static byte[] ToBytes56(long value, bool littleEndian)
		{
			var buffer = new byte[7];
			WriteBytes(value, 7, littleEndian, buffer, 0);
			return buffer;
		}

		public static byte[] ToBytes56(long value, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBytes(value, 7, littleEndian, buffer, offset) ? buffer : null;
		}

		public static long FromBytes56(byte[] buffer, int offset)
		{
			return FromBytes56(buffer, offset, false);
		}

		public static long FromBytes56(byte[] buffer, int offset, bool littleEndian)
		{
			return ReadBytes(buffer, offset, 7, littleEndian);
		}

		public static bool TryFromBytes56(byte[] buffer, int offset, bool littleEndian, out long value)
		{
			long v;
			var result = TryReadBytes(buffer, offset, 7, littleEndian, out v);
			value = v;
			return result;
		}

		public static byte[] ToBytes64(long value)
		{
			return ToBytes64(value, false);
		}

		public static byte[] ToBytes64(long value, bool littleEndian)
		{
			var buffer = new byte[8];
			WriteBytes(value, 8, littleEndian, buffer, 0);
			return buffer;
		}

		public static byte[] ToBytes64(long value, bool littleEndian, byte[] buffer, int offset)
		{
			return WriteBytes(value, 8, littleEndian, buffer, offset) ? buffer : null;
		}

		public static long FromBytes64(byte[] buffer, int offset)
		{
			return FromBytes64(buffer, offset, false);
		}

		public static long FromBytes64(byte[] buffer, int offset, bool littleEndian)
		{
			// All 64 bits are filled, so a most significant byte of 0x80 or more gives a negative
			// result, and ToBytes64 writes that negative value back as the same bytes.
			return ReadBytes(buffer, offset, 8, littleEndian);
		}

		public static bool TryFromBytes64(byte[] buffer, int offset, bool littleEndian, out long value)
		{
			long v;
			var result = TryReadBytes(buffer, offset, 8, littleEndian, out v);
			value = v;
			return result;
		}

		/// <summary>
		/// Converts a string of '0' and '1' characters to bytes, padding the last byte with zero bits.
		/// </summary>
		public static byte[] BitStringToBytes(string bitString)
		{
			int padBits;
			return BitStringToBytes(bitString, out padBits);
		}

		/// <summary>
		/// Converts a string of '0' and '1' characters to bytes; padBits receives the number of zero bits added to fill the last byte.
		/// </summary>
		public static byte[] BitStringToBytes(string bitString, out int padBits)
		{
			// A null bit string is treated as empty and yields an empty array with padBits 0.
			if (bitString == null)
			{
				bitString = string.Empty;
			}
			// Rounds up to whole bytes. The array starts zeroed, so only '1' characters need a
			// write and the padding stays zero.
			var bytes = new byte[(bitString.Length + 7) / 8];
			for (var i = 0; i < bitString.Length; i++)
			{
				var c = bitString[i];
				if (c == '1')
				{
					// Character i maps to the same position as bit offset i in WriteBits: byte i
					// >> 3, mask 0x80 >> (i & 7). Example: "101" gives 0xA0 with padBits 5.
					bytes[i >> 3] |= (byte)(0x80 >> (i & 7));
				}
				else if (c != '0')
				{
					// Any other character, including whitespace, throws, and no array is returned.
					throw new FormatException("Bit string may contain only '0' and '1'.");
				}
			}
			padBits = bytes.Length * 8 - bitString.Length;
			return bytes;
		}

		/// <summary>
		/// Converts bytes to a string of '0' and '1' characters, most significant bit first.
		/// </summary>
		public static string BytesToBitString(byte[] bytes)
		{
			// Converts every bit of the array with no padding removed; bytes must not be null,
			// since its Length is read.
			return BytesToBitString(bytes, 0, bytes.Length, 0);
		}

		/// <summary>
		/// Converts bytes to a string of '0' and '1' characters, dropping padBits bits from the end of the last byte.
		/// </summary>
		public static string BytesToBitString(byte[] bytes, int offset, int length, int padBits)
		{
			// Emits eight characters per byte, most significant bit first, then trims padBits
			// characters from the end. Example: 0xA0 with padBits 5 gives "10100000" cut to "101",
			// which reverses BitStringToBytes.
			var builder = new StringBuilder(length * 8);
			for (var i = 0; i < length; i++)
			{
				var b = bytes[offset + i];
				for (var j = 7; j >= 0; j--)
				{
					builder.Append(((b >> j) & 1) == 1 ? '1' : '0');
				}
			}
			// A padBits larger than the number of bits produced clamps to an empty string. padBits
			// must not be negative, since ToString(0, bits) throws when bits exceeds the built
			// length.
			var bits = builder.Length - padBits;
			if (bits < 0)
			{
				bits = 0;
			}
			return builder.ToString(0, bits);
		}
	}
}
