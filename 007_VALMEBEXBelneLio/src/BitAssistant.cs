using System;
using System.Text;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Byte array and bit manipulation helpers.
	/// </summary>
	public static class BitAssistant
	{
		/// <summary>
		/// Index is a nibble value 0-15; lower-case digits make GetHexString output lower case.
		/// </summary>
		private const string HexDigits = "0123456789abcdef";

		/// <summary>
		/// Copies elements from one array to another.
		/// </summary>
		public static void Copy<T>(T[] source, int sourceIndex, T[] destination, int destinationIndex, int length)
		{
			Array.Copy(source, sourceIndex, destination, destinationIndex, length);
		}

		/// <summary>
		/// Sets length bytes, starting at index, to value.
		/// </summary>
		public static void Set(byte[] array, int index, int length, byte value)
		{
			// A length of 0 or less writes nothing.
			for (var i = index; i < index + length; i++)
			{
				array[i] = value;
			}
		}

		/// <summary>
		/// Takes the bytes from index to the end of the array.
		/// </summary>
		public static byte[] SubArray(byte[] array, int index)
		{
			return SubArray(array, index, array.Length - index);
		}

		/// <summary>
		/// Takes length bytes starting at index.
		/// </summary>
		public static byte[] SubArray(byte[] array, int index, int length)
		{
			var result = new byte[length];
			Array.Copy(array, index, result, 0, length);
			return result;
		}

		/// <summary>
		/// Reverses the array in place.
		/// </summary>
		public static void Reverse(byte[] array)
		{
			Array.Reverse(array);
		}

		/// <summary>
		/// Keeps the low 8 bits of an integer.
		/// </summary>
		public static byte CastByte(int value)
		{
			// Keeps only the low byte, e.g. 0x1FF gives 0xFF and -1 gives 255.
			return (byte)(value & 0xFF);
		}

		/// <summary>
		/// Widens a byte to an integer (0-255).
		/// </summary>
		public static int CastInteger(byte value)
		{
			return value;
		}

		public static int LeftShiftInteger(int value, int count)
		{
			return value << count;
		}

		public static long LeftShiftLong(long value, int count)
		{
			return value << count;
		}

		/// <summary>
		/// Shifts right without sign extension.
		/// </summary>
		public static long RightShiftLong(long value, int count)
		{
			// Going through ulong fills vacated high bits with zeros, e.g. -1 shifted right by 60
			// gives 15, not -1.
			return (long)((ulong)value >> count);
		}

		public static bool SequencesAreEqual(byte[] array1, byte[] array2)
		{
			// Two null arrays compare equal; one null and one non-null do not.
			if (array1 == null || array2 == null)
			{
				return array1 == array2;
			}
			if (array1.Length != array2.Length)
			{
				return false;
			}
			return SequencesAreEqual(array1, 0, array2, 0, array1.Length);
		}

		public static bool SequencesAreEqual(byte[] array1, int offset1, byte[] array2, int offset2, int length)
		{
			// Out-of-range offsets or lengths give false instead of throwing.
			if (array1 == null || array2 == null || offset1 + length > array1.Length || offset2 + length > array2.Length)
			{
				return false;
			}
			for (var i = 0; i < length; i++)
			{
				if (array1[offset1 + i] != array2[offset2 + i])
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Compares two arrays in a time that depends only on their length (for MACs).
		/// </summary>
		public static bool SequencesAreEqualConstantTime(byte[] array1, byte[] array2)
		{
			if (array1 == null || array2 == null)
			{
				return array1 == array2;
			}
			// Length is not treated as secret, so a length mismatch may return early.
			if (array1.Length != array2.Length)
			{
				return false;
			}
			return SequencesAreEqualConstantTime(array1, 0, array2, 0, array1.Length);
		}

		public static bool SequencesAreEqualConstantTime(byte[] array1, int offset1, byte[] array2, int offset2, int length)
		{
			// Out-of-range offsets or lengths give false instead of throwing.
			if (array1 == null || array2 == null || offset1 + length > array1.Length || offset2 + length > array2.Length)
			{
				return false;
			}
			var diff = 0;
			for (var i = 0; i < length; i++)
			{
				// Differences are OR-ed together with no early exit, so every byte is always read
				// whatever the first mismatch.
				diff |= array1[offset1 + i] ^ array2[offset2 + i];
			}
			return diff == 0;
		}

		/// <summary>
		/// Lower-case hexadecimal representation of the bytes.
		/// </summary>
		public static string GetHexString(byte[] array)
		{
			return GetHexString(array, 0, array.Length);
		}

		public static string GetHexString(byte[] array, int offset, int length)
		{
			var builder = new StringBuilder(length * 2);
			for (var i = offset; i < offset + length; i++)
			{
				// High nibble first, e.g. 0xAB becomes "ab".
				builder.Append(HexDigits[array[i] >> 4]);
				builder.Append(HexDigits[array[i] & 0x0F]);
			}
			return builder.ToString();
		}

		/// <summary>
		/// Parses a hexadecimal string (either case, even length) to bytes.
		/// </summary>
		public static byte[] GetHexBytes(string hexString)
		{
			// An empty string passes and yields an empty array.
			if (hexString == null || hexString.Length % 2 != 0)
			{
				throw new FormatException("Hex string must have an even length.");
			}
			var result = new byte[hexString.Length / 2];
			for (var i = 0; i < result.Length; i++)
			{
				// Two characters per byte, high nibble first, e.g. "Ab" gives 0xAB.
				result[i] = (byte)((HexValue(hexString[2 * i]) << 4) | HexValue(hexString[2 * i + 1]));
			}
			return result;
		}

		private static int HexValue(char c)
		{
			if (c >= '0' && c <= '9')
			{
				return c - '0';
			}
			if (c >= 'a' && c <= 'f')
			{
				return c - 'a' + 10;
			}
			if (c >= 'A' && c <= 'F')
			{
				return c - 'A' + 10;
			}
			// Any other character, including whitespace or a "0x" prefix, is rejected.
			throw new FormatException("Invalid hex character '" + c + "'.");
		}

		/// <summary>
		/// Reverses the given array in place. Callers here only pass fresh arrays from
		/// BitConverter.GetBytes or SubArray, so caller data is never modified.
		/// </summary>
		private static byte[] Order(byte[] bytes, bool littleEndian)
		{
			if (BitConverter.IsLittleEndian != littleEndian)
			{
				Array.Reverse(bytes);
			}
			return bytes;
		}

		public static byte[] ConvertSingleToBytes(float value, bool littleEndian)
		{
			return Order(BitConverter.GetBytes(value), littleEndian);
		}

		public static byte[] ConvertDoubleToBytes(double value, bool littleEndian)
		{
			return Order(BitConverter.GetBytes(value), littleEndian);
		}

		public static float ConvertBytesToSingle(byte[] bytes, int offset, bool littleEndian)
		{
			// Copies the 4 bytes out first, so the reorder never touches the caller's buffer.
			return BitConverter.ToSingle(Order(SubArray(bytes, offset, 4), littleEndian), 0);
		}

		public static double ConvertBytesToDouble(byte[] bytes, int offset, bool littleEndian)
		{
			return BitConverter.ToDouble(Order(SubArray(bytes, offset, 8), littleEndian), 0);
		}
	}
}
