namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP receiver report frame.
    /// </summary>
    public class RRControlFrame : ReportControlFrame
    {
        /// <summary>
        /// The RTCP payload type to use for the corresponding RTCP payload.
        /// </summary>
        public static int RegisteredPayloadType
        {
            get
            {
                // 201 is the RTCP packet type for receiver reports. It is passed to the base
                // constructor, so every frame built here carries it in its header.
                return 201;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.RRControlFrame"/> class.
        /// </summary>
        public RRControlFrame() : this(VALMEBEX.BelneLio.DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + ReportControlFrame.FixedPayloadHeaderLength))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.RRControlFrame"/> class.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public RRControlFrame(DataBuffer buffer) : base(RegisteredPayloadType, VALMEBEX.BelneLio.MediaControlFrame.FixedHeaderLength + VALMEBEX.BelneLio.ReportControlFrame.FixedPayloadHeaderLength, buffer)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.RRControlFrame"/> class.
        /// </summary>
        /// <param name="reportBlock">The report block.</param>
        public RRControlFrame(ReportBlock reportBlock) : base(RegisteredPayloadType, reportBlock)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.RRControlFrame"/> class.
        /// </summary>
        /// <param name="reportBlocks">The report blocks.</param>
        public RRControlFrame(ReportBlock[] reportBlocks) : base(RegisteredPayloadType, reportBlocks)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.RRControlFrame"/> class.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="reportBlock">The report block.</param>
        public RRControlFrame(long synchronizationSource, ReportBlock reportBlock) : this(reportBlock)
        {
            // The chained constructor runs first, so the frame is already built from the report
            // block when the sender's synchronization source is assigned here.
            SynchronizationSource = synchronizationSource;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.RRControlFrame"/> class.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="reportBlocks">The report blocks.</param>
        public RRControlFrame(long synchronizationSource, ReportBlock[] reportBlocks) : this(reportBlocks)
        {
            // This is set after the frame has been built from all report blocks; the block order
            // is left as given.
            SynchronizationSource = synchronizationSource;
        }
    }
}
