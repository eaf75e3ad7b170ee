/*
 * Represents the unresolvable address error cause, which wraps one address TLV parameter. GetBytes
 * writes the code, a length equal to the parameter's bytes plus 4, and the parameter itself.
 * ParseBytes parses the parameter starting at offset 4.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp {
    internal class UnresolvableAddress : ErrorCause {
        public TlvParameter Address { get; set; }

        public UnresolvableAddress(TlvParameter address) {
            CauseCode = ErrorCauseCode.UnresolvableAddress;
            Address = address;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(UnresolvableAddress cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            byte[] addr = cause.Address.GetBytes();
            // An 8-byte IPv4 parameter gives a length of 12.
            value.AddRange(Binary.ToBytes16(addr.Length + 4, false));
            value.AddRange(addr);
            return value.ToArray();
        }

        public static UnresolvableAddress ParseBytes(byte[] bytes, out int offsetPlus) {

            try {
                int offset = 4;
                UnresolvableAddress cause = new UnresolvableAddress(TlvParameter.ParseBytes(bytes, offset, out offsetPlus));
                // The parameter parser reports only its own size, and adding the 4-byte header
                // gives the cause's total.
                offsetPlus = offset + offsetPlus;
                Log.Debug("SCTP Error: unresolvable address.");
                return cause;
            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
