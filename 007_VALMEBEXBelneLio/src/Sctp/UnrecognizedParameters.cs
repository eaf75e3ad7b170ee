/*
 * Represents the unrecognized parameters error cause, which carries one or more TLV parameters the
 * peer did not understand. GetBytes appends each parameter's bytes and then inserts the length.
 * ParseBytes walks the TLVs from offset 4 until the declared length, logging each type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp {
    internal class UnrecognizedParameters : ErrorCause {
        public TlvParameter[] Parameters { get; set; }

        public UnrecognizedParameters(TlvParameter[] parameters) {
            CauseCode = ErrorCauseCode.UnrecognizedParameters;
            Parameters = parameters;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(UnrecognizedParameters cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            for (int i = 0; i < cause.Parameters.Length; i++) {
                value.AddRange(cause.Parameters[i].GetBytes());
            }
            // The extra 2 covers the length field itself, inserted at index 2 after the code, so
            // one 8-byte parameter gives a length of 12.
            value.InsertRange(2, Binary.ToBytes16(value.Count + 2, false));
            return value.ToArray();
        }

        public static UnrecognizedParameters ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int len = Binary.FromBytes16(bytes, 2, false);
                int offset = 4;
                List<TlvParameter> parameters = new List<TlvParameter>();
                // Each step advances by the size the parameter parser reports.
                while (offset < len) {
                    TlvParameter p = TlvParameter.ParseBytes(bytes, offset, out offsetPlus);
                    Log.Debug(string.Format(@"SCTP Error: unrecognized parameter {0}", p.Type.ToString()));
                    offset += offsetPlus;
                    parameters.Add(p);
                }
                // The final offset, header included, replaces the last per-parameter value as
                // offsetPlus.
                offsetPlus = offset;
                return new UnrecognizedParameters(parameters.ToArray());
            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
