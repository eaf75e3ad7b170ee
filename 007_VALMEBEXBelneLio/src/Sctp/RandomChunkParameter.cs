/*
 * Encodes and decodes the random parameter, type 0x8002, whose value is an opaque byte array.
 * GetBytes writes the type, length and bytes and then applies Chunk.AddPadding. ParseBytes copies
 * length minus 4 bytes from offset 4 and reports the padded length.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class RandomChunkParameter : TlvParameter {
        public byte[] RandomNumber { get; set; }

        public RandomChunkParameter(byte[] randomNumber) {
            Type = 0x8002;
            RandomNumber = randomNumber;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(RandomChunkParameter parameter) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(parameter.Type, false));
            // 32 random bytes give a length of 36, and padding is not counted.
            int length = parameter.RandomNumber.Length + 4;
            value.AddRange(Binary.ToBytes16(length, false));
            value.AddRange(parameter.RandomNumber);
            Chunk.AddPadding(value);
            return value.ToArray();
        }

        public static RandomChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int length = Binary.FromBytes16(bytes, 2, false);
                // A length below 4 throws here, and the method returns null with offsetPlus 0.
                byte[] msg = new byte[length - 4];
                BitAssistant.Copy(bytes, 4, msg, 0, msg.Length);
                int padBytes = Chunk.CalculatePaddingBytes(length);
                // Padding is added so that the caller lands on the next parameter.
                offsetPlus = length + padBytes;
                return new RandomChunkParameter(msg);

            }
            catch (Exception) {
                Log.Debug("Could not read RandomChunkParameter.");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
