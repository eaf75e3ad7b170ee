using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Stun;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Raised when sending the response has finished, whether it succeeded or not. Only the library
    /// sets its values.
    /// </summary>
    internal class SendResponseCompleteArgs : Dynamic
    {
        /// <summary>
        /// The response that was attempted to be sent.
        /// </summary>
        public VALMEBEX.BelneLio.Stun.Message Response
        {
            get;
            internal set;
        }

        /// <summary>
        /// The address that the response was sent to.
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
    }
}
