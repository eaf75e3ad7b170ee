namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// What a master stream shares with the streams it synchronizes: its synchronizers, which slave
    /// synchronizers join.
    /// </summary>
    public class SynchronizeContext
    {
        /// <summary>
        /// Gets the synchronizers of the master stream.
        /// </summary>
        public ISynchronizer[] MasterSynchronizers { get; private set; }

        /// <summary>
        /// Creates a context.
        /// </summary>
        /// <param name="masterSynchronizers">The synchronizers of the master stream.</param>
        public SynchronizeContext(ISynchronizer[] masterSynchronizers)
        {
            // A null becomes an empty array, so callers can enumerate MasterSynchronizers without
            // a null check.
            MasterSynchronizers = masterSynchronizers ?? new ISynchronizer[0];
        }
    }
}
