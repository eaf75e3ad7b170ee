namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// Represents the element of a SEQUENCE, SEQUENCE OF, SET or SET OF.
    /// </summary>
    internal class SequenceElement
    {
        /// <summary>
        /// The entity for this element.
        /// </summary>
        public Any Value { get; set; }

        /// <summary>
        /// Whether or not this element is optional.
        /// </summary>
        public bool Optional { get; set; }

        /// <summary>
        /// The default value of this element. May be null.
        /// </summary>
        public byte[] Default { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public SequenceElement(Any value)
            : this(value, null, false)
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public SequenceElement(Any value, byte[] defaultt)
            : this(value, defaultt, false)
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public SequenceElement(Any value, byte[] defaultt, bool optional)
        {
            // Value holds the element itself, unlike ArrayElement, which holds only a type. The
            // shorter constructors leave Optional false and Default null.
            Value = value;
            Optional = optional;
            Default = defaultt;
        }
    }
}
