/*
 * Represents a HEARTBEAT ACK chunk that carries one heartbeat information TLV parameter.
 * Serialization writes the type, zero flags, the computed length and the parameter's bytes, with
 * no padding added here. Parsing checks the declared length, reads the parameter at offset 4 and
 * reports the header plus the parameter's consumed size.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class HeartbeatAckChunk : ControlChunk
    {
        /*
        0                   1                   2                   3
        0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |Type = 5 | Chunk  Flags  |       Heartbeat Length        |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        \ Heartbeat Information TLV (Variable-Length) \
        /                                               /
        +-- --+-- --+-- --+-- --+-- --+--
        */

        public TlvParameter HeartbeatInfo { get; set; }

        public HeartbeatAckChunk(TlvParameter heartbeatInfo)
        {
            Type = ChunkType.HeartbeatAck;
            HeartbeatInfo = heartbeatInfo;
            CanBundleWithDataAndSackChunks = false;
            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(HeartbeatAckChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.Add((byte)chunk.Type);
            bytes.Add(0x00);

            TlvParameter info = chunk.HeartbeatInfo;

            // With no parameter nothing is serialized and null is returned, so callers must check
            // before sending.
            if (info == null)
                return null;

            bytes.AddRange(info.GetBytes());


            //get total containing length
            int len = 2 + bytes.Count;

            //...and reinsert that length where we couldn't know it before
            bytes.InsertRange(2, Binary.ToBytes16(len, false));

            return bytes.ToArray();
        }

        public static HeartbeatAckChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int len = Binary.FromBytes16(bytes, 2, false);
                int startOffset = 4;

                // A declared length under 4 cannot even cover the header; null is returned with
                // offsetPlus 4, which still lets a caller step past the header.
                if (len < 4)
                {
                    offsetPlus = startOffset;
                    Log.Debug("SCTP received improperly formatted Heartbeat Ack chunk");
                    return null;
                }

                // The parsed parameter must be a HeartbeatInfoChunkParameter; any other type makes
                // the cast throw into the catch, giving null and offsetPlus 0.
                HeartbeatInfoChunkParameter info = (HeartbeatInfoChunkParameter)TlvParameter.ParseBytes(bytes, startOffset, out offsetPlus);
                // The parameter's reported size is counted from its own start, so the 4 header
                // bytes are added: an 8-byte parameter gives 12.
                offsetPlus += startOffset;

                return new HeartbeatAckChunk(info);
            }
            catch (Exception)
            {
                offsetPlus = 0;
                Log.Warn("Could not process SCTP Heartbeat Ack chunk");
                return null;
            }
        }
    }
}
