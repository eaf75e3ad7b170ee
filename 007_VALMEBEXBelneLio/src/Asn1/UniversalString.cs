namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 UniversalString (tag 28): big-endian UCS-4.
    /// </summary>
    internal class UniversalString : Any
    {
        /// <summary>
        /// The string value that this instance represents.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public UniversalString()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public UniversalString(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 28;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // Big-endian without a byte order mark, four bytes per code point. A surrogate pair
            // becomes one four-byte code point. Null encodes as empty contents.
            return new System.Text.UTF32Encoding(true, false).GetBytes(Value ?? string.Empty);
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static UniversalString ParseContents(byte[] contents)
        {
            // Invalid code points, or a length that is not a multiple of four, decode to
            // replacement characters rather than throwing, since the encoding is built with error
            // throwing off.
            return new UniversalString(new System.Text.UTF32Encoding(true, false).GetString(contents, 0, contents.Length));
        }
    }
}
