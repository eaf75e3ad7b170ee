namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents an immutable triple (ie, intended to store three related data items).
    /// </summary>
    /// <typeparam name="T1">The type of the first item.</typeparam>
    /// <typeparam name="T2">The type of the second item.</typeparam>
    /// <typeparam name="T3">The type of the third item.</typeparam>
    public class Triple<T1, T2, T3>
    {
        /// <summary>
        /// The first item.
        /// </summary>
        /// <value>
        /// The first item.
        /// </value>
        public T1 Item1
        {
            get;
            private set;
        }

        /// <summary>
        /// The second item.
        /// </summary>
        /// <value>
        /// The second item.
        /// </value>
        public T2 Item2
        {
            get;
            private set;
        }

        /// <summary>
        /// The third item.
        /// </summary>
        /// <value>
        /// The third item.
        /// </value>
        public T3 Item3
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Triple{T1, T2, T3}" /> class.
        /// </summary>
        /// <param name="item1">The first item.</param>
        /// <param name="item2">The second item.</param>
        /// <param name="item3">The third item.</param>
        public Triple(T1 item1, T2 item2, T3 item3)
        {
            // Items are set only here. Equals and GetHashCode are not overridden, unlike Pair, so
            // triples holding equal items are still distinct under Equals and as dictionary keys.
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
        }
    }
}
