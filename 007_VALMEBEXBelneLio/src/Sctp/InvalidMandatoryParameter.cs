/*
 * Represents the header-only invalid mandatory parameter error cause: just the code and a length
 * of 4, with no body.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class InvalidMandatoryParameter : ErrorCause {

        public InvalidMandatoryParameter() {
            CauseCode = ErrorCauseCode.InvalidMandatoryParameter;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(InvalidMandatoryParameter cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            // The length of 4 counts only the code and length fields.
            value.AddRange(Binary.ToBytes16(4, false));
            return value.ToArray();
        }

        /// <summary>
        /// Ignores bytes. It always logs and reports 4 bytes consumed, so it never returns null.
        /// </summary>
        public static InvalidMandatoryParameter ParseBytes(byte[] bytes, out int offsetPlus) {
            offsetPlus = 4;
            Log.Debug("SCTP Error: invalid mandatory parameter.");
            return new InvalidMandatoryParameter();
        }
    }
}
