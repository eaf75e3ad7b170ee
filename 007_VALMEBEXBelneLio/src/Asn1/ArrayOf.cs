namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// Base for homogeneous collections such as SequenceOf, where every element is a T.
    /// </summary>
    internal abstract class ArrayOf<T> : Any where T : Any
    {
        /// <summary>
        /// The values that this array instance represents.
        /// </summary>
        public T[] Values { get; set; }
    }
}
