using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Stun;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Reported once the request's attempts are over. Attempt and MaxAttempts show whether it
    /// stopped early.
    /// </summary>
    internal class SendRequestCompleteArgs : Dynamic
    {
        /// <summary>
        /// The socket manager associated with this message.
        /// </summary>
        public SocketManager SocketManager
        {
            get; 
            internal set;
        }

        /// <summary>
        /// The request.
        /// </summary>
        public VALMEBEX.BelneLio.Stun.Message Request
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
        /// The number of the request attempt that this request was for.
        /// </summary>
        public int Attempt
        {
            // This is read together with MaxAttempts. Attempt equal to the limit means every retry
            // was used.
            get;
            internal set;
        }

        /// <summary>
        /// The maximum number of request attempts to be executed for this request event.
        /// </summary>
        public int MaxAttempts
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

    }
}
