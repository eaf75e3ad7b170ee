/*
 * Keeps a chunk whose type is not otherwise handled as raw bytes, so it can be written back
 * unchanged. It takes Type from the chunk's first byte and marks it Unrecognized.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp {
    internal class GenericChunk : Chunk {
        public byte[] ChunkBytes { get; set; }

        public GenericChunk(byte[] chunkBytes) {
            ChunkBytes = chunkBytes;
            Type = chunkBytes[0];
            Unrecognized = true;
        }

        public override byte[] GetBytes() {
            return GenericChunk.GetBytes(this);
        }

        public static byte[] GetBytes(GenericChunk chunk) {
            // Returns the stored array itself, padding included, not a copy.
            return chunk.ChunkBytes;
        }

        public static GenericChunk ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int length = Binary.FromBytes16(bytes, 2, false);
                offsetPlus = length + Chunk.CalculatePaddingBytes(length);
                // The array is sized for length plus padding, but only length bytes are copied, so
                // the padding bytes stay zero.
                byte[] msg = new byte[offsetPlus];
                BitAssistant.Copy(bytes, 0, msg, 0, length);
                return new GenericChunk(msg);
            }
            catch (Exception) {
                Log.Warn("Could not parse an unknown SCTP chunk.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
