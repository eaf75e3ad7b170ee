namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// Encoding and parsing both use UTF-8. ParseContents accepts any byte array, including an
    /// empty one, and never returns null.
    /// </summary>
    internal class PrintableString : Any
    {
        /// <summary>
        /// The string of bytes representing the characters stored in this instance.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public PrintableString()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public PrintableString(string value)
        {
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            // Universal tag 19 identifies PrintableString.
            tag = 19;
            klass = Class.Universal;
            isConstructed = false;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            return Utf8.Encode(Value);
        }

        /// <summary>
        /// Parses the given bytes and returns an instance with the userdata populated. Returns null if the given bytes are invalid.
        /// </summary>
        public static PrintableString ParseContents(byte[] contents)
        {
            return new PrintableString(Utf8.Decode(contents, 0, contents.Length));
        }
    }
}
