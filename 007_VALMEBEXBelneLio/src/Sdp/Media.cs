using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents a single media section of a session description.
	/// </summary>
	public class Media {
		/// <summary>
		/// Every constructor that takes arguments sets this count. Parse overrides it only when the
		/// port field has a "/count" part.
		/// </summary>
		private static short DefaultNumberOfPorts = 1;

		/// <summary>
		/// Gets or sets the media type. This is typically either "audio", "video", or "application".
		/// </summary>
		public string MediaType { get; set; }

		/// <summary>
		/// Gets or sets the port over which media will be transported.
		/// </summary>
		public int TransportPort { get; set; }

		/// <summary>
		/// Gets or sets the transport protocol. This is typically "RTP/AVP" for RTP traffic over UDP.
		/// </summary>
		public string TransportProtocol { get; set; }

		/// <summary>
		/// Gets or sets the number of ports.
		/// </summary>
		public short NumberOfPorts { get; set; }

		/// <summary>
		/// Gets or sets the format description.
		/// </summary>
		public string FormatDescription { get; set; }

		public Media() {
		}

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="mediaType">The media type. This is typically either "audio", "video", or "application".</param>
		/// <param name="transportPort">The port over which media will be transported.</param>
		/// <param name="transportProtocol">The transport protocol. This is typically "RTP/AVP" for RTP traffic over UDP.</param>
		public Media(string mediaType, int transportPort, string transportProtocol)
			: this(mediaType, transportPort, transportProtocol, null) {
		}

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="mediaType">The media type. This is typically either "audio", "video", or "application".</param>
		/// <param name="transportPort">The port over which media will be transported.</param>
		/// <param name="transportProtocol">The transport protocol. This is typically "RTP/AVP" for RTP traffic over UDP.</param>
		/// <param name="formatDescription">The format description.</param>
		public Media(string mediaType, int transportPort, string transportProtocol, string formatDescription) {
			if (mediaType == null) {
				throw new System.Exception("mediaType cannot be null.");
			}
			if (transportProtocol == null) {
				throw new System.Exception("transportProtocol cannot be null.");
			}
			MediaType = mediaType;
			TransportPort = transportPort;
			NumberOfPorts = DefaultNumberOfPorts;
			TransportProtocol = transportProtocol;
			FormatDescription = formatDescription;
		}

		public override string ToString() {
			StringBuilder b = new StringBuilder();
			b.Append("m=");
			b.Append(MediaType);
			b.Append(" ");
			b.Append(TransportPort.ToString());
			// The count is written only when it is above 1, so "9/1" comes back as "9".
			if (NumberOfPorts > 1) {
				b.Append("/");
				b.Append(NumberOfPorts.ToString());
			}
			b.Append(" ");
			b.Append(TransportProtocol);
			// A null format description is omitted, while an empty string still adds a trailing
			// space.
			if (FormatDescription != null) {
				b.Append(" ");
				b.Append(FormatDescription);
			}
			return b.ToString();
		}

		/// <summary>
		/// Parses a serialized SDP media section.
		/// </summary>
		/// <param name="s">The value to parse.</param>
		public static Media Parse(string s) {
			// The "m=" prefix is removed without being checked. At least three space-separated
			// tokens must follow: media type, port[/count] and protocol. For example, "m=video 9/2
			// UDP/TLS/RTP/SAVPF 96 97" gives port 9, count 2 and formats 96 and 97.
			s = s.Substring("m=".Length);

			var parts = s.Split(new char[] { ' ' });
			var mediaType = parts[0];
			var portAndPortCount = parts[1].Split(new char[] { '/' });
			var port = ParseAssistant.ParseIntegerValue(portAndPortCount[0]);
			var transportProtocol = parts[2];
			// Everything after the protocol is rejoined, so single spaces are kept as written.
			var formatDescription = string.Join(" ", StringAssistant.SubArray(parts, 3));

			Media media = null;
			// The protocol picks the subclass, and an unrecognised protocol falls back to a plain
			// Media that keeps the format text as is.
			if(transportProtocol == UdpMedia.UdpTransportProtocol) {
				media = new UdpMedia(mediaType, port, formatDescription);
			}
			else if(transportProtocol == Rtp.Media.RtpAvpTransportProtocol ||
				transportProtocol == Rtp.Media.RtpSavpTransportProtocol ||
				transportProtocol == Rtp.Media.RtpAvpfTransportProtocol ||
				transportProtocol == Rtp.Media.RtpSavpfTransportProtocol ||
				transportProtocol == Rtp.Media.UdpTlsRtpSavpTransportProtocol ||
				transportProtocol == Rtp.Media.UdpTlsRtpSavpfTransportProtocol) {

				int[] formats = new int[0];
				// An empty format list gives an RTP media with no formats. Otherwise every token
				// must be an integer payload type.
				if (!string.IsNullOrEmpty(formatDescription)) {
					string[] formatStrings = formatDescription.Split(new char[] { ' ' });
					formats = new int[formatStrings.Length];
					for (int i = 0; i < formats.Length; i++) {
						formats[i] = ParseAssistant.ParseIntegerValue(formatStrings[i]);
					}
				}

				media = new Rtp.Media(mediaType, port, transportProtocol, formats);
			}
			else if(transportProtocol == Sctp.Media.DtlsSctpTransportProtocol ||
					transportProtocol == Sctp.Media.SctpDtlsTransportProtocol ||
					transportProtocol == Sctp.Media.SctpTransportProtocol ||
					transportProtocol == Sctp.Media.TcpDtlsSctpTransportProtocol ||
					transportProtocol == Sctp.Media.UdpDtlsSctpTransportProtocol) {

				// Set the media instance.
				media = new Sctp.Media(mediaType, port, transportProtocol, formatDescription);
			}
			else {
				media = new Media(mediaType, port, transportProtocol, formatDescription);
			}

			// This is applied after construction because every constructor resets the count to 1.
			if (portAndPortCount.Length == 2) {
				media.NumberOfPorts = ParseAssistant.ParseShortValue(portAndPortCount[1]);
			}

			return media;
		}
	}
}
