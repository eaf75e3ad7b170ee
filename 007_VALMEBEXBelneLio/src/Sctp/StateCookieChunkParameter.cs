/*
 * Wraps a state cookie as a TLV parameter: as a StateCookie object when sending, or as the raw
 * bytes of an incoming parameter. Serialization uses the object when one is set and otherwise
 * writes the raw bytes. Parsing always yields the raw-bytes form and does not decode the cookie.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    //    0                   1                   2                   3
    //    0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
    //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //   |    Parameter Type     |       Parameter Length        |
    //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
    //   \                                                               \
    //   /                    State Cookie                               /
    //   \                                                               \
    //   +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

    class StateCookieChunkParameter : TlvParameter
    {

        public StateCookieChunkParameter(StateCookie stateCookie) : base()
        {
            this.Type = ParameterType.StateCookie;
            this.StateCookie = stateCookie;
        }

        public StateCookieChunkParameter(byte[] stateCookieBytes) : base()
        {
            this.Type = ParameterType.StateCookie;
            this.StateCookieBytes = stateCookieBytes;
        }

        public StateCookie StateCookie { get; set; }

        public byte[] StateCookieBytes { get; set; }

        public override byte[] GetBytes()
        {

            return GetBytes(this);
        }

        public static byte[] GetBytes(StateCookieChunkParameter parameter)
        {
            ByteCollection collection = new ByteCollection();
            collection.AddRange(Binary.ToBytes16(ParameterType.StateCookie, false));
            // With neither an object nor bytes set, cookie is null and the length computation
            // throws.
            var cookie = parameter.StateCookie != null
                ? parameter.StateCookie.GetBytes()
                : parameter.StateCookieBytes;
            // The length covers the 4-byte header and the cookie but not the padding added next.
            collection.AddRange(Binary.ToBytes16(2 + 2 + cookie.Length, false));
            collection.AddRange(cookie);
            Chunk.AddPadding(collection);

            return collection.ToArray();
        }

        public static StateCookieChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int length = Binary.FromBytes16(bytes, 2, false);
                // A declared length below 4 gives a negative array size. That exception, like a
                // too-short buffer, is caught and returns null with zero consumed.
                byte[] cookieBytes = new byte[length - 4];
                BitAssistant.Copy(bytes, 4, cookieBytes,0, cookieBytes.Length);
                // Bytes consumed include the padding after the parameter, unlike the length field
                // itself.
                offsetPlus = length + Chunk.CalculatePaddingBytes(length);
                return new StateCookieChunkParameter(cookieBytes);
            }
            catch (Exception)
            {
                Log.Debug("Could not read StateCookieChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }

        public static StateCookieChunkParameter ParseBytes(byte[] value, int startIndex, out int offsetPlus)
        {
            try
            {
                // Copies everything from startIndex onward so the other overload can parse from
                // index 0; the offsetPlus it returns is therefore relative to startIndex.
                byte[] bytes = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, bytes, 0, bytes.Length);
                return ParseBytes(bytes, out offsetPlus);
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }

    }
}
