/*
 * Represents a SHUTDOWN ACK control chunk that may not be bundled with DATA or SACK chunks and
 * carries only the 4-byte header of type, zero flags and length 4.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class ShutdownAckChunk : ControlChunk
    {
        public ShutdownAckChunk()
        {
            CanBundleWithDataAndSackChunks = false;
            Type = ChunkType.ShutdownAck;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(ShutdownAckChunk chunk)
        {
            var bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);
            bytes.Add(0);
            // The buffer holds two bytes at this point, so inserting at index 2 appends the 16-bit
            // length.
            bytes.InsertRange(2, Binary.ToBytes16(4));

            return bytes.ToArray();
        }

        public static ShutdownAckChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            // The input is not read; this chunk is always 4 bytes long.
            offsetPlus = 4;
            return new ShutdownAckChunk();
        }
    }
}
