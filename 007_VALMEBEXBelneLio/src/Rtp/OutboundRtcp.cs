/*
 * Holds the outbound RTCP control frames together with a transport system timestamp.
 */
namespace VALMEBEX.BelneLio.Rtp {
	internal class OutboundRtcp {
		public MediaControlFrame[] Frames { get; set; }

		public long TransportSystemTimestamp { get; set; }
	}
}
