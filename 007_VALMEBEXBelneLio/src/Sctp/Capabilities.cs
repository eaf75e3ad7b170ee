/*
 * Fixes the requested outbound stream count, maximum incoming stream count and advertised receiver
 * window at construction and exposes them read-only; the window is a long, which holds the full
 * unsigned 32-bit range.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    class Capabilities
    {
        int _RequestedOutboundStreams;

        public int RequestedOutboundStreams
        {
            get { return _RequestedOutboundStreams; }
        }

        int _MaxIncomingStreams;

        public int MaxIncomingStreams
        {
            get { return _MaxIncomingStreams; }
        }

        long _AdvertisedReceiverWindow;

        public long AdvertisedReceiverWindow
        {
            get { return _AdvertisedReceiverWindow; }
        }

        public Capabilities(int requestedOutboundStreams, int maxIncomingStreams, long advertisedReceiverWindow)
        {
            _RequestedOutboundStreams = requestedOutboundStreams;
            _MaxIncomingStreams = maxIncomingStreams;
            _AdvertisedReceiverWindow = advertisedReceiverWindow;
        }
    }
}
