namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// Explicit tagging nests the inner element's full encoding, with its own tag and length,
    /// inside a new tag.
    /// </summary>
    internal class Explicit<T> : Any where T : Any
    {
        /// <summary>
        /// The tag of the explicit parse.
        /// </summary>
        public int Tag { get; set; }

        /// <summary>
        /// The class of the explicit parse.
        /// </summary>
        public int Klass { get; set; }

        /// <summary>
        /// The value parsed explicitly using the tag and class.
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Explicit()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Explicit(int tag, int klass, T value)
        {
            Tag = tag;
            Klass = klass;
            Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = Tag;
            klass = Klass;
            // Always constructed, because the contents are a complete nested encoding.
            isConstructed = true;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // GetBytes rather than GetContents, so the inner tag and length are kept.
            return Value.GetBytes();
        }

        /// <summary>
        /// Returns null for a null value, so optional fields can be wrapped without a check. The
        /// class is always context-specific.
        /// </summary>
        public static Explicit<X> Wrap<X>(int tag, X value) where X : Any
        {
            if (value == null)
            {
                return null;
            }
            return new Explicit<X>(tag, Class.ContextSpecific, value);
        }
    }
}
