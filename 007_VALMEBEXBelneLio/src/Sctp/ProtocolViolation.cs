/*
 * Represents the protocol violation error cause, which may carry extra info bytes after its 4-byte
 * header. GetBytes writes the code and info and then inserts the length field. ParseBytes reads
 * the length, copies any info, and logs it decoded as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp {
    internal class ProtocolViolation : ErrorCause {
        public byte[] AdditionalInfo { get; set; }

        public ProtocolViolation(byte[] additionalInfo) {
            CauseCode = ErrorCauseCode.ProtocolViolation;
            AdditionalInfo = additionalInfo;
        }

        /// <summary>
        /// Builds a cause with no info. AdditionalInfo stays null, so only the header is written.
        /// </summary>
        public ProtocolViolation() {
            CauseCode = ErrorCauseCode.ProtocolViolation;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(ProtocolViolation cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            if (cause.AdditionalInfo != null) {
                value.AddRange(cause.AdditionalInfo);
            }
            // Count here is the code plus the info, and the extra 2 covers the length field being
            // inserted at index 2. For example, 6 info bytes give Count 8 and a length of 10.
            value.InsertRange(2, Binary.ToBytes16(value.Count + 2, false));
            return value.ToArray();
        }

        public static ProtocolViolation ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int len = Binary.FromBytes16(bytes, 2, false);
                byte[] additionalInfo = null;
                string text = "";
                if (len > 4) {
                    additionalInfo = new byte[len - 4];
                    BitAssistant.Copy(bytes, 4, additionalInfo, 0, additionalInfo.Length);
                    try {
                        // Decoding is only for the log message. A failure leaves text empty, and
                        // the raw bytes are still kept.
                        text = System.Text.Encoding.UTF8.GetString(additionalInfo);
                    }
                    catch (Exception) {
                    }
                }
                Log.Debug(string.Format("SCTP Error: SCTP protocol violation. {0}", text));
                // offsetPlus is the declared length with no padding added.
                offsetPlus = len;
                return new ProtocolViolation(additionalInfo);
            }
            catch (Exception) {
                Log.Warn("Could not parse ProtocolViolation");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
