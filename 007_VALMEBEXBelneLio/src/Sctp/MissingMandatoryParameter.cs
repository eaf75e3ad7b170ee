/*
 * Represents the missing mandatory parameter error cause, which lists the parameter types a peer
 * left out. The body is a 32-bit count at offset 4 followed by one 16-bit type per entry from
 * offset 8. GetBytes builds that layout, and ParseBytes reads it back and logs the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp {
    internal class MissingMandatoryParameter : ErrorCause {
        public int[] MissingParameters { get; set; }

        public MissingMandatoryParameter(int[] missingParameters) {
            CauseCode = ErrorCauseCode.MissingMandatoryParameter;
            MissingParameters = missingParameters;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(MissingMandatoryParameter cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            int count = cause.MissingParameters.Length;
            // The length is header, count and entries: 3 missing types give 8 + 6 = 14, before
            // Chunk.AddPadding.
            value.AddRange(Binary.ToBytes16(8 + 2 * count, false));
            value.AddRange(Binary.ToBytes32(count, false));
            for (int i = 0; i < count; i++) {
                value.AddRange(Binary.ToBytes16(cause.MissingParameters[i], false));
            }
            Chunk.AddPadding(value);
            return value.ToArray();
        }

        public static MissingMandatoryParameter ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                // The count alone sets how many entries are read. The length field is used only to
                // compute offsetPlus.
                int count = (int)Binary.FromBytes32(bytes, 4, false);
                int[] temp = new int[count];
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                for (int i = 0; i < count; i++) {
                    temp[i] = Binary.FromBytes16(bytes, 8 + i * 2, false);
                    sb.Append(temp[i].ToString());
                    // A separator goes between entries only, so the types 2, 5 log as "2, 5".
                    if (i < count - 1) {
                        sb.Append(", ");
                    }
                }
                Log.Debug("SCTP Error: missing mandatory parameters " + sb.ToString());
                int length = Binary.FromBytes16(bytes, 2, false);
                // offsetPlus is the declared length plus the padding bytes.
                offsetPlus = length + Chunk.CalculatePaddingBytes(length);
                return new MissingMandatoryParameter(temp);

            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
        }
    }
}
