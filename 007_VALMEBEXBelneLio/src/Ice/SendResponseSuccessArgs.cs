using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Stun;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Reports a response that was sent. Response and Address match those given in
    /// SendResponseArgs.
    /// </summary>
    internal class SendResponseSuccessArgs : Dynamic
    {
        /// <summary>
        /// The response.
        /// </summary>
        public VALMEBEX.BelneLio.Stun.Message Response
        {
            get;
            internal set;
        }

        /// <summary>
        /// The address that the response was intended for.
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
