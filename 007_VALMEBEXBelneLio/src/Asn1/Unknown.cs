namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// An ASN.1 element of a type this library does not model (a context-specific tag, for example), kept as raw contents.
    /// </summary>
    internal class Unknown : Any
    {
        public int Tag { get; set; }

        public int Klass { get; set; }

        public bool IsConstructed { get; set; }

        public bool IsIndefinite { get; set; }

        public byte[] Contents { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Unknown()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Unknown(int tag, int klass, bool isConstructed, bool isIndefinite, byte[] contents)
        {
            Tag = tag;
            Klass = klass;
            IsConstructed = isConstructed;
            IsIndefinite = isIndefinite;
            Contents = contents;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            // The stored identifier is returned unchanged, so re-encoding reproduces the tag,
            // class and form exactly as parsed.
            tag = Tag;
            klass = Klass;
            isConstructed = IsConstructed;
            isIndefinite = IsIndefinite;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // Null contents serialize as zero-length contents.
            return Contents ?? new byte[0];
        }

        /// <summary>
        /// Returns an instance holding the given identifier and contents.
        /// </summary>
        public static Unknown ParseContents(int tag, int klass, bool isConstructed, bool isIndefinite, byte[] contents)
        {
            // The contents are kept as raw bytes and are not parsed.
            return new Unknown(tag, klass, isConstructed, isIndefinite, contents);
        }

        /// <summary>
        /// Unwraps an explicitly tagged element: returns the inner element and its tag. For anything else the tag is -1
        /// and the element is returned as is.
        /// </summary>
        public static Any Unwrap(Any any, out int tag)
        {
            var unknown = any as Unknown;
            // Universal-class elements and modelled types are not wrappers. Tag -1 tells the
            // caller that nothing was unwrapped.
            if (unknown == null || unknown.Klass == Class.Universal)
            {
                tag = -1;
                return any;
            }
            tag = unknown.Tag;
            // A primitive or empty element has no inner element to parse, so it comes back itself,
            // with its tag still reported.
            if (!unknown.IsConstructed || unknown.Contents == null || unknown.Contents.Length == 0)
            {
                return unknown;
            }
            // The contents of a constructed element are parsed as the inner element.
            return Any.ParseBytes(unknown.Contents);
        }
    }
}
