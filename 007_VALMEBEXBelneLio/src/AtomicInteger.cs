using System.Diagnostics;
using System.Threading;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a class which provides atomic operations on an integer (e.g. Interlocked on Windows, __sync_* on Linux).
    /// </summary>
    [DebuggerDisplay("{_value}")]
    public class AtomicInteger
    {
        /// <summary>
        /// Value reads this field directly, not through Interlocked. A 32-bit read cannot tear, but
        /// it carries no fence, so a reader may see a value that is not the latest one.
        /// </summary>
        private int _value;

        /// <summary>
        /// Current value.
        /// </summary>
        public int Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AtomicInteger"/> class.
        /// </summary>
        /// <param name="initialValue">Initial value.</param>
        public AtomicInteger(int initialValue)
        {
            _value = initialValue;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AtomicInteger"/> class.
        /// </summary>
        public AtomicInteger() : this(0)
        {
        }

        /// <summary>
        /// Compares the current value of the AtomicInteger with a specified value and,
        /// based on the result of the comparison, either replaces the AtomicInteger with
        /// a new value or does nothing.
        /// </summary>
        /// <param name="expected">The value to compare with the current value of this instance.</param>
        /// <param name="newValue">The value that replaces the current value of this instance if the comparison results in equality.</param>
        /// <returns>The contents of the location pointed to by this instance immediately before the operation.</returns>
        public int CompareAndSwap(int expected, int newValue)
        {
            // Interlocked takes (location, value, comparand), so newValue comes before expected
            // here. The swap happened only if the returned value equals expected.
            return Interlocked.CompareExchange(ref _value, newValue, expected);
        }

        /// <summary>
        /// Atomically adds the specified value to the current instance and stores the result in the current instance.
        /// </summary>
        /// <param name="delta">The value to be added.</param>
        /// <returns>The new value of the current instance</returns>
        public int Add(int delta)
        {
            // Interlocked.Add wraps on overflow instead of throwing. For example, int.MaxValue + 1
            // yields int.MinValue.
            return Interlocked.Add(ref _value, delta);
        }

        /// <summary>
        /// Atomically subtracts the specified value to the current instance and stores the result in the current instance.
        /// </summary>
        /// <param name="delta">The value to be subtracted.</param>
        /// <returns>The new value of the current instance.</returns>
        public int Subtract(int delta)
        {
            // Implemented as adding the negated delta, with the same wrap-around as Add.
            return Interlocked.Add(ref _value, -delta);
        }

        /// <summary>
        /// Atomically increments the value of the current instance by 1, and stores the result.
        /// </summary>
        /// <returns>The incremented value of the current instance.</returns>
        public int Increment()
        {
            // Wraps from int.MaxValue to int.MinValue without throwing.
            return Interlocked.Increment(ref _value);
        }

        /// <summary>
        /// Atomically decrements the value of the current instance by 1, and stores the result.
        /// </summary>
        /// <returns>The decremented value of the current instance.</returns>
        public int Decrement()
        {
            // Wraps from int.MinValue to int.MaxValue without throwing.
            return Interlocked.Decrement(ref _value);
        }
    }
}
