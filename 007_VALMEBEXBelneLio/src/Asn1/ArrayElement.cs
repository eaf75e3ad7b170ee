using System;

namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// Represents the element of a SEQUENCE, SEQUENCE OF, SET or SET OF.
    /// </summary>
    internal class ArrayElement
    {
        /// <summary>
        /// Whether or not this element is optional.
        /// </summary>
        public bool Optional { get; set; }

        /// <summary>
        /// The default value of this element. May be null.
        /// </summary>
        public byte[] Default { get; set; }

        /// <summary>
        /// The type of entity that this element represents. Since the element is optional, this may be null.
        /// </summary>
        public System.Type Type { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public ArrayElement(System.Type type)
            : this(type, null, false)
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public ArrayElement(System.Type type, byte[] defaultt)
            : this(type, defaultt, false)
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public ArrayElement(System.Type type, byte[] defaultt, bool optional)
        {
            // Type may be null for an optional element, and Default stays null unless one is
            // given. The two shorter constructors always leave Optional false.
            Type = type;
            Optional = optional;
            Default = defaultt;
        }
    }
}
