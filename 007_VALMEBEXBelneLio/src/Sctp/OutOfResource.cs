/*
 * Represents the header-only out of resource error cause: the code and a length of 4, with no
 * body.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class OutOfResource : ErrorCause {
        public OutOfResource() {
            CauseCode = ErrorCauseCode.OutOfResource;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(OutOfResource cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            value.AddRange(Binary.ToBytes16(4, false));
            // This debug message is logged when the cause is serialized, not when one is parsed.
            Log.Debug(string.Format(@"SCTP Error: out of resource."));
            return value.ToArray();
        }

        public static OutOfResource ParseBytes(byte[] bytes, out int offsetPlus) {
            // Parsing ignores bytes and always consumes 4.
            offsetPlus = 4;
            return new OutOfResource();
        }
    }
}
