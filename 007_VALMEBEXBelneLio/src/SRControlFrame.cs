namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP sender report frame.
    /// </summary>
    public class SRControlFrame : ReportControlFrame
    {
        /// <summary>
        /// The RTCP payload type to use for the corresponding RTCP payload.
        /// </summary>
        public static int RegisteredPayloadType
        {
            get
            {
                // RTCP packet type 200 identifies a sender report.
                return 200;
            }
        }

        /// <summary>
        /// The length of the sender info (SSRC, NTP timestamp, RTP timestamp, packet count, octet count) in bytes.
        /// </summary>
        public static int SenderInfoLength
        {
            get
            {
                // The sender info is SSRC (4) + NTP timestamp (8) + RTP timestamp (4) + packet
                // count (4) + octet count (4) = 24 bytes.
                return 24;
            }
        }

        /// <summary>
        /// Report blocks follow the common header and the sender info. The property offsets below
        /// count from the start of the frame buffer: the NTP timestamp at 8–15, the RTP timestamp
        /// at 16, the packet count at 20 and the octet count at 24.
        /// </summary>
        private static int ReportBlockOffset
        {
            get
            {
                return MediaControlFrame.FixedHeaderLength + SenderInfoLength;
            }
        }

        /// <summary>
        /// Gets or sets the 64-bit NTP timestamp.
        /// </summary>
        public long NtpTimestamp { get { return DataBuffer.Read64(8); } set { DataBuffer.Write64(value, 8); } }

        /// <summary>
        /// Gets or sets the RTP timestamp.
        /// </summary>
        public long RtpTimestamp { get { return DataBuffer.Read32(16); } set { DataBuffer.Write32(value, 16); } }

        /// <summary>
        /// Gets or sets the sender's packet count.
        /// </summary>
        public long PacketCount { get { return DataBuffer.Read32(20); } set { DataBuffer.Write32(value, 20); } }

        /// <summary>
        /// Gets or sets the sender's octet count.
        /// </summary>
        public long OctetCount { get { return DataBuffer.Read32(24); } set { DataBuffer.Write32(value, 24); } }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SRControlFrame"/> class.
        /// </summary>
        public SRControlFrame() : this(new ReportBlock[0])
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SRControlFrame"/> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public SRControlFrame(DataBuffer buffer) : base(RegisteredPayloadType, ReportBlockOffset, buffer)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SRControlFrame"/> class.
        /// </summary>
        /// <param name="reportBlock">The report block.</param>
        public SRControlFrame(ReportBlock reportBlock) : base(RegisteredPayloadType, reportBlock, ReportBlockOffset)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SRControlFrame"/> class.
        /// </summary>
        /// <param name="reportBlocks">The report blocks.</param>
        public SRControlFrame(ReportBlock[] reportBlocks) : base(RegisteredPayloadType, reportBlocks ?? new ReportBlock[0], ReportBlockOffset)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SRControlFrame"/> class with sender info only.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="ntpTimestamp">The NTP timestamp.</param>
        /// <param name="rtpTimestamp">The RTP timestamp.</param>
        /// <param name="packetCount">The packet count.</param>
        /// <param name="octetCount">The octet count.</param>
        public SRControlFrame(long synchronizationSource, long ntpTimestamp, long rtpTimestamp, long packetCount, long octetCount) : this(new ReportBlock[0])
        {
            // The chained constructor has already built the buffer with no report blocks. These
            // writes fill in the sender info.
            SynchronizationSource = synchronizationSource;
            NtpTimestamp = ntpTimestamp;
            RtpTimestamp = rtpTimestamp;
            PacketCount = packetCount;
            OctetCount = octetCount;
        }
    }
}
