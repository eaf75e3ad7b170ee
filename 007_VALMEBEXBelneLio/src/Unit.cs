namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents an immutable unit.
    /// </summary>
    /// <typeparam name="T">The type of the item.</typeparam>
    public class Unit<T>
    {
        /// <summary>
        /// The item.
        /// </summary>
        /// <value>The item.</value>
        public T Item { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Unit{T}"/> class.
        /// </summary>
        /// <param name="item">The item.</param>
        public Unit(T item)
        {
            // Item is set only here. Equality stays reference-based because Equals is not
            // overridden.
            Item = item;
        }
    }
}
