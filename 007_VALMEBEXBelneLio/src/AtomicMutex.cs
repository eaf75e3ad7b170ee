namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// [Experimental] Represents an atomic mutex (active when locked). All operations are atomic.
    /// </summary>
    public class AtomicMutex
    {
        /// <summary>
        /// 0 means unlocked and 1 means locked; no other value is ever stored.
        /// </summary>
        private AtomicInteger _lock;

        /// <summary>
        /// Gets whether the mutex is locked.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if the mutex is locked; otherwise, <c>false</c>.
        /// </returns>
        public bool IsLocked
        {
            get { return _lock.Value == 1; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AtomicMutex" /> class.
        /// </summary>
        public AtomicMutex()
        {
            _lock = new AtomicInteger(0);
        }

        /// <summary>
        /// Tries to lock the mutex.
        /// </summary>
        /// <returns></returns>
        public bool TryLock()
        {
            // Never blocks. Only the caller whose swap moved 0 to 1 gets true; others must retry
            // or give up.
            return _lock.CompareAndSwap(0, 1) == 0;
        }

        /// <summary>
        /// Releases the mutex.
        /// </summary>
        public void Release()
        {
            // No owner is recorded, so this clears the lock whoever calls it. On an unlocked mutex
            // it does nothing.
            _lock.CompareAndSwap(1, 0);
        }
    }
}
