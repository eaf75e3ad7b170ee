/*
 * Builds and reads the padding parameter, type 0x8005, whose whole declared length is filled with
 * zero bytes. The constructor accepts only lengths 4 to 65535 and throws otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class PadChunkParameter : TlvParameter {

        private int _length = 4;

        public PadChunkParameter(int length) {
            if (length > 3 && length < 65536) {
                _length = length;
            }
            else
            {
                throw new Exception("Valid padding parameter size is between 4 and 65536 bytes");
            }
            Type = 0x8005;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(PadChunkParameter parameter) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(0x8005, false));
            value.AddRange(Binary.ToBytes16(parameter._length, false));
            // Zeros go out in groups of 4 until the declared length is covered. A length of 10
            // leaves 6, which gives two groups, 8 zeros and 12 bytes in all; a length of 4 adds
            // none.
            int padLen = parameter._length - 4;
            byte[] pad = new byte[4];
            while (padLen > 0) {
                value.AddRange(pad);
                padLen = padLen - 4;
            }
            return value.ToArray();
        }

        public static PadChunkParameter ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                // A length outside the constructor's range throws and comes back as null with
                // offsetPlus 0.
                int length = Binary.FromBytes16(bytes, 2, false);
                offsetPlus = length + Chunk.CalculatePaddingBytes(length);
                return new PadChunkParameter(length);

            }
            catch (Exception) {
                offsetPlus = 0;
                Log.Debug("Could not read PadChunkParameter.");
                return null;
            }
        }
    }
}
