namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a mutable pair (ie, intended to store two related data items).
    /// </summary>
    /// <typeparam name="T1">The type of the first item.</typeparam>
    /// <typeparam name="T2">The type of the second item.</typeparam>
    public class MutablePair<T1, T2>
    {
        /// <summary>
        /// Both items can be reassigned after construction. Equals and GetHashCode are not
        /// overridden, so two pairs are equal only if they are the same instance.
        /// </summary>
        public T1 Item1
        {
            get;
            set;
        }

        public T2 Item2
        {
            get;
            set;
        }

        public MutablePair(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}
