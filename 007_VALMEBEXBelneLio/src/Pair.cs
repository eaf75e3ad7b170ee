using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents an immutable pair (ie, intended to store two related data items).
    /// </summary>
    /// <typeparam name="T1">The type of the first item.</typeparam>
    /// <typeparam name="T2">The type of the second item.</typeparam>
    public class Pair<T1, T2>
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
        /// Initializes a new instance of the <see cref="Pair{T1, T2}" /> class.
        /// </summary>
        /// <param name="item1">The first item.</param>
        /// <param name="item2">The second item.</param>
        public Pair(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object" />.
        /// </returns>
        public override int GetHashCode()
        {
            // The hash is the sum of the item hashes, with null counting as 0. For example, hashes
            // 3 and 5 give 8. Swapping the items gives the same hash, and Equals still tells the
            // two apart. The sum wraps on overflow in the default unchecked context.
            return (Item1 == null ? 0 : Item1.GetHashCode()) + (Item2 == null ? 0 : Item2.GetHashCode());
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            var pair = obj as Pair<T1, T2>;

            // A null item matches only null; otherwise the other pair's item Equals is called. A
            // different Pair instantiation, or null, fails the cast and yields false.
            return pair != null
                && (pair.Item1 != null ? pair.Item1.Equals(Item1) : Item1 == null)
                && (pair.Item2 != null ? pair.Item2.Equals(Item2) : Item2 == null);
        }
    }
}
