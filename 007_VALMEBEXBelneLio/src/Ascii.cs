using System;
using System.Text;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a utility class that contains ASCII encoding and decoding helpers.
    /// </summary>
    public class Ascii
    {
        /// <summary>
        /// Encodes the specified input.
        /// </summary>
        /// <returns>Encoded bytes.</returns>
        /// <param name="input">Input string.</param>
        public static byte[] Encode(string input)
        {
            // Encoding.ASCII does not throw on characters outside 0-127. It writes '?' for each
            // one, so such text does not survive an Encode/Decode round trip. Null input throws
            // ArgumentNullException.
            return Encoding.ASCII.GetBytes(input);
        }

        /// <summary>
        /// Gets the expected number of bytes when encoding the specified input.
        /// </summary>
        /// <returns>Expected number of bytes.</returns>
        /// <param name="input">Input.</param>
        public static int GetByteCount(string input)
        {
            return Encoding.ASCII.GetByteCount(input);
        }

        /// <summary>
        /// Decodes the specified input.
        /// </summary>
        /// <returns>Decoded string.</returns>
        /// <param name="input">Input bytes.</param>
        public static string Decode(byte[] input)
        {
            // A null array throws here, on input.Length, before the decoder is reached.
            return Decode(input, 0, input.Length);
        }

        /// <summary>
        /// Decodes the specified input.
        /// </summary>
        /// <returns>Decoded string.</returns>
        /// <param name="input">Input bytes.</param>
        /// <param name="index">Index.</param>
        /// <param name="length">Length.</param>
        public static string Decode(byte[] input, int index, int length)
        {
            // Bytes above 127 decode to '?'. The decoder throws if index and length do not lie
            // inside the array.
            return Encoding.ASCII.GetString(input, index, length);
        }
    }
}
