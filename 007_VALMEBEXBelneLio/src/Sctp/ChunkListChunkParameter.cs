/*
 * Encodes and decodes a TLV parameter of type 0x8003 whose value is an opaque byte list carried
 * unchanged. GetBytes writes the type, a length, the list and then Chunk.AddPadding. ParseBytes
 * reverses this from the start of the given array and reports how many bytes the caller should
 * skip.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class ChunkListChunkParameter : TlvParameter {
        public byte[] ChunkList { get; set; }

        public ChunkListChunkParameter(byte[] chunkList) {
            Type = 0x8003;
            ChunkList = chunkList;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(ChunkListChunkParameter parameter) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(parameter.Type, false));
            // The length counts the 4-byte header plus the list but not padding, so a 3-byte list
            // gives 7.
            int length = parameter.ChunkList.Length + 4;
            value.AddRange(Binary.ToBytes16(length, false));
            value.AddRange(parameter.ChunkList);
            Chunk.AddPadding(value);
            return value.ToArray();
        }

        public static ChunkListChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int length = Binary.FromBytes16(bytes, 2, false);
                // A length below 4 makes this size negative and throws, so the method returns null
                // with offsetPlus 0.
                byte[] msg = new byte[length - 4];
                BitAssistant.Copy(bytes, 4, msg, 0, msg.Length);
                int padBytes = Chunk.CalculatePaddingBytes(length);
                // offsetPlus includes the padding so that the caller lands on the next parameter.
                offsetPlus = length + padBytes;
                return new ChunkListChunkParameter(msg);

            }
            catch (Exception) {
                Log.Debug("Could not read ChunkListChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
