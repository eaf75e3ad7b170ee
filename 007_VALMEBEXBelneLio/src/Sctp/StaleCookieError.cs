/*
 * Represents the stale cookie error cause, a fixed 8-byte cause whose body is a 32-bit measure of
 * staleness at offset 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class StaleCookieError : ErrorCause {
        public long MeasureOfStaleness { get; set; }

        /// <summary>
        /// A null staleTime is stored as 0. The debug message is logged on every construction,
        /// whether the cause is parsed or built to send.
        /// </summary>
        public StaleCookieError(long? staleTime) {
            CauseCode = ErrorCauseCode.StaleCookieError;
            MeasureOfStaleness = staleTime.GetValueOrDefault();
            Log.Debug(string.Format(@"SCTP Error: stale cookie by {0}", staleTime.ToString()));
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(StaleCookieError cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            value.AddRange(Binary.ToBytes16(8, false));
            value.AddRange(Binary.ToBytes32(cause.MeasureOfStaleness, false));
            return value.ToArray();
        }

        public static StaleCookieError ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                // offsetPlus is fixed at 8 and reset to 0 if the read throws.
                offsetPlus = 8;
                return new StaleCookieError(Binary.FromBytes32(bytes, 4, false));
            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
