namespace VALMEBEX.BelneLio.Asn1
{
    internal class BitString : Any
    {
        /// <summary>
        /// A null assigned to Value is replaced with this, so Value and ValueBytes never work on
        /// null.
        /// </summary>
        private static string DefaultValue = "";
        private string _Value;

        /// <summary>
        /// The string of ASCII characters representing the bits stored in this instance.
        /// </summary>
        public string Value
        {
            get
            {
                return _Value != null ? _Value : BitString.DefaultValue;
            }
            set
            {
                _Value = value != null ? value : BitString.DefaultValue;
            }
        }

        /// <summary>
        /// The byte collection representing the bits stored in this instance.
        /// </summary>
        public byte[] ValueBytes
        {
            get
            {
                // The string form is the only stored state, so this converts on every read.
                return Binary.BitStringToBytes(Value);
            }
            set
            {
                this.Value = Binary.BytesToBitString(value);
            }
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public BitString()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public BitString(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public BitString(byte[] valueBytes)
        {
            ValueBytes = valueBytes;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 3;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // In BER the first content byte of a BIT STRING gives the number of unused bits in the
            // last byte. Here it is the count reported by the conversion.
            int badBits = 0;
            var valueBytes = Binary.BitStringToBytes(Value, out badBits);

            // result holds the badBits value and the actual value bytes
            var result = new byte[1 + valueBytes.Length];
            result[0] = (byte)badBits;
            BitAssistant.Copy(valueBytes, 0, result, 1, valueBytes.Length);

            return result;
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static BitString ParseContents(byte[] contents)
        {
            // Empty contents lack the unused-bit count byte, so they are rejected.
            if (contents.Length < 1)
            {
                return null;
            }
            var badBits = (int)contents[0];
            return new BitString(Binary.BytesToBitString(contents, 1, contents.Length - 1, badBits));
        }
    }
}
