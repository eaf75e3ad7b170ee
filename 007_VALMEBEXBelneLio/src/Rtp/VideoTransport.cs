/*
 * Specializes the generic RTP transport for video. It passes StreamType.Video to the base and
 * builds video frames from received payloads.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    internal class VideoTransport : Transport<VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat, VideoFormatCollection>
    {
        public VideoTransport(
            object lockObject,
            SimulcastMode simulcastMode,
            NackConfig nackConfig,
            RedFecConfig redFecConfig,
            JitterConfig jitterConfig,
            bool disableAutomaticReports,
            HexDump hexDump, 
            Transport rtpTransport,
            Transport rtcpTransport,
            Diagnostics.Config.DiagnosticsConfig diagnosticsConfig
            )
            : base(lockObject, StreamType.Video, simulcastMode, nackConfig, redFecConfig, jitterConfig, disableAutomaticReports, hexDump, rtpTransport, rtcpTransport, diagnosticsConfig)
        { }

        public override VideoFrame[] CreateFrameArray(int size)
        {
            return new VideoFrame[size];
        }

        /// <summary>
        /// Packetized formats get a PacketizedVideoBuffer that also keeps the RTP header; other
        /// formats get a plain VideoBuffer around the payload.
        /// </summary>
        public override VideoFrame CreateFrame(RtpPacketHeader header, DataBuffer payload, VideoFormat format)
        {
            return new VideoFrame(format.IsPacketized ? new PacketizedVideoBuffer(-1, -1, payload, format, header) : new VideoBuffer(-1, -1, payload, format));
        }
    }
}
