/*
 * Represents the user initiated abort error cause, which may carry an upper-layer reason as raw
 * bytes after its 4-byte header. GetBytes writes the code and the reason and then inserts the
 * length. ParseBytes copies any reason bytes found beyond the header.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Sctp {
    internal class UserInitiatedAbort : ErrorCause {
        public byte[] UpperLayerAbortReason { get; set; }

        public UserInitiatedAbort(byte[] abortReason) {
            CauseCode = ErrorCauseCode.UserInitiatedAbort;
            UpperLayerAbortReason = abortReason;
        }

        /// <summary>
        /// Leaves the reason null, so only the 4-byte header is written.
        /// </summary>
        public UserInitiatedAbort() {
            CauseCode = ErrorCauseCode.UserInitiatedAbort;
        }

        public override byte[] GetBytes() {
            return GetBytes(this);
        }

        public static byte[] GetBytes(UserInitiatedAbort cause) {
            ByteCollection value = new ByteCollection();
            value.AddRange(Binary.ToBytes16(cause.CauseCode, false));
            if (cause.UpperLayerAbortReason != null) {
                value.AddRange(cause.UpperLayerAbortReason);
            }
            // The length is computed after the reason is added, and the extra 2 covers the
            // inserted length field, so a 5-byte reason gives a length of 9.
            value.InsertRange(2, Binary.ToBytes16(value.Count + 2, false));
            return value.ToArray();
        }

        public static UserInitiatedAbort ParseBytes(byte[] bytes, out int offsetPlus) {
            try {
                int len = Binary.FromBytes16(bytes, 2, false);
                byte[] abortReason = null;
                Log.Debug("SCTP Error: user initiated abort");
                // A length of 4 or less means no reason follows, and the reason stays null.
                if (len > 4) {
                    abortReason = new byte[len - 4];
                    BitAssistant.Copy(bytes, 4, abortReason, 0, abortReason.Length);
                }
                // offsetPlus is the declared length with no padding added.
                offsetPlus = len;
                return new UserInitiatedAbort(abortReason);
            }
            catch (Exception) {
                Log.Warn("Could not parse User initiated abort");
                offsetPlus = 0;
                return null;
            }
        }
    }
}
