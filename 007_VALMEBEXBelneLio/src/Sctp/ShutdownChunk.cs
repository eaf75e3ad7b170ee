/*
 * Represents a SHUTDOWN control chunk carrying a cumulative TSN ack, encoded as 8 bytes: type,
 * zero flags, length 8, then the ack as 32 bits at offset 4. It is marked as not bundlable with
 * DATA or SACK chunks.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class ShutdownChunk : ControlChunk
    {
        public ShutdownChunk(long cumulativeTSNAck)
        {
            Type = ChunkType.Shutdown;
            CumulativeTsnAck = cumulativeTSNAck;
            CanBundleWithDataAndSackChunks = false;
            Unrecognized = false;
        }

        public long CumulativeTsnAck { get; set; }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(ShutdownChunk chunk)
        {
            var bytes = new ByteCollection();
            bytes.Add((byte)chunk.Type);
            bytes.Add(0);
            bytes.AddRange(Binary.ToBytes16(8));
            bytes.AddRange(Binary.ToBytes32(chunk.CumulativeTsnAck));

            return bytes.ToArray();
        }

        /// <summary>
        /// Only the 32-bit ack at offset 4 is read. Any exception while reading yields null with
        /// offsetPlus 0, so callers must check for null.
        /// </summary>
        public static ShutdownChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                offsetPlus = 8;
                return new ShutdownChunk(Binary.FromBytes32(bytes, 4));
            }
            catch (Exception ex)
            {
                offsetPlus = 0;
                return null;
            }

        }
    }
}
