/*
 * Describes SCTP media: string constants for the data channel association usage and five SCTP
 * transport profiles, plus checks that match a profile against them. The constructor stores the
 * association usage as the media format description. All matching uses exact, case-sensitive
 * string equality.
 */
namespace VALMEBEX.BelneLio.Sdp.Sctp {
	using System;

	public class Media : VALMEBEX.BelneLio.Sdp.Media {
		public static string WebRtcDatachannelAssociationUsage {
			get {
				return "webrtc-datachannel";
			}
		}

		public static string SctpTransportProtocol {
			get {
				return "SCTP";
			}
		}

		public static string SctpDtlsTransportProtocol {
			get {
				return "SCTP/DTLS";
			}
		}

		public static string DtlsSctpTransportProtocol {
			get {
				return "DTLS/SCTP";
			}
		}

		public static string UdpDtlsSctpTransportProtocol {
			get {
				return "UDP/DTLS/SCTP";
			}
		}

		public static string TcpDtlsSctpTransportProtocol {
			get {
				return "TCP/DTLS/SCTP";
			}
		}

		/// <returns>
		/// The encryption supported.
		/// </returns>
		public static bool SupportsEncryption (string protocol) {
			if (protocol == UdpDtlsSctpTransportProtocol || protocol == DtlsSctpTransportProtocol || protocol == TcpDtlsSctpTransportProtocol) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns true if the specified protocol is supported, false otherwise.
		/// </summary>
		/// <param name="protocol">The protocol to test.</param>
		/// <returns>Returns true if the specified protocol is supported, false otherwise.</returns>
		public static bool IsSupported (string protocol) {
			if (protocol == Media.SctpTransportProtocol ||
				protocol == Media.SctpDtlsTransportProtocol ||
				protocol == Media.DtlsSctpTransportProtocol ||
				protocol == Media.UdpDtlsSctpTransportProtocol ||
				protocol == Media.TcpDtlsSctpTransportProtocol) {
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// For example, passing WebRtcDatachannelAssociationUsage sets the format description to
		/// "webrtc-datachannel".
		/// </summary>
		public Media (string mediaType, int transportPort, string transportProtocol, string associationUsage)
			: base (mediaType, transportPort, transportProtocol) {
			if (associationUsage == null) {
				throw new System.Exception ("associationUsage cannot be null.");
			}

			FormatDescription = associationUsage;
		}
	}
}
