namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a mutable unit.
    /// </summary>
    /// <typeparam name="T">The type of the item.</typeparam>
    public class MutableUnit<T>
    {
        /// <summary>
        /// The item.
        /// </summary>
        /// <value>The item.</value>
        public T Item { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MutableUnit{T}"/> class.
        /// </summary>
        /// <param name="item">The item.</param>
        public MutableUnit(T item)
        {
            // Item can be reassigned later. Equality is by reference because Equals is not
            // overridden.
            Item = item;
        }
    }
}
