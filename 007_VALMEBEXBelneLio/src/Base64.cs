using System;
using System.Text.RegularExpressions;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a utility class that contains Base64 encoding and decoding helpers.
    /// </summary>
    public class Base64
    {
        /// <summary>
        /// Accepts only the standard alphabet in groups of four with correct '=' padding. The empty
        /// string matches because both parts are optional.
        /// </summary>
        private static readonly Regex Base64Regex = new Regex("^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$");

        /// <summary>
        /// Encodes the specified input.
        /// </summary>
        /// <returns>Encoded string.</returns>
        /// <param name="b">Input.</param>
        public static string Encode(byte[] b)
        {
            if (b == null)
            {
                return null;
            }
            // An empty array encodes to an empty string, not null.
            return Convert.ToBase64String(b);
        }

        /// <summary>
        /// Encodes the specified input.
        /// </summary>
        /// <returns>Encoded string.</returns>
        /// <param name="buffer">Input buffer.</param>
        public static string EncodeBuffer(DataBuffer buffer)
        {
            if (buffer == null)
            {
                return null;
            }
            // Encodes only the slice Data[Index .. Index+Length). A slice outside the array
            // throws, which the Try method turns into false.
            return Convert.ToBase64String(buffer.Data, buffer.Index, buffer.Length);
        }

        /// <summary>
        /// Decodes the specified input.
        /// </summary>
        /// <returns>Decoded bytes.</returns>
        /// <param name="s">Input.</param>
        public static byte[] Decode(string s)
        {
            if (s == null)
            {
                return null;
            }

            // remove CRLF in case the string is MIME encoded
            s = s.Replace("\r", "").Replace("\n", "");

            // add ending '=' padding if necessary
            var paddingToAdd = (4 - s.Length % 4) % 4;
            // The padding restores a multiple of four. For example, length 10 gives (4 - 2) % 4 =
            // 2, so "==" is added. Length 9 gives 3, and "===" never matches the regex, so such
            // input returns null.
            if (paddingToAdd == 1)
            {
                s = s + "=";
            }
            else if (paddingToAdd == 2)
            {
                s = s + "==";
            }
            else if (paddingToAdd == 3)
            {
                s = s + "===";
            }

            // handle urlsafe encoding
            s = s.Replace("-", "+").Replace("_", "/");

            // Malformed text returns null instead of throwing. Characters such as spaces and tabs
            // are not stripped, so input containing them fails here.
            if (!Base64Regex.IsMatch(s))
            {
                return null;
            }
            else
            {
                // The empty string decodes to an empty array, which TryDecode reports as success.
                return Convert.FromBase64String(s);
            }
        }

        /// <summary>
        /// Tries to encode the specified input.
        /// </summary>
        /// <returns><c>True</c> if the encode attempt was successful; otherwise, <c>false</c>.</returns>
        /// <param name="b">Input bytes.</param>
        /// <param name="encoded">Encoded output (<c>null</c> if encode failed).</param>
        public static bool TryEncode(byte[] b, out string encoded)
        {
            try
            {
                encoded = Encode(b);
                // Encode returns null only for null input, so false here means the input was null.
                if (encoded == null)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                encoded = null;
                return false;
            }
        }

        /// <summary>
        /// Tries to encode the specified input.
        /// </summary>
        /// <returns><c>True</c> if the encode attempt was successful; otherwise, <c>false</c>.</returns>
        /// <param name="buffer">Input buffer.</param>
        /// <param name="encoded">Encoded output (<c>null</c> if encode failed).</param>
        public static bool TryEncodeBuffer(DataBuffer buffer, out string encoded)
        {
            try
            {
                encoded = EncodeBuffer(buffer);
                if (encoded == null)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                encoded = null;
                return false;
            }
        }

        /// <summary>
        /// Tries to decode the specified input.
        /// </summary>
        /// <returns><c>True</c> if the decode attempt was successful; otherwise, <c>false</c>.</returns>
        /// <param name="s">Input string.</param>
        /// <param name="decoded">Decoded output (<c>null</c> if decode failed).</param>
        public static bool TryDecode(string s, out byte[] decoded)
        {
            try
            {
                decoded = Decode(s);
                // Null means the input was null or failed the regex. Exceptions are also mapped to
                // false.
                if (decoded == null)
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                decoded = null;
                return false;
            }
        }
    }
}
