namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Transport options.
    /// </summary>
    internal class TransportOptions
    {
        /// <summary>
        /// Gets the keep alive policy.
        /// </summary>
        public KeepAlivePolicy KeepAlivePolicy { get; private set; }

        /// <summary>
        /// Gets the dead stream timeout.
        /// </summary>
        public int DeadStreamTimeout { get; private set; }

        /// <summary>
        /// Gets the keep alive interval.
        /// </summary>
        public int KeepAliveInterval { get; private set; }

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public TransportOptions(KeepAlivePolicy keepAlivePolicy, int deadStreamTimeout, int keepAliveInterval)
        {
            // Values are stored as given, with no range checks.
            KeepAlivePolicy = keepAlivePolicy;
            DeadStreamTimeout = deadStreamTimeout;
            KeepAliveInterval = keepAliveInterval;
        }
    }
}
