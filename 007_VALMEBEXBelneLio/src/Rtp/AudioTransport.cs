/*
 * Specializes the generic RTP transport for audio. The constructor passes every setting straight
 * to the base and fixes the stream type to audio. The two overrides supply an audio frame array
 * and turn a received RTP header and payload into an audio frame using the negotiated format.
 */
namespace VALMEBEX.BelneLio.Rtp {
	internal class AudioTransport : Transport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection> {
		public AudioTransport(
			object lockObject,
			SimulcastMode simulcastMode,
			NackConfig nackConfig,
			RedFecConfig redFecConfig,
			JitterConfig jitterConfig,
			bool disableAutomaticReports,
			HexDump hexDump,
			VALMEBEX.BelneLio.Transport rtpTransport,
			VALMEBEX.BelneLio.Transport rtcpTransport,
			Diagnostics.Config.DiagnosticsConfig diagnosticsConfig) : base(
            lockObject,
            StreamType.Audio,
            simulcastMode,
            nackConfig,
            redFecConfig,
            jitterConfig,
            disableAutomaticReports,
            hexDump,
            rtpTransport,
            rtcpTransport,
            diagnosticsConfig) {
		}

		public override AudioFrame[] CreateFrameArray(int size) {
			return new AudioFrame[size];
		}

		public override AudioFrame CreateFrame(RtpPacketHeader header, DataBuffer payload, AudioFormat format) {
			// Byte order comes from the format and is set on the payload before any buffer wraps
			// it.
			payload.LittleEndian = format.LittleEndian;

			AudioBuffer buffer;
			// Packetized formats also receive the RTP header along with the payload.
			if (format.IsPacketized) {
				buffer = new PacketizedAudioBuffer(payload, format, header);
			}
			else {
				buffer = new AudioBuffer(payload, format);
			}
			return new AudioFrame(-1, buffer);
		}
	}
}
