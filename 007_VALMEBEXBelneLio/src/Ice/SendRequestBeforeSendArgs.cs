using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Stun;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Raised before each send attempt, including retries. Only Cancel is writable by handlers.
    /// </summary>
    internal class SendRequestBeforeSendArgs : Dynamic
    {
        /// <summary>
        /// The message broker that is performing the request.
        /// </summary>
        public SocketManager MessageBroker
        {
            get;
            internal set;
        }

        /// <summary>
        /// The request that is to be sent.
        /// </summary>
        public VALMEBEX.BelneLio.Stun.Message Request
        {
            get;
            internal set;
        }

        /// <summary>
        /// The address that the request is being sent to.
        /// </summary>
        public TransportAddress Address
        {
            get;
            internal set;
        }

        /// <summary>
        /// The attempt number of this request. 0 is the initial request, and each consecuutive number 
        /// represents a retry.
        /// </summary>
        public int Attempt
        {
            // This is zero-based, so the first send is 0 and the first retry is 1.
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
        /// For canceling this request before it is sent.
        /// </summary>
        public bool Cancel 
        { 
            // Setting this to true stops this attempt from being sent.
            get; 
            set; 
        }
    }
}
