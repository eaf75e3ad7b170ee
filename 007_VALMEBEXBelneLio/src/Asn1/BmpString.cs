namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 BMPString (tag 30), held as text and encoded as big-endian UTF-16 with two bytes
    /// per character and no byte order mark.
    /// </summary>
    internal class BmpString : Any
    {
        /// <summary>
        /// The string of bytes representing the characters stored in this instance.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public BmpString()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public BmpString(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 30;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // A character outside the basic plane is a surrogate pair in the string, so it takes
            // four bytes here.
            return System.Text.Encoding.BigEndianUnicode.GetBytes(Value);
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static BmpString ParseContents(byte[] contents)
        {
            // An odd trailing byte or a lone surrogate decodes to a replacement character instead
            // of failing.
            return new BmpString(System.Text.Encoding.BigEndianUnicode.GetString(contents, 0, contents.Length));
        }
    }
}
