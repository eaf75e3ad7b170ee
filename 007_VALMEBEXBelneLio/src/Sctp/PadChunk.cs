using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp
{
    /// <summary>
    /// This class represents an SCTP Padding chunk
    /// </summary>
    internal class PadChunk : Chunk
    {
        private int _length = 4;

        /// <summary>
        /// Creates a new PAD chunk
        /// </summary>
        /// <param name="length">Total length of the Pad chunk</param>
        public PadChunk(int length)
        {
            // Accepts 4 to 65535: the 4-byte header at minimum, up to what a 16-bit length holds.
            if (length > 3 && length < 65536)
            {
                _length = length;
            }
            else
            {
                throw new Exception("Valid padding chunk size is between 4 and 65536 bytes");
            }

            Unrecognized = false;
            Type = ChunkType.Pad;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Gets the byte array representation of a Paddign chunk.
        /// </summary>
        /// <param name="chunk">A PAD chunk</param>
        /// <returns>A byte array representation of the chunk</returns>
        public static byte[] GetBytes(PadChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.Add((byte)chunk.Type);
            bytes.Add(0);//flags

            bytes.AddRange(Binary.ToBytes16(chunk._length, false));

            // Zeros are written in 4-byte blocks, so the output rounds up to a multiple of 4. For
            // example, length 6 emits 8 bytes.
            int paddingNeeded = chunk._length - 4;
            byte[] paddingBytes = new byte[4];
            while (paddingNeeded > 0)
            {
                bytes.AddRange(paddingBytes);
                paddingNeeded -= 4;
            }

            return bytes.ToArray();
        }
        /// <summary>
        /// Parses a byte array representation of a Padding chunk and constructs a PaddingChunk object from it.
        /// </summary>
        /// <param name="bytes">Byte array representation of a Padding chunk</param>
        /// <param name="offsetPlus">The new offset after this chunk has been processed</param>
        /// <returns>PadChunk object</returns>
        public static PadChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int length = Binary.FromBytes16(bytes, 2, false);
                // The offset comes from the length field. An out-of-range length makes the
                // constructor throw, which gives null and offset 0.
                offsetPlus = length + Chunk.CalculatePaddingBytes(length);

                // Padding contents are not read or kept.
                PadChunk chunk = new PadChunk(length);

                return chunk;
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
