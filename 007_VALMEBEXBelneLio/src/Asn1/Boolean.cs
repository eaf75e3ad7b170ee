using System;

namespace VALMEBEX.BelneLio.Asn1
{
    internal class Boolean : Any
    {
        /// <summary>
        /// The value of this instance.
        /// </summary>
        public bool Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Boolean()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Boolean(bool value)
        {
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 1;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // TRUE is written as 0xFF, the only form DER allows, and FALSE as 0x00.
            return new byte[] { BitAssistant.CastByte(Value ? 0xff : 0x00) };
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static Boolean ParseContents(byte[] contents)
        {
            // A BOOLEAN has exactly one content byte, so any other length is rejected.
            if (contents.Length != 1)
            {
                return null;
            }
            // Any nonzero byte reads as true, so 0x01 and 0xFF both parse to true.
            return new Boolean(!(contents[0] == BitAssistant.CastByte(0x00)));
        }
    }
}
