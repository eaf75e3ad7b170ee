/*
 * Represents the no user data error cause, which carries the TSN of a DATA chunk that arrived
 * without data. It is a fixed 8-byte cause: the code, a length of 8, and the TSN as 32 bits at
 * offset 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class NoUserData : ErrorCause {
        public long Tsn { get; set; }

        public NoUserData(long tsn) {
            CauseCode = ErrorCauseCode.NoUserData;
            Tsn = tsn;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(NoUserData cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            value.AddRange(Binary.ToBytes16(8, false));
            value.AddRange(Binary.ToBytes32(cause.Tsn, false));
            return value.ToArray();
        }

        public static NoUserData ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                // offsetPlus is set to 8 before the read and reset to 0 if the read throws.
                offsetPlus = 8;
                Log.Debug(string.Format("SCTP Error: no user data transmitted in DATA chunk."));
                return new NoUserData(Binary.FromBytes32(bytes, 4, false));
            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
