/*
 * Represents a HEARTBEAT chunk that holds one heartbeat information TLV parameter, in the same
 * layout as HeartbeatAckChunk. Serialization appends the parameter's bytes after the type and zero
 * flags, then inserts the total length. Parsing rejects lengths under 4 and reads the parameter
 * from offset 4.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class HeartbeatChunk : ControlChunk
    {
        /*
        0                   1                   2                   3
        0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |Type = 4 | Chunk  Flags  |      Heartbeat Length         |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        \ Heartbeat Information TLV (Variable-Length) \
        /                                               /
        +-- --+-- --+-- --+-- --+-- --+-- --+
        */

        public TlvParameter HeartbeatInfo { get; set; }

        public HeartbeatChunk(TlvParameter heartbeatInfo)
        {
            Type = ChunkType.Heartbeat;
            HeartbeatInfo = heartbeatInfo;
            CanBundleWithDataAndSackChunks = false;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(HeartbeatChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.Add((byte)chunk.Type);
            bytes.Add(0x00);

            TlvParameter info = chunk.HeartbeatInfo;
            // HeartbeatInfo must be set, since there is no null check before this call. With a
            // 12-byte parameter the collection holds 14 bytes, so the length written is 16.
            bytes.AddRange(info.GetBytes());

            //get total containing length
            int len = 2 + bytes.Count;

            //...and reinsert that length where we couldn't know it before
            bytes.InsertRange(2, Binary.ToBytes16(len, false));

            return bytes.ToArray();
        }

        public static HeartbeatChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int len = Binary.FromBytes16(bytes, 2, false);
                int startOffset = 4;

                // Below 4 the chunk cannot hold its own header; null comes back with offsetPlus 4.
                if (len < 4)
                {
                    offsetPlus = startOffset;
                    Log.Debug("SCTP received improperly formatted Heartbeat chunk");
                    return null;
                }

                // A parameter of another type makes the cast throw and ends in the catch with null
                // and offsetPlus 0; on success the 4 header bytes are added to the parameter's
                // size.
                HeartbeatInfoChunkParameter info = (HeartbeatInfoChunkParameter)TlvParameter.ParseBytes(bytes, startOffset, out offsetPlus);
                offsetPlus += startOffset;

                return new HeartbeatChunk(info);
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Warn("Could not process SCTP Heartbeat chunk");
                return null;
            }
        }
    }
}
