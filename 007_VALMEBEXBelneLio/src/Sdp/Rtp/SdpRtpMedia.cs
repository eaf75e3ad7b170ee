/*
 * Builds and inspects RTP media descriptions. Static helpers pick a transport profile string from
 * the encryption, DTLS and feedback flags, and classify a given profile by exact string match.
 * Others parse the space-separated payload type list or name the static payload types. The
 * constructor turns payload type numbers into the format description that the base media class
 * holds.
 */
namespace VALMEBEX.BelneLio.Sdp.Rtp {
	using System;

	public class Media : VALMEBEX.BelneLio.Sdp.Media {
		public static string RtpSavpfTransportProtocol {
			get {
				return "RTP/SAVPF";
			}
		}

		public static string RtpAvpfTransportProtocol {
			get {
				return "RTP/AVPF";
			}
		}

		public static string RtpSavpTransportProtocol {
			get {
				return "RTP/SAVP";
			}
		}

		public static string RtpAvpTransportProtocol {
			get {
				return "RTP/AVP";
			}
		}

		public static string UdpTlsRtpSavpfTransportProtocol {
			get {
				return "UDP/TLS/RTP/SAVPF";
			}
		}

		public static string UdpTlsRtpSavpTransportProtocol {
			get {
				return "UDP/TLS/RTP/SAVP";
			}
		}

		/// <returns>
		/// The encryption supported.
		/// </returns>
		public static bool SupportsEncryption (string protocol) {
			if (protocol == UdpTlsRtpSavpTransportProtocol || protocol == UdpTlsRtpSavpfTransportProtocol || protocol == Media.RtpSavpTransportProtocol || protocol == Media.RtpSavpfTransportProtocol) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true for three profiles: RTP/SAVPF, RTP/AVPF and UDP/TLS/RTP/SAVPF.
		/// UDP/TLS/RTP/SAVP is not among them, so it reports no feedback support.
		/// </summary>
		public static bool SupportsRtcpBasedFeedback (string protocol) {
			if (protocol == RtpSavpfTransportProtocol ||
				protocol == RtpAvpfTransportProtocol ||
				protocol == UdpTlsRtpSavpfTransportProtocol) {
				return true;
			}

			return false;
		}

		public static string GenerateRtpProfile (
			StreamType type,
			bool rtcpFeedbackSupported,
			bool useDtls,
			bool useEncryption) {
			// Both operands are always evaluated because & is not short-circuiting. The check
			// rejects DTLS without encryption before the stream type is examined.
			if (!useEncryption & useDtls) {
				throw new System.Exception ("Cannot generate RTP Profile for the case when DTLS support is required but encryption is not used. Likely, useEncryption must be set.");
			}

			if (type != StreamType.Video && type != StreamType.Audio) {
				throw new System.Exception (string.Format ("Cannot generate RTP Profile streams of type other than Audio or Video. {0} type supplied.", type.ToString ()));
			}

			// Trace: Video with feedback, DTLS and encryption all true gives "UDP/TLS/RTP/SAVPF".
			// The same flags with DTLS false give "RTP/SAVPF", and encryption false with feedback
			// gives "RTP/AVPF".
			if (useEncryption) {
				if (useDtls) {
					if (rtcpFeedbackSupported) {
						return UdpTlsRtpSavpfTransportProtocol;
					} else {
						return UdpTlsRtpSavpTransportProtocol;
					}
				} else {
					if (rtcpFeedbackSupported) {
						return RtpSavpfTransportProtocol;
					} else {
						return RtpSavpTransportProtocol;
					}
				}
			} else {
				if (rtcpFeedbackSupported) {
					return RtpAvpfTransportProtocol;
				} else {
					return RtpAvpTransportProtocol;
				}
			}
		}

		/// <summary>
		/// For example, " 111 0 8 " is trimmed and split on single spaces into [111, 0, 8]. A null
		/// or empty argument returns an empty array.
		/// </summary>
		public static int[] GetPayloadTypes (string formatDesciption) {
			if (formatDesciption != null && formatDesciption.Length > 0) {
				string[] formatDescriptionPayloadTypeSplit = formatDesciption.Trim ().Split (' ');
				int[] payloadTypeList = new int[formatDescriptionPayloadTypeSplit.Length];
				for (int i = 0; i < formatDescriptionPayloadTypeSplit.Length; i++) {
					payloadTypeList [i] = ParseAssistant.ParseIntegerValue (formatDescriptionPayloadTypeSplit [i]);
				}
				return payloadTypeList;
			} else {
				return new int[0];
			}
		}

		/// <summary>
		/// Payload types not in this list, including the dynamic range, return null.
		/// </summary>
		public static string GetWellKnownPayloadName (int payloadType) {
			switch (payloadType) {
				case 0:
					return "PCMU";
				case 3:
					return "GSM";
				case 4:
					return "G723";
				case 5:
				case 6:
					return "DVI4";
				case 7:
					return "LPC";
				case 8:
					return "PCMA";
				case 9:
					return "G722";
				case 10:
				case 11:
					return "L16";
				case 12:
					return "QCELP";
				case 13:
					return "CN";
				case 14:
					return "MPA";
				case 15:
					return "G728";
				case 16:
				case 17:
					return "DVI4";
				case 18:
					return "G729";
				case 25:
					return "CelB";
				case 26:
					return "JPEG";
				case 28:
					return "nv";
				case 31:
					return "H261";
				case 32:
					return "MPV";
				case 33:
					return "MP2T";
				case 34:
					return "H263";
				default:
					return null;
			}
		}

		/// <summary>
		/// Returns -1 for any payload type without a listed rate. The values agree with the static
		/// table in the RTP MapAttribute class.
		/// </summary>
		public static int GetWellKnownPayloadClockRate (int payloadType) {
			switch (payloadType) {
				case 0:
					return 8000;
				case 3:
					return 8000;
				case 4:
					return 8000;
				case 5:
					return 8000;
				case 6:
					return 16000;
				case 7:
					return 8000;
				case 8:
					return 8000;
				case 9:
					return 8000;
				case 10:
					return 44100;
				case 11:
					return 44100;
				case 12:
					return 8000;
				case 13:
					return 8000;
				case 14:
					return 90000;
				case 15:
					return 8000;
				case 16:
					return 11025;
				case 17:
					return 22050;
				case 18:
					return 8000;
				case 25:
					return 90000;
				case 26:
					return 90000;
				case 28:
					return 90000;
				case 31:
					return 90000;
				case 32:
					return 90000;
				case 33:
					return 90000;
				case 34:
					return 90000;
				default:
					return -1;
			}
		}

		/// <summary>
		/// Joins the numbers with single spaces, so [111, 0] becomes "111 0" and an empty array
		/// becomes an empty format description.
		/// </summary>
		public Media (string mediaType, int transportPort, string transportProtocol, int[] rtpPayloadTypeNumbers)
			: base (mediaType, transportPort, transportProtocol) {
			if (rtpPayloadTypeNumbers == null) {
				throw new System.Exception ("rtpPayloadTypeNumbers cannot be null.");
			}

			var rtpPayloadTypeNumberStrings = new string[rtpPayloadTypeNumbers.Length];
			for (int i = 0; i < rtpPayloadTypeNumbers.Length; i++) {
				rtpPayloadTypeNumberStrings [i] = rtpPayloadTypeNumbers [i].ToString ();
			}

			FormatDescription = string.Join (" ", rtpPayloadTypeNumberStrings);
		}
	}
}
