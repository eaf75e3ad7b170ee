/*
 * Represents the restart with new addresses error cause, whose body is a run of address TLV
 * parameters. GetBytes appends each parameter's GetBytes and then inserts the total length.
 * ParseBytes walks the body with TlvParameter.ParseBytes until the declared length is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp {
    internal class RestartOfAnAssociationWithNewAddresses : ErrorCause {
        public TlvParameter[] Addresses { get; set; }

        public RestartOfAnAssociationWithNewAddresses(TlvParameter[] addresses) {
            CauseCode = ErrorCauseCode.RestartOfAnAssociationWithNewAddresses;
            Addresses = addresses;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(RestartOfAnAssociationWithNewAddresses cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            for (int i = 0; i < cause.Addresses.Length; i++) {
                value.AddRange(cause.Addresses[i].GetBytes());
            }
            // The length is computed after all parameters are appended. The extra 2 covers the
            // length field inserted at index 2, so two 8-byte addresses give 2 + 16 + 2 = 20.
            value.InsertRange(2, Binary.ToBytes16(value.Count + 2, false));
            return value.ToArray();
        }

        public static RestartOfAnAssociationWithNewAddresses ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int len = Binary.FromBytes16(bytes, 2, false);
                int offset = 4;
                List<TlvParameter> addresses = new List<TlvParameter>();
                // Parsing starts after the 4-byte header, and each step advances by the size the
                // parameter parser reports.
                while (offset < len) {
                    TlvParameter address = TlvParameter.ParseBytes(bytes, offset, out offsetPlus);
                    offset += offsetPlus;
                    addresses.Add(address);
                }
                // The per-parameter out value is replaced by the total offset reached, header
                // included.
                offsetPlus = offset;
                Log.Debug("SCTP Error: association restart with a new address.");
                return new RestartOfAnAssociationWithNewAddresses(addresses.ToArray());
            }
            catch (Exception) {
                Log.Warn("Could not parse RestartOfAnAssociationWithNewAddresses");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
