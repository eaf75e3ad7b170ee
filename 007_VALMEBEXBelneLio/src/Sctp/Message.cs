/*
 * Carries one outgoing payload with its stream id, payload type and ordering flag, plus callbacks
 * that report delivery success or failure.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class Message
    {
        /// <summary>
        /// The callbacks can be set but not read from outside. RaiseSuccess and RaiseFailure invoke
        /// them and do nothing when none is set.
        /// </summary>
        public Action0 OnSuccess { private get; set; }

        public Action1<Exception> OnFailure { private get; set; }

        public DataBuffer Payload { get; set; }

        public long PayloadType { get; set; }

        public bool Unordered { get; set; }

        public int StreamId { get; internal set; }

        public Message(DataBuffer payload, int streamId)
        {
            Payload = payload;
            StreamId = streamId;
        }

        internal void RaiseSuccess()
        {
            var onSuccess = OnSuccess;
            if (onSuccess != null)
            {
                onSuccess();
            }
        }

        internal void RaiseFailure(Exception exception)
        {
            var onFailure = OnFailure;
            if (onFailure != null)
            {
                onFailure(exception);
            }
        }
    }
}
