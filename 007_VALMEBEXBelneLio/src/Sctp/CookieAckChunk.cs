/*
 * Represents the fixed four-byte COOKIE ACK chunk, which carries no data: serialization writes
 * only the type, zero flags and a length of 4, and parsing ignores the content.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    internal class CookieAckChunk : ControlChunk
    {
        /*
        0                   1                   2                   3
        0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |     Type = 11 |  Chunk  |
        +-- --+-- --+-- --+-- --+--+
        */

        public CookieAckChunk()
        {
            CanBundleWithDataAndSackChunks = true;
            Type = ChunkType.CookieAck;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(CookieAckChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.Add((byte)chunk.Type);
            bytes.Add(0x00);
            // The length is inserted after type and flags, so the output is type, flags, then the
            // two length bytes; 4 covers this header alone, so no padding is needed.
            bytes.InsertRange(2, Binary.ToBytes16(4, false));

            return bytes.ToArray();
        }

        public static CookieAckChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            CookieAckChunk temp;

            Log.Debug("SCTP manager received COOKIE_ACK chunk from the other party");

            // The content is never read; a fixed 4 bytes is reported as consumed.
            offsetPlus = 4;

            temp = new CookieAckChunk();

            return temp;
        }
    }
}
