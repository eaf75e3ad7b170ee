/*
 * Holds a SOFTWARE attribute as a string of at most 127 characters, written as UTF-8 and parsed
 * back with whitespace and trailing NUL padding removed.
 */
using System;

namespace VALMEBEX.BelneLio.Stun {
    // https://tools.ietf.org/html/rfc3489#section-11.2.12
    // https://tools.ietf.org/html/draft-ietf-behave-rfc3489bis

    public class SoftwareAttribute : Attribute {
        private string _Value;
        public string Value {
            get {
                return _Value;
            }
            set {
                // Counts characters rather than UTF-8 bytes. Setting null fails at the Length
                // access.
                if (value.Length > 127) {
                    throw new Exception("value must have fewer than 128 characters.");
                }
                _Value = value;
            }
        }

        public override int TypeValue {
            get {
                return Attribute.SoftwareType;
            }
        }

        private SoftwareAttribute() {
        }

        public SoftwareAttribute(string value) {
            Value = value;
        }

        public static SoftwareAttribute ReadValueFrom(DataBuffer buffer, int offset, int length) {
            // Offset is relative to the DataBuffer's start, because the decode reads buffer.Data
            // from buffer.Index. Trim leaves NULs in place, so the loop strips trailing ones:
            // "agent 1\0" becomes "agent 1". The result goes through the setter, so a decoded
            // value over 127 characters throws.
            var str = Utf8.Decode(buffer.Data, buffer.Index + offset, length).Trim();
            while (str.EndsWith("\0", StringComparison.Ordinal)) {
                str = str.Substring(0, str.Length - 1);
            }

            return new SoftwareAttribute() {
                Value = str
            };
        }

        protected override int GetValueLength() {
            // Uses the UTF-8 byte count, which WriteValueTo must match byte for byte.
            return Utf8.GetByteCount(Value);
        }

        protected override void WriteValueTo(DataBuffer buffer, int offset) {
            buffer.WriteBytes(Utf8.Encode(Value), offset);
        }

        public override string ToString() {
            return string.Format("SOFTWARE {0}", Value);
        }
    }
}
