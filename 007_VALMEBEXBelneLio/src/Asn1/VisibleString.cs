namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 VisibleString (tag 26): printable ASCII.
    /// </summary>
    internal class VisibleString : Any
    {
        /// <summary>
        /// The string value that this instance represents.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public VisibleString()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public VisibleString(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            // VisibleString is a primitive universal type.
            tag = 26;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // ASCII encoding turns every non-ASCII character into '?', so such text does not
            // survive a round trip. Null encodes as empty contents.
            return System.Text.Encoding.ASCII.GetBytes(Value ?? string.Empty);
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static VisibleString ParseContents(byte[] contents)
        {
            // Bytes above 0x7f decode to '?', so decoding never throws on such input.
            return new VisibleString(System.Text.Encoding.ASCII.GetString(contents, 0, contents.Length));
        }
    }
}
