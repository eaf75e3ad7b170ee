using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Passed to SendMessageArgs.OnFailure. Every property is filled by the library, since the
    /// setters are internal.
    /// </summary>
    internal class SendRequestFailureArgs
    {
        public string CandidatePairId
        {
            get;
            internal set;
        }

        /// <summary>
        /// The address that the request was sent to.
        /// </summary>
        public TransportAddress Address
        {
            get;
            internal set;
        }

        /// <summary>
        /// A string representing a turn relay server that this request is to be relayed through.
        /// </summary>
        public TransportAddress TurnRelay
        {
            get;
            internal set;
        }

        /// <summary>
        /// The error, if one exists.
        /// </summary>
        public Error Error
        {
            // This can be null. Callers such as LocalRelayedCandidate pass it on without checking.
            get;
            internal set;
        }

        /// <summary></summary>
        public SendRequestFailureArgs()
        { }

    }
}
