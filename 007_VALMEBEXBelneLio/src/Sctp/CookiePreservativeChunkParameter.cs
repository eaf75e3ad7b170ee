/*
 * Encodes and decodes the fixed 8-byte cookie-preservative parameter: type, a length of 8, and a
 * 32-bit suggested life-span increment.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    class CookiePreservativeChunkParameter : TlvParameter
    {
        public long SuggestedCookieLifeSpanIncrement { get; set; }

        public CookiePreservativeChunkParameter(long cookieIncrement) : base()
        {
            // Values above uint.MaxValue are clamped so the increment fits the 32-bit field.
            cookieIncrement = MathAssistant.Min(uint.MaxValue, cookieIncrement);
            Type = ParameterType.CookiePreservative;
            SuggestedCookieLifeSpanIncrement = cookieIncrement;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(CookiePreservativeChunkParameter parameter)
        {
            ByteCollection collection = new ByteCollection();

            collection.AddRange(Binary.ToBytes16(ParameterType.CookiePreservative, false));
            collection.AddRange(Binary.ToBytes16(8, false));

            collection.AddRange(Binary.ToBytes32(parameter.SuggestedCookieLifeSpanIncrement, false));

            return collection.ToArray();
        }

        public static CookiePreservativeChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                // The stored length field is never read; the parameter is taken as 8 bytes with
                // the value at offset 4. A buffer too short to read throws, which yields null with
                // zero consumed.
                offsetPlus = 8;
                return new CookiePreservativeChunkParameter(Binary.FromBytes32(bytes, 4, false));
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Debug("Could not read CookiePreservativeChunkParameter.");
                return null;
            }
        }
    }
}
