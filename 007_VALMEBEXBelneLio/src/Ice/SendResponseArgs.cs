using VALMEBEX.BelneLio;
using System;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Describes an outgoing STUN response. The three callbacks are optional and may be left null.
    /// </summary>
    internal class SendResponseArgs
    {
        /// <summary>
        /// The response to send.
        /// </summary>
        public VALMEBEX.BelneLio.Stun.Message Response
        {
            get;
            set;
        }

        /// <summary>
        /// The address to send to.
        /// </summary>
        public TransportAddress Address
        {
            get;
            set;
        }

        /// <summary>
        /// A string representing a turn relay server that this request is to be relayed through.
        /// </summary>
        public TransportAddress TurnRelay
        {
            get;
            set;
        }

        /// <summary>
        /// A callback to execute when this response was successfully sent.
        /// </summary>
        public Action1<SendResponseSuccessArgs> OnSuccess
        {
            get;
            set;
        }

        /// <summary>
        /// A callback to execute when this response failed to be sent.
        /// </summary>
        public Action1<SendResponseFailureArgs> OnFailure
        {
            get;
            set;
        }

        /// <summary>
        /// A callback to execute when this response was completely sent.
        /// </summary>
        public Action1<SendResponseCompleteArgs> OnComplete
        {
            get;
            set;
        }

        /// <summary></summary>
        public SendResponseArgs(VALMEBEX.BelneLio.Stun.Message response, TransportAddress address)
        {
            // Response and Address are required. A missing one throws before any field is set.
            if (response == null)
            {
                throw new Exception("response cannot be null.");
            }
            if (address == null)
            {
                throw new Exception("address cannot be null.");
            }
            Response = response;
            Address = address;
        }

    }
}
