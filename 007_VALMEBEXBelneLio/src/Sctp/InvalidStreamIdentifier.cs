/*
 * Represents the invalid stream identifier error cause, which names one stream by its 16-bit id.
 * Its wire form declares a length of 8, with the id in bytes 4–5.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class InvalidStreamIdentifier : ErrorCause {
        public int StreamIdentifier { get; set; }

        public InvalidStreamIdentifier(int streamIdentifier) {
            CauseCode = ErrorCauseCode.InvalidStreamIdentifier;
            StreamIdentifier = streamIdentifier;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(InvalidStreamIdentifier cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            value.AddRange(Binary.ToBytes16(8, false));
            // Only the id is written after the header. The declared 8 covers bytes beyond it,
            // which are whatever Chunk.AddPadding appends.
            value.AddRange(Binary.ToBytes16(cause.StreamIdentifier, false));
            Chunk.AddPadding(value);
            return value.ToArray();
        }

        public static InvalidStreamIdentifier ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int streamIdentifier = Binary.FromBytes16(bytes, 4, false);
                // offsetPlus is the fixed value 8, not read from the length field.
                offsetPlus = 8;
                Log.Debug(string.Format(@"SCTP Error: invalid stream identifier: {0}.", streamIdentifier.ToString()));
                return new InvalidStreamIdentifier(streamIdentifier);

            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
