namespace VALMEBEX.BelneLio {
	using System.Text;

	/// <summary>
	/// Represents a utility class for UTF8 encoding and decoding.
	/// </summary>
	public class Utf8 {

		/// <summary>
		/// Encodes the specified input.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>
		/// The encoded value.
		/// </returns>
		public static byte[] Encode(string input) {
			// UTF8Encoding.UTF8 is the shared Encoding.UTF8 instance; GetBytes writes no
			// byte-order mark and throws on a null input.
			return UTF8Encoding.UTF8.GetBytes(input);
		}

		/// <summary>
		/// Gets the byte count for a string.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>The number of bytes used to serialize.</returns>
		public static int GetByteCount(string input) {
			return UTF8Encoding.UTF8.GetByteCount(input);
		}

		/// <summary>
		/// Decodes the specified input.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <returns>
		/// The decoded value.
		/// </returns>
		public static string Decode(byte[] input) {
			// A null input fails on input.Length before any decoding.
			return Decode(input, 0, input.Length);
		}

		/// <summary>
		/// Decodes the specified input.
		/// </summary>
		/// <param name="input">The input.</param>
		/// <param name="index">The index.</param>
		/// <param name="length">The length.</param>
		/// <returns>
		/// The decoded value.
		/// </returns>
		public static string Decode(byte[] input, int index, int length) {
			// index plus length must stay inside input or the call throws; invalid byte sequences
			// decode to replacement characters rather than failing.
			return UTF8Encoding.UTF8.GetString(input, index, length);
		}

		/// <summary>
		/// Decodes the specified input.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns>
		/// The decoded value.
		/// </returns>
		public static string Decode(DataBuffer buffer) {
			// Decodes only the window from buffer.Index for buffer.Length bytes, not the whole
			// Data array.
			return Utf8.Decode(buffer.Data, buffer.Index, buffer.Length);
		}
	}
}
