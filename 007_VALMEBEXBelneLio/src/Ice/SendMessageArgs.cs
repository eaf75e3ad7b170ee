using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Stun;
using System;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Carries a STUN request, its destination and its completion callbacks through the scheduler.
    /// Handlers read it back from ScheduledItem.State.
    /// </summary>
    internal class SendMessageArgs
    {
        internal bool RaiseServerReflexiveCandidates
        {
            get; set;
        }

        internal string RelayPassword
        {
            get; set;
        }

        /// <summary>
        /// The message to send.
        /// </summary>
        public Stun.Message Message
        {
            get; set;
        }

        /// <summary>
        /// The address to send with.
        /// </summary>
        public TransportAddress Address
        {
            get; set;
        }

        public string CandidatePairId
        {
            get; set;
        }

        /// <summary>
        /// A string representing a turn relay server that this request is to be relayed through.
        /// </summary>
        public TransportAddress TurnRelay
        {
            get; set;
        }

        /// <summary>
        /// A callback to execute when a response has been received of this request. This is raised
        /// before anything else.
        /// </summary>
        public Action1<SendRequestSuccessArgs> OnResponse
        {
            get; set;
        }

        /// <summary>
        /// A callback to execute when this request failed.
        /// </summary>
        public Action1<SendRequestFailureArgs> OnFailure
        {
            get; set;
        }

        /// <summary>
        /// Indicates whether this request was cancelled.
        /// </summary>
        public bool Cancelled
        {
            // This is one way: only CancelTransaction sets it, and nothing here clears it.
            get; protected set;
        }

        /// <summary>
        /// Cancels a pending request.
        /// </summary>
        public void CancelTransaction()
        {
            Cancelled = true;
        }

        /// <summary></summary>
        public SendMessageArgs(Stun.Message message, TransportAddress address)
        {
            // Message and Address are required. Everything else is optional and can be set after
            // construction.
            if (message == null)
            {
                throw new Exception("request cannot be null.");
            }
            if (address == null)
            {
                throw new Exception("address cannot be null.");
            }
            Message = message;
            Address = address;
            // This defaults to true for every request, so callers must turn it off explicitly.
            RaiseServerReflexiveCandidates = true;
        }

        public long DispatchTimestamp
        {
            get; set;
        }

    }
}
