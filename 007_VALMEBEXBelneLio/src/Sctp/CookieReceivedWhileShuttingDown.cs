/*
 * Represents an error cause that carries only its code and a fixed length of 4, with no body.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class CookieReceivedWhileShuttingDown : ErrorCause {
        public CookieReceivedWhileShuttingDown() {
            CauseCode = ErrorCauseCode.CookieReceivedWhileShuttingDown;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(CookieReceivedWhileShuttingDown cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            // The length of 4 counts only the code and length fields themselves.
            value.AddRange(Binary.ToBytes16(4, false));
            return value.ToArray();
        }

        /// <summary>
        /// Reads nothing from bytes. It always logs and reports 4 bytes consumed, the header alone.
        /// </summary>
        public static CookieReceivedWhileShuttingDown ParseBytes(byte[] bytes, out int offsetPlus) {
            Log.Debug("SCTP Error: Cookie received while shutting down.");
            offsetPlus = 4;
            return new CookieReceivedWhileShuttingDown();
        }
    }
}
