namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// Implicit tagging replaces the inner element's tag and class but keeps its contents and its
    /// constructed flag.
    /// </summary>
    internal class Implicit<T> : Any where T : Any
    {
        /// <summary>
        /// The tag of the implicit parse.
        /// </summary>
        public int Tag { get; set; }

        /// <summary>
        /// The class of the implicit parse.
        /// </summary>
        public int Klass { get; set; }

        /// <summary>
        /// The value parsed implicitly using the tag and class.
        /// </summary>
        public T Value { get; set; }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Implicit()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public Implicit(int tag, int klass, T value)
        {
            this.Tag = tag;
            this.Klass = klass;
            this.Value = value;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            // The inner properties are read first, so isConstructed and isIndefinite come from the
            // value. Only tag and class are then overwritten.
            Value.GetProperties(out tag, out klass, out isConstructed, out isIndefinite);
            tag = Tag;
            klass = Klass;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            // Contents only, so the inner tag never appears in the output.
            return Value.GetContents();
        }

        /// <summary>
        /// Returns null for a null value. The class is always context-specific.
        /// </summary>
        public static Implicit<X> Wrap<X>(int tag, X value) where X : Any
        {
            if (value == null)
            {
                return null;
            }
            return new Implicit<X>(tag, Class.ContextSpecific, value);
        }
    }
}
