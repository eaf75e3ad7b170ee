/*
 * Defines the base for SCTP chunks and turns raw bytes into the matching chunk object. ParseBytes
 * copies everything from the start index onward into a fresh array, then picks a subclass parser
 * from the first byte, the chunk type, and falls back to GenericChunk for any type not listed.
 * Each parser reports through offsetPlus how many bytes its chunk took, so a caller can step from
 * one chunk to the next in a packet. The static padding helpers keep serialized chunks on
 * four-byte boundaries, and the two flag properties read the top bits of the type to decide how an
 * unknown chunk is handled.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal abstract class Chunk
    {
        /* 0                   1                   2                   3
            0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
            +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
            |  Type |C|R|U|  other flags  |      Length       |
            +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
            /                        Variable Data                           |
            +-- --+-- --+-- --+-- --+--
        */

        public abstract byte[] GetBytes();

        /// <summary>
        /// Chunk type code; the flag properties and the serializers cast it to byte, so only its
        /// low eight bits are used.
        /// </summary>
        public int Type { get; protected set; }

        public bool Unrecognized { get; protected set; }
        /// <summary>
        /// When this packet is subject to a resend, this is the resend logging item pertaining to it.  
        /// </summary>
        public ScheduledItem ResendScheduledItem { get; set; }

        /// <summary>
        /// Returns null with offsetPlus 0 when the copy fails, for instance when value is null or
        /// startIndex lies past its end so the array size comes out negative. On success the
        /// subclass parser sees the chunk at index 0, so every offset inside the ParseBytes methods
        /// is relative to the chunk, not to the packet.
        /// </summary>
        public static Chunk ParseBytes(byte[] value, int startIndex, out int offsetPlus)
        {
            byte[] bytes;

            try
            {
                bytes = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                Log.Error("SCTP: could not read SCTP packet");

                offsetPlus = 0;

                return null;
            }

            if (bytes[0] == ChunkType.Abort)
            {
                return AbortChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.CookieAck)
            {
                return CookieAckChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.CookieEcho)
            {
                return CookieEchoChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.Data)
            {
                return DataChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.Error)
            {
                return ErrorChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.Heartbeat)
            {
                return HeartbeatChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.HeartbeatAck)
            {
                return HeartbeatAckChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.Initiation)
            {
                return InitChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.InitiationAck)
            {
                return InitAckChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.Sack)
            {
                return SackChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.Shutdown)
            {
                return ShutdownChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.ShutdownAck)
            {
                return ShutdownAckChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.ShutdownComplete)
            {
                return ShutdownCompleteChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.Pad)
            {
                return PadChunk.ParseBytes(bytes, out offsetPlus);
            }
            else if (bytes[0] == ChunkType.ForwardCumulativeTSN)
            {
                return ForwardTsnChunk.ParseBytes(bytes, out offsetPlus);
            }
            else
            {
                // Unknown types are logged as a decimal number and handed to GenericChunk rather
                // than rejected.
                var chunkType = (int)bytes[0];

                Log.Debug("SCTP received unrecognized chunk type " + chunkType.ToString());

                return GenericChunk.ParseBytes(bytes, out offsetPlus);
            }
        }

        /// <summary>
        /// True when bit 0x80 of the type is clear: type 0x40 gives true, type 0xC0 gives false.
        /// </summary>
        public bool DoNotProcessFurtherChunksIfItIsNotRecognized
        {
            get { return !(((byte)Type & 0x80) == 0x80); }
        }

        /// <summary>
        /// True when bit 0x40 of the type is set, whatever bit 0x80 holds: type 0xC1 gives true and
        /// type 0x81 gives false.
        /// </summary>
        public bool ReportToSenderIfItIsNotRecognized
        {
            get
            {
                return (((byte)Type & 0x40) == 0x40);
            }
        }


        /// <summary>
        /// Chunks must always end on 32bit boundaries, so we pad where needed.
        /// </summary>
        /// <param name="len"></param>
        /// <returns></returns>
        public static int CalculatePaddingBytes(int len)
        {
            // Bytes needed to reach the next multiple of four: a length of 13 gives 3, 14 gives 2
            // and 16 gives 0.
            if ((len % 4) != 0)
                return 4 - (len % 4);
            else
                return 0;
        }

        /// <summary>
        /// Pad a packet. 
        /// </summary>
        /// <param name="bytes"></param>
        public static void AddPadding(ByteCollection bytes)
        {
            // The padding is zero bytes appended after everything else, so a length field already
            // written into the collection still counts only the unpadded content.
            var numberOfPaddingBytes = Chunk.CalculatePaddingBytes(bytes.Count);

            bytes.AddRange(new byte[numberOfPaddingBytes]);
        }
    }
}
