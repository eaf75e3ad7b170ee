/*
 * Builds and reads the FORWARD TSN chunk, which moves the peer's cumulative TSN forward and may
 * list stream and sequence-number pairs. Serialization computes the exact size up front, fills a
 * buffer taken from a pool, copies it out and frees the buffer; an optional size limit turns an
 * oversized chunk into an exception. Parsing derives the pair count from the declared length.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class ForwardTsnChunk : ControlChunk
    {
        /*
        0                   1                   2                   3
        0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |   Type = 192  |  Flags = 0x00  |        Length = Variable      |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |                      New Cumulative TSN                       |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |         Stream-1              |       Stream Sequence-1       |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        |         Stream-N              |       Stream Sequence-N       |
        +-- --+-- --+-- --+-- --+-- --+-- --+-- --+-- --+
        */

        /// <summary>
        /// Jumps forward the peer's cumulative TSN index.
        /// </summary>
        public long NewCumulativeTsnAck { get; set; }

        /// <summary>
        /// An array of [StreamId, SSN] pairs.
        /// </summary>
        public int[][] StreamStreamSequencePairs { get; set; }

        public ForwardTsnChunk(long newCumulativeTsnAck)
            : this(newCumulativeTsnAck, null)
        {
        }

        public ForwardTsnChunk(long newCumulativeTsnAck, int[][] streamStreamSequencePairs)
        {
            Type = ChunkType.ForwardCumulativeTSN;
            NewCumulativeTsnAck = newCumulativeTsnAck;
            StreamStreamSequencePairs = streamStreamSequencePairs;
            CanBundleWithDataAndSackChunks = true;
            Unrecognized = false;
        }

        /// <summary>
        /// Pool that supplies the scratch buffer for GetBytes; each buffer is freed after its
        /// contents are copied out.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(ForwardTsnChunk));

        /// <summary>
        /// Sentinel meaning that GetBytes applies no size limit.
        /// </summary>
        public static int Unset = -1;

        public override byte[] GetBytes()
        {
            return GetBytes(this, Unset);
        }

        public byte[] GetBytes(int sizeLimit)
        {
            return GetBytes(this, sizeLimit);
        }

        public static byte[] GetBytes(ForwardTsnChunk chunk, int sizeLimit)
        {
            var pairs = chunk.StreamStreamSequencePairs;
            var pairCount = pairs == null ? 0 : pairs.Length;

            // Eight header bytes plus four per pair: two pairs give 16. The result is always a
            // multiple of four, so no padding is added.
            var length = 8 + (pairCount * 4);

            // Throws rather than truncating when the chunk would exceed the limit.
            if (sizeLimit != Unset && length > sizeLimit)
                throw new Exception("SCTP chunk limit is set too low and prevents SCTP Forward TSN chunk dispatching.");

            var bytes = _DataBufferPool.Take(length);

            bytes.Write8((byte)chunk.Type, 0);
            bytes.Write8(0x00, 1);
            bytes.Write16(length, 2);
            bytes.Write32(chunk.NewCumulativeTsnAck, 4);

            var offset = 8;

            if (pairs != null)
            {
                foreach (var pair in pairs)
                {
                    bytes.Write16(pair[0], offset);
                    bytes.Write16(pair[1], offset + 2);

                    offset += 4;
                }
            }

            // Copied out before Free hands the buffer back to the pool.
            var bytes2 = bytes.ToArray();
            bytes.Free();
            return bytes2;
        }

        public static ForwardTsnChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                var length = Binary.FromBytes16(bytes, 2, false);
                var newCumulativeTsnAck = Binary.FromBytes32(bytes, 4, false);

                var offset = 8;

                // Integer division ignores a leftover of under four bytes; a length below 8 gives
                // zero or a negative count and no pairs.
                var pairLength = (length - offset) / 4;

                var temp = new ForwardTsnChunk(newCumulativeTsnAck);

                if (pairLength > 0)
                {
                    var pairs = new int[pairLength][];

                    var streamId = -1;
                    var ssn = -1;

                    for (int i = 0; i < pairLength; i++)
                    {
                        streamId = Binary.FromBytes16(bytes, offset, false);
                        offset += 2;

                        ssn = Binary.FromBytes16(bytes, offset, false);
                        offset += 2;

                        pairs[i] = new int[] { streamId, ssn };
                    }

                    temp.StreamStreamSequencePairs = pairs;
                }

                // Reports the bytes actually read, 8 plus 4 per pair, rather than the declared
                // length; with a length of 16 that is 16.
                offsetPlus = offset;

                return temp;
            }
            catch (Exception)
            {
                // Failure returns null with offsetPlus 0 and, unlike most parsers here, logs
                // nothing.
                offsetPlus = 0;
                return null;
            }
        }
    }
}
