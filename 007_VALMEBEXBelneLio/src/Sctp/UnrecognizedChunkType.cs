/*
 * Represents the unrecognized chunk type error cause, which wraps the chunk that was not
 * understood. GetBytes writes the code, a length equal to the chunk's bytes plus 4, and the chunk
 * itself. ParseBytes parses the chunk with Chunk.ParseBytes starting at offset 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp {
    internal class UnrecognizedChunkType : ErrorCause {
        public Chunk UnrecognizedChunk { get; set; }

        public UnrecognizedChunkType(Chunk unrecognizedChunk) {
            CauseCode = ErrorCauseCode.UnrecognizedChunkType;
            UnrecognizedChunk = unrecognizedChunk;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(UnrecognizedChunkType cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            try {
                byte[] temp = cause.UnrecognizedChunk.GetBytes();
                // A 12-byte chunk gives a length of 16.
                value.AddRange(Binary.ToBytes16(temp.Length + 4, false));
                value.AddRange(temp);
            }
            catch (Exception) {
                // If the wrapped chunk cannot be serialized, only the 2-byte code is returned,
                // with no length field.
                Log.Debug("SCTP: could not process bytes of an unknown chunk");
            }
            return value.ToArray();
        }

        public static UnrecognizedChunkType ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                var chunk = new UnrecognizedChunkType(Chunk.ParseBytes(bytes, 4, out offsetPlus));
                int type = chunk.UnrecognizedChunk.Type;
                Log.Debug(string.Format(@"SCTP Error: unrecognized chunk type: {0}", type.ToString()));
                // The chunk parser reports only the chunk's own bytes, and adding 4 counts the
                // cause header in front of it.
                offsetPlus = offsetPlus + 4;
                return chunk;
            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
