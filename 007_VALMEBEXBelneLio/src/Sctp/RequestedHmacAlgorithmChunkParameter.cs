/*
 * Encodes and decodes the requested HMAC algorithm parameter, type 0x8004, as a list of 16-bit
 * identifiers after the 4-byte header. GetBytes writes them in array order and applies
 * Chunk.AddPadding. ParseBytes rebuilds the array from the declared length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class RequestedHmacAlgorithmChunkParameter : TlvParameter {
        public int[] HmacIdentifiers { get; set; }

        public RequestedHmacAlgorithmChunkParameter(int[] hmacIdentifiers) {
            Type = 0x8004;
            HmacIdentifiers = hmacIdentifiers;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(RequestedHmacAlgorithmChunkParameter parameter) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(parameter.Type, false));
            // Two identifiers give a length of 4 + 4 = 8, and padding is not counted.
            int length = parameter.HmacIdentifiers.Length * 2 + 4;
            value.AddRange(Binary.ToBytes16(length, false));
            foreach (int hmacIdentifier in parameter.HmacIdentifiers) {
                value.AddRange(Binary.ToBytes16(hmacIdentifier, false));
            }
            Chunk.AddPadding(value);
            return value.ToArray();
        }

        public static RequestedHmacAlgorithmChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int length = Binary.FromBytes16(bytes, 2, false);
                // The count is (length - 4) / 2 with integer division, so an odd trailing byte is
                // ignored: a length of 9 gives 2 identifiers.
                int[] hmacIdentifiers = new int[(length - 4) / 2];
                for (int i = 0; i < hmacIdentifiers.Length; i++) {
                    hmacIdentifiers[i] = Binary.FromBytes16(bytes, 4 + i * 2, false);
                }
                int padBytes = Chunk.CalculatePaddingBytes(length);
                // offsetPlus adds the padding so that the caller lands on the next parameter.
                offsetPlus = length + padBytes;
                return new RequestedHmacAlgorithmChunkParameter(hmacIdentifiers);

            }
            catch (Exception) {
                offsetPlus = 0;
                Log.Debug("Could not read RequestedHMACAlgorithmChunkParameter.");
                return null;
            }
        }
    }
}
