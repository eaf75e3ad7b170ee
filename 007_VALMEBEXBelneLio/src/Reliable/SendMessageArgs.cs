/*
 * Carries one queued send from Channel.SendBytes or SendString to the dispatch queue callback. It
 * holds the payload, its payload protocol number and the caller's success and failure callbacks,
 * all fixed at construction.
 */
using System;

namespace VALMEBEX.BelneLio.Reliable
{
    internal class SendMessageArgs
    {
        public long Ppi
        {
            get;
            private set;
        }

        public DataBuffer Buffer
        {
            get;
            private set;
        }

        public Action0 OnSuccess
        {
            get;
            private set;
        }

        public Action1<Exception> OnFailure
        {
            get;
            private set;
        }

        public SendMessageArgs(DataBuffer buffer, long ppi, Action0 onSuccess, Action1<Exception> onFailure)
        {
            Buffer = buffer;
            OnSuccess = onSuccess;
            OnFailure = onFailure;
            Ppi = ppi;
        }
    }
}
