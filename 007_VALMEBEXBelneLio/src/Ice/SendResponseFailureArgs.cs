using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Stun;
using System;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Reports a response that could not be sent. Values are set only inside the library, since the
    /// setters are internal.
    /// </summary>
    internal class SendResponseFailureArgs : Dynamic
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

        /// <summary>
        /// The exception, if one was thrown.
        /// </summary>
        public Exception Exception
        {
            // This is null when the failure came without a thrown exception.
            get;
            internal set;
        }

    }
}
