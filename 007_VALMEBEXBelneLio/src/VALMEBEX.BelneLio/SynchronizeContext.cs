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
            MasterSynchronizers = masterSynchronizers ?? new ISynchronizer[0];
        }

        /// <summary>
        /// Makes the master synchronizers masters of the given slaves and activates the slaves.
        /// </summary>
        /// <param name="slaves">The slave synchronizers.</param>
        public void AddSlaves(ISynchronizer[] slaves)
        {
            if (slaves == null || slaves.Length == 0)
            {
                return;
            }
            foreach (var slave in slaves)
            {
                slave.Activate(false, null);
            }
            foreach (var master in MasterSynchronizers)
            {
                var all = new System.Collections.Generic.List<ISynchronizer>(master.Slaves ?? new ISynchronizer[0]);
                foreach (var slave in slaves)
                {
                    if (!all.Contains(slave))
                    {
                        all.Add(slave);
                    }
                }
                master.Activate(true, all.ToArray());
            }
        }
    }
}
