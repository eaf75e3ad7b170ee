namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Base class for RTCP frames that carry reception report blocks.
    /// </summary>
    public abstract class ReportControlFrame : MediaControlFrame
    {
        /// <summary>
        /// The length of the corresponding RTCP payload header in bytes.
        /// </summary>
        public static int FixedPayloadHeaderLength
        {
            get
            {
                // The payload header holds the sender SSRC. Report blocks of 24 bytes each start
                // at the report block offset, and their count sits in the low 5 bits of byte 0, so
                // at most 31 blocks fit.
                return 4;
            }
        }
        private ReportBlock[] _ReportBlocks;

        /// <summary>
        /// Gets or sets the reception report count associated with this object.
        /// </summary>
        /// <value>The reception report count.</value>
        public int ReceptionReportCount { get { return Byte1Last5Bits; } private set { Byte1Last5Bits = value; } }

        /// <summary>
        /// Gets or sets the synchronization source associated with this object.
        /// </summary>
        /// <value>The synchronization source.</value>
        public long SynchronizationSource { get { return DataBuffer.Read32(FixedPayloadHeaderLength); } set { DataBuffer.Write32(value, FixedPayloadHeaderLength); } }

        /// <summary>
        /// Gets or sets the report block associated with this object.
        /// </summary>
        /// <value>The report block.</value>
        public ReportBlock ReportBlock { get { return Utility.FirstOrDefault<ReportBlock>(ReportBlocks); } set { ReportBlocks = value == null ? null : new ReportBlock[] { value }; } }

        /// <summary>
        /// Gets or sets the report blocks associated with this object.
        /// </summary>
        /// <value>The report blocks.</value>
        public ReportBlock[] ReportBlocks
        {
            get
            {
                // Never returns null; an empty array stands for no blocks.
                return _ReportBlocks ?? new ReportBlock[0];
            }
            set
            {
                if (value == null)
                {
                    value = new ReportBlock[0];
                }
                // Keeps the header count in step with the array. The frame buffer is not resized
                // and the blocks are not written into it here.
                ReceptionReportCount = value.Length;
                _ReportBlocks = value;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="reportBlockOffset">The report block offset.</param>
        /// <param name="buffer">The buffer.</param>
        public ReportControlFrame(int payloadType, int reportBlockOffset, DataBuffer buffer) : base(buffer)
        {
            PayloadType = payloadType;
            if (buffer.Length < MediaControlFrame.FixedHeaderLength + FixedPayloadHeaderLength)
            {
                throw new System.Exception("DataBuffer must be at least " + (MediaControlFrame.FixedHeaderLength + FixedPayloadHeaderLength) + " bytes");
            }
            // The count comes from the received header. For example, 2 blocks at offset 8 require
            // a buffer of 8 + 2*24 = 56 bytes.
            var num_RC = DataBuffer.Read5(0, 3);
            var requiredLength = reportBlockOffset + num_RC * VALMEBEX.BelneLio.ReportBlock.FixedPayloadLength;
            if (reportBlockOffset < 0 || buffer.Length < requiredLength)
            {
                throw new System.Exception("DataBuffer must be at least " + requiredLength + " bytes");
            }
            ReceptionReportCount = num_RC;
            ReportBlocks = new ReportBlock[num_RC];
            var index = reportBlockOffset;
            for (var i = 0; i < num_RC; i++)
            {
                // Block i wraps the 24 bytes at reportBlockOffset + i*24.
                ReportBlocks[i] = new ReportBlock(buffer.Subset(index, VALMEBEX.BelneLio.ReportBlock.FixedPayloadLength));
                index += VALMEBEX.BelneLio.ReportBlock.FixedPayloadLength;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="reportBlock">The report block.</param>
        public ReportControlFrame(int payloadType, ReportBlock reportBlock) : this(payloadType, reportBlock == null ? new ReportBlock[0] : new ReportBlock[] { reportBlock })
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="reportBlocks">The report blocks.</param>
        public ReportControlFrame(int payloadType, ReportBlock[] reportBlocks) : this(payloadType, reportBlocks, MediaControlFrame.FixedHeaderLength + FixedPayloadHeaderLength)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="reportBlock">The report block.</param>
        /// <param name="reportBlockOffset">The report block offset.</param>
        public ReportControlFrame(int payloadType, ReportBlock reportBlock, int reportBlockOffset) : this(payloadType, reportBlock == null ? new ReportBlock[0] : new ReportBlock[] { reportBlock }, reportBlockOffset)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">Type of the payload.</param>
        /// <param name="reportBlocks">The report blocks.</param>
        /// <param name="reportBlockOffset">The report block offset.</param>
        public ReportControlFrame(int payloadType, ReportBlock[] reportBlocks, int reportBlockOffset) : base(VALMEBEX.BelneLio.DataBuffer.Allocate(reportBlockOffset + reportBlocks.Length * VALMEBEX.BelneLio.ReportBlock.FixedPayloadLength))
        {
            // The buffer is sized as offset + count*24. Constructors without an offset place the
            // blocks right after the fixed header and the SSRC.
            PayloadType = payloadType;
            ReportBlocks = new ReportBlock[reportBlocks.Length];
            ReceptionReportCount = reportBlocks.Length;
            var index = reportBlockOffset;
            var length = 0;
            for (var i = 0; i < reportBlocks.Length; i++)
            {
                length = reportBlocks[i].DataBuffer.Length;
                ReportBlocks[i] = new ReportBlock(DataBuffer.Subset(index, length));
                // Each caller block's bytes are written into the frame's own buffer.
                ReportBlocks[i].DataBuffer.Write(reportBlocks[i].DataBuffer, 0);
                index += length;
            }
            // Counts everything after the fixed header. For example, 4 header bytes plus two
            // blocks give 4 + 48 = 52.
            PayloadLengthWithPadding = index - MediaControlFrame.FixedHeaderLength;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="reportBlock">The report block.</param>
        public ReportControlFrame(int payloadType, long synchronizationSource, ReportBlock reportBlock) : this(payloadType, reportBlock)
        {
            // The SSRC is set after the chained constructor has allocated the buffer.
            SynchronizationSource = synchronizationSource;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="reportBlocks">The report blocks.</param>
        public ReportControlFrame(int payloadType, long synchronizationSource, ReportBlock[] reportBlocks) : this(payloadType, reportBlocks)
        {
            SynchronizationSource = synchronizationSource;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="reportBlock">The report block.</param>
        /// <param name="reportBlockOffset">The report block offset.</param>
        public ReportControlFrame(int payloadType, long synchronizationSource, ReportBlock reportBlock, int reportBlockOffset) : this(payloadType, reportBlock, reportBlockOffset)
        {
            SynchronizationSource = synchronizationSource;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportControlFrame"/> class.
        /// </summary>
        /// <param name="payloadType">The payload type.</param>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="reportBlocks">The report blocks.</param>
        /// <param name="reportBlockOffset">The report block offset.</param>
        public ReportControlFrame(int payloadType, long synchronizationSource, ReportBlock[] reportBlocks, int reportBlockOffset) : this(payloadType, reportBlocks, reportBlockOffset)
        {
            SynchronizationSource = synchronizationSource;
        }

        /// <summary>
        /// Gets the report block.
        /// </summary>
        /// <returns>The report block.</returns>
        /// <param name="synchronizationSource">The synchronization source.</param>
        public ReportBlock GetReportBlock(long synchronizationSource)
        {
            // With duplicate SSRCs, the first matching block wins. Returns null when none matches.
            foreach (var block in ReportBlocks)
            {
                if (block.SynchronizationSource == synchronizationSource)
                {
                    return block;
                }
            }
            return null;
        }
    }
}
