namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 UTF8String (tag 12).
    /// </summary>
    internal class Utf8String : Any
    {
        /// <summary>
        /// The string value that this instance represents.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Utf8String()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Utf8String(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            // UTF8String is a primitive universal type.
            tag = 12;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // Null encodes as zero-length contents.
            return Utf8.Encode(Value ?? string.Empty);
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static Utf8String ParseContents(byte[] contents)
        {
            // The whole contents buffer is decoded. An empty buffer gives an empty string, so a
            // null Value does not survive a round trip.
            return new Utf8String(Utf8.Decode(contents, 0, contents.Length));
        }
    }
}
