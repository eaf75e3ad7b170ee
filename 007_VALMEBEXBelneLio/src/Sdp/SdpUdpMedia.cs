/*
 * Defines UDP media with the transport protocol fixed to "udp", passing the caller's format
 * description to the base media class.
 */
namespace VALMEBEX.BelneLio.Sdp {
	public class UdpMedia : Media {
		public static string UdpTransportProtocol { get { return "udp"; } }

		public UdpMedia (string mediaType, int transportPort, string formatDescription)
			: base (mediaType, transportPort, UdpTransportProtocol, formatDescription) {
		}
	}
}
