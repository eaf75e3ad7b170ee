/*
 * Carries a state cookie back to its sender as opaque bytes, either taken as given or produced by
 * StateCookie.GetBytes. Serialization frames the bytes with a four-byte header and pads to a
 * four-byte boundary; parsing copies them back out using the declared length.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    internal class CookieEchoChunk : ControlChunk
    {
        public byte[] CookieBytes { get; set; }

        public CookieEchoChunk(byte[] cookieBytes)
        {
            CanBundleWithDataAndSackChunks = true;
            Type = ChunkType.CookieEcho;
            CookieBytes = cookieBytes;
            Unrecognized = false;
        }

        public CookieEchoChunk(StateCookie cookie)
        {
            CanBundleWithDataAndSackChunks = true;
            Type = ChunkType.CookieEcho;
            CookieBytes = cookie.GetBytes();
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(CookieEchoChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.Add((byte)chunk.Type);
            bytes.Add(0x00);
            bytes.AddRange(chunk.CookieBytes);
            // Count so far is type, flags and cookie; adding 2 covers the length field being
            // inserted. A 10-byte cookie gives 12 + 2 = 14, then 2 padding bytes make 16 bytes in
            // the output, while the field still says 14.
            bytes.InsertRange(2, Binary.ToBytes16(bytes.Count + 2, false));
            AddPadding(bytes);

            return bytes.ToArray();
        }

        public static CookieEchoChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                var length = 0;
                CookieEchoChunk temp;
                byte[] cookieBytes;

                Log.Debug("SCTP manager received COOKIE_ECHO chunk from the other party");

                length = Binary.FromBytes16(bytes, 2, false);

                // A declared length below 4 makes the size negative, and the allocation throws
                // into the catch.
                cookieBytes = new byte[length - 4];
                BitAssistant.Copy(bytes, 4, cookieBytes, 0, cookieBytes.Length);

                // Includes the padding so the next chunk starts aligned: a length of 14 yields 16.
                offsetPlus = length + CalculatePaddingBytes(length);

                temp = new CookieEchoChunk(cookieBytes);

                return temp;
            }
            catch (System.Exception)
            {
                Log.Warn("Could not parse SCTP Cookie Echo chunk");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
