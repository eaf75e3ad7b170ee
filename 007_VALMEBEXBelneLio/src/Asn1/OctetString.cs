namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// The octets are stored as a hex string. ValueBytes and the encoded contents are converted
    /// from it on each access.
    /// </summary>
    internal class OctetString : Any
    {
        /// <summary>
        /// A null assigned to Value becomes this, so GetContents always has a string to convert.
        /// </summary>
        private static string DefaultValue = "";
        private string _Value;

        /// <summary>
        /// The hex string of ASCII characters representing the octets stored in this instance.
        /// </summary>
        public string Value
        {
            get
            {
                return _Value != null ? _Value : OctetString.DefaultValue;
            }
            set
            {
                _Value = value != null ? value : OctetString.DefaultValue;
            }
        }

        /// <summary>
        /// The byte collection representing the octets stored in this instance.
        /// </summary>
        public byte[] ValueBytes
        {
            get
            {
                return BitAssistant.GetHexBytes(Value);
            }
            set
            {
                this.Value = BitAssistant.GetHexString(value);
            }
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public OctetString()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public OctetString(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public OctetString(byte[] valueBytes)
        {
            ValueBytes = valueBytes;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 4;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // Contents are the raw octets, with no count or padding byte as BitString adds.
            return BitAssistant.GetHexBytes(Value);
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static OctetString ParseContents(byte[] contents)
        {
            // Any byte array, including an empty one, is accepted and stored as hex.
            return new OctetString(BitAssistant.GetHexString(contents));
        }
    }
}
