using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP SDES chunk: an SSRC and a list of items ended by a null item, padded to 32 bits.
    /// </summary>
    public class SdesChunk
    {
        /// <summary>
        /// Filled by the public constructor with views over this chunk's own buffer, not the
        /// caller's items.
        /// </summary>
        private SdesItem[] _Items;

        /// <summary>
        /// Gets the data buffer of the chunk.
        /// </summary>
        public DataBuffer DataBuffer { get; private set; }

        /// <summary>
        /// Gets the synchronization source.
        /// </summary>
        public long SynchronizationSource { get { return DataBuffer.Read32(0); } }

        /// <summary>
        /// Gets the items.
        /// </summary>
        public SdesItem[] Items { get { return _Items ?? new SdesItem[0]; } }

        /// <summary>
        /// Creates a chunk.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="items">The items.</param>
        public SdesChunk(long synchronizationSource, SdesItem[] items)
        {
            if (items == null)
            {
                items = new SdesItem[0];
            }
            // The SSRC takes 4 bytes. Each item adds its bytes exactly as given.
            var length = 4;
            foreach (var item in items)
            {
                length += item.DataBuffer.Length;
            }
            // at least one null octet ends the item list; pad to a 32-bit boundary
            length = (length + 4) & ~3;

            // For example, an SSRC plus one item of 2+5 bytes gives 4+7=11, which rounds to 12
            // with one null octet. A total of 4+8=12 rounds to 16 with four null octets, because
            // at least one octet is always added.
            DataBuffer = DataBuffer.Allocate(length);
            DataBuffer.Write32(synchronizationSource, 0);
            // Items are rebuilt as subsets of the chunk buffer, so they read the chunk's bytes
            // rather than the caller's buffers.
            _Items = new SdesItem[items.Length];
            var offset = 4;
            for (var i = 0; i < items.Length; i++)
            {
                var itemLength = items[i].DataBuffer.Length;
                DataBuffer.Write(items[i].DataBuffer, offset);
                _Items[i] = new SdesItem(DataBuffer.Subset(offset, itemLength));
                offset += itemLength;
            }
        }

        private SdesChunk(DataBuffer dataBuffer, SdesItem[] items)
        {
            DataBuffer = dataBuffer;
            _Items = items;
        }

        /// <summary>
        /// Parses a chunk at the given offset of a buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset of the chunk.</param>
        /// <param name="length">The length of the parsed chunk, padding included.</param>
        /// <returns>The chunk.</returns>
        internal static SdesChunk Parse(DataBuffer buffer, int offset, out int length)
        {
            // Only the SSRC must fit. A chunk with no items is accepted.
            if (offset + 4 > buffer.Length)
            {
                throw new Exception("Data buffer for SDES chunk is too short.");
            }
            var items = new List<SdesItem>();
            var index = offset + 4;
            // Stops at the End type octet or at the end of the buffer. A chunk with no terminator
            // therefore runs to the buffer end.
            while (index < buffer.Length && buffer.Read8(index) != (int)SdesItemType.End)
            {
                if (index + SdesItem.FixedHeaderLength > buffer.Length)
                {
                    throw new Exception("Data buffer for SDES item is too short.");
                }
                // An item is 2 header bytes plus the value of its length octet, so it is at most
                // 257 bytes.
                var itemLength = SdesItem.FixedHeaderLength + buffer.Read8(index + 1);
                if (index + itemLength > buffer.Length)
                {
                    throw new Exception("Data buffer for SDES item is too short.");
                }
                items.Add(new SdesItem(buffer.Subset(index, itemLength)));
                index += itemLength;
            }
            // the null octet(s) up to the next 32-bit boundary
            length = ((index - offset) + 4) & ~3;
            // When the trailing padding is missing, the length is cut to what the buffer holds
            // instead of failing.
            if (offset + length > buffer.Length)
            {
                length = buffer.Length - offset;
            }
            return new SdesChunk(buffer.Subset(offset, length), items.ToArray());
        }
    }
}
