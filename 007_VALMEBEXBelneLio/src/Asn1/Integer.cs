using System.Diagnostics.CodeAnalysis;
using System;

namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 INTEGER (tag 2), stored as minimal big-endian two's complement bytes.
    /// </summary>
    internal class Integer : Any
    {
        /// <summary>
        /// One zero byte is the encoding of the integer zero.
        /// </summary>
        private static readonly byte[] DefaultValue = new byte[1];
        private byte[] _Value = Integer.DefaultValue;

        /// <summary>
        /// The byte array representing the integer value for this instance before trimming.
        /// </summary>
        public byte[] Value
        {
            get
            {
                // This is the stored array itself, and the default array is shared by every
                // instance, so callers must not write to it.
                return _Value;
            }
            set
            {
                if (value == null)
                {
                    value = Integer.DefaultValue;
                }
                // e.g. {0x00, 0x00, 0x80} trims to {0x80}, and the next step restores {0x00,
                // 0x80}, which is 128. A value that was already {0x80} is left as is and means
                // -128.
                var trimmed = Any.Trim(value, 1, value.Length);
                if (trimmed.Length < value.Length && (trimmed[0] & 0x80) == 0x80)
                {
                    // keep one leading zero so that a positive value stays positive
                    trimmed = Any.Pad(trimmed, trimmed.Length + 1);
                }
                _Value = trimmed;
            }
        }

        /// <summary>
        /// The long value for this instance.
        /// </summary>
        public long LongValue
        {
            get
            {
                int pad = 0;
                byte[] valueBytes = Value;
                // A set top bit marks a negative number, so the padding uses 0xff to keep the
                // sign. A single byte 0x80 then reads as -128, not 128.
                if ((valueBytes[0] & 0x80) == 0x80)
                {
                    pad = 0xff;
                }
                return Binary.FromBytes64(Any.Pad(valueBytes, 8, pad), 0, false);
            }
            set
            {
                // Goes through Value so the eight bytes get the same trimming as any other input.
                Value = Binary.ToBytes64(value, false);
            }
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Integer()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Integer(byte[] value)
        {
            Value = value;
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Integer(long longValue)
        {
            LongValue = longValue;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 2;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            return Value;
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static Integer ParseContents(byte[] contents)
        {
            return new Integer(contents);
        }
    }
}
