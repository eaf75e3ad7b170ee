/*
 * Carries a validated-or-not STUN response to an OnResponse callback, with the scheduled item that
 * sent the request; handlers read that item's State back as its SendMessageArgs.
 */
using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.Ice
{
    internal class SendRequestSuccessArgs
    {
        public ScheduledItem Item
        {
            get;
            set;
        }

        public VALMEBEX.BelneLio.Stun.Message Response
        {
            get;
            internal set;
        }

        public TransportAddress RemoteAddress
        {
            get;
            internal set;
        }

        public bool Relayed
        {
            get; set;
        }

        public long RequestDispatchTimestamp
        {
            get; set;
        }

    }
}
