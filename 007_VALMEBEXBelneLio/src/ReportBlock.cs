using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP reception report block.
    /// </summary>
    public class ReportBlock : ControlFrameEntry
    {
        /// <summary>
        /// The length of the corresponding RTCP payload in bytes.
        /// </summary>
        public static int FixedPayloadLength
        {
            get
            {
                // Fixed layout: SSRC at 0-3, fraction lost at 4, cumulative loss at 5-7, extended
                // highest sequence number at 8-11, jitter at 12-15, last sender report time at
                // 16-19, delay since it at 20-23. The properties read and write the buffer
                // directly, with no cached copy.
                return 24;
            }
        }

        /// <summary>
        /// Gets or sets the data buffer associated with this object.
        /// </summary>
        /// <value>The data buffer.</value>
        public DataBuffer DataBuffer { get; set; }

        /// <summary>
        /// Gets or sets the synchronization source associated with this object.
        /// </summary>
        /// <value>The synchronization source.</value>
        public override long SynchronizationSource
        {
            get
            {
                return DataBuffer.Read32(0);
            }
            set
            {
                DataBuffer.Write32(value, 0);
            }
        }

        /// <summary>
        /// Gets or sets the fraction lost.
        /// </summary>
        /// <value>The fraction lost.</value>
        public int FractionLost
        {
            get
            {
                // A single byte, so the fraction lost is in 0-255.
                return DataBuffer.Read8(4);
            }
            set
            {
                DataBuffer.Write8(value, 4);
            }
        }

        /// <summary>
        /// Gets the percent lost.
        /// </summary>
        /// <value>The percent lost.</value>
        public double PercentLost
        {
            get
            {
                // The result is a ratio from 0 to 1, not 0 to 100. For example, 255 gives 1.0 and
                // 64 gives about 0.251.
                return (FractionLost / 255.0d);
            }
        }

        /// <summary>
        /// Gets or sets the cumulative number of packets lost.
        /// </summary>
        /// <value>The cumulative number of packets lost.</value>
        public int CumulativeNumberOfPacketsLost
        {
            get
            {
                // Read as signed 24-bit, so the range is -8388608 to 8388607.
                return DataBuffer.Read24Signed(5);
            }
            set
            {
                DataBuffer.Write24(value, 5);
            }
        }

        /// <summary>
        /// Gets or sets the extended highest sequence number received.
        /// </summary>
        /// <value>The extended highest sequence number received.</value>
        public long ExtendedHighestSequenceNumberReceived
        {
            get
            {
                return DataBuffer.Read32(8);
            }
            set
            {
                DataBuffer.Write32(value, 8);
            }
        }

        /// <summary>
        /// Gets or sets the interarrival jitter.
        /// </summary>
        /// <value>The interarrival jitter.</value>
        public long InterarrivalJitter
        {
            get
            {
                return DataBuffer.Read32(12);
            }
            set
            {
                DataBuffer.Write32(value, 12);
            }
        }

        /// <summary>
        /// Gets or sets time stamp of last sender report.
        /// </summary>
        /// <value>The time stamp of last sender report.</value>
        public long LastSenderReportTimestamp
        {
            get
            {
                return DataBuffer.Read32(16);
            }
            set
            {
                DataBuffer.Write32(value, 16);
            }
        }

        /// <summary>
        /// Gets or sets the delay since last sender report.
        /// </summary>
        /// <value>The delay since last sender report.</value>
        public long DelaySinceLastSenderReport
        {
            get
            {
                return DataBuffer.Read32(20);
            }
            set
            {
                DataBuffer.Write32(value, 20);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportBlock"/> class.
        /// </summary>
        public ReportBlock() : this(DataBuffer.Allocate(FixedPayloadLength))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportBlock"/> class.
        /// </summary>
        /// <param name="dataBuffer">The data buffer.</param>
        public ReportBlock(DataBuffer dataBuffer)
        {
            if (dataBuffer == null)
            {
                // A buffer may be longer than 24 bytes; only its first 24 bytes are used.
                throw new Exception("DataBuffer cannot be null.");
            }
            if (dataBuffer.Length < FixedPayloadLength)
            {
                throw new Exception("ReportBlock DataBuffer must be at least " + FixedPayloadLength + " bytes.");
            }
            DataBuffer = dataBuffer;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportBlock"/> class.
        /// </summary>
        /// <param name="fractionLost">The fraction lost.</param>
        /// <param name="cumulativeNumberOfPacketsLost">The cumulative number of packets lost.</param>
        /// <param name="extendedHighestSequenceNumberReceived">The extended highest sequence number received.</param>
        /// <param name="interarrivalJitter">The interarrival jitter.</param>
        /// <param name="lastSenderReportTimestamp">The last sender report timestamp.</param>
        /// <param name="delaySinceLastSenderReport">The delay since last sender report.</param>
        public ReportBlock(int fractionLost, int cumulativeNumberOfPacketsLost, long extendedHighestSequenceNumberReceived, long interarrivalJitter, long lastSenderReportTimestamp, long delaySinceLastSenderReport)
            : this()
        {
            // This overload leaves the synchronization source as allocated.
            FractionLost = fractionLost;
            CumulativeNumberOfPacketsLost = cumulativeNumberOfPacketsLost;
            ExtendedHighestSequenceNumberReceived = extendedHighestSequenceNumberReceived;
            InterarrivalJitter = interarrivalJitter;
            LastSenderReportTimestamp = lastSenderReportTimestamp;
            DelaySinceLastSenderReport = delaySinceLastSenderReport;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.ReportBlock"/> class.
        /// </summary>
        /// <param name="synchronizationSource">The synchronization source.</param>
        /// <param name="fractionLost">The fraction lost.</param>
        /// <param name="cumulativeNumberOfPacketsLost">The cumulative number of packets lost.</param>
        /// <param name="extendedHighestSequenceNumberReceived">The extended highest sequence number received.</param>
        /// <param name="interarrivalJitter">The interarrival jitter.</param>
        /// <param name="lastSenderReportTimestamp">The last sender report timestamp.</param>
        /// <param name="delaySinceLastSenderReport">The delay since last sender report.</param>
        public ReportBlock(long synchronizationSource, int fractionLost, int cumulativeNumberOfPacketsLost, long extendedHighestSequenceNumberReceived, long interarrivalJitter, long lastSenderReportTimestamp, long delaySinceLastSenderReport)
            : this()
        {
            SynchronizationSource = synchronizationSource;
            FractionLost = fractionLost;
            CumulativeNumberOfPacketsLost = cumulativeNumberOfPacketsLost;
            ExtendedHighestSequenceNumberReceived = extendedHighestSequenceNumberReceived;
            InterarrivalJitter = interarrivalJitter;
            LastSenderReportTimestamp = lastSenderReportTimestamp;
            DelaySinceLastSenderReport = delaySinceLastSenderReport;
        }

        /// <summary>
        /// Returns a <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <returns>A <see cref="T:System.String"/> that represents the current <see cref="T:System.Object"/>.</returns>
        public override string ToString()
        {
            return string.Format("SSRC: {0}, Fraction Lost: {1}, Cumulative Packets Lost: {2}, EHSN Received: {3}, Jitter: {4}, Last SR: {5}, Delay Since Last SR: {6}", SynchronizationSource, FractionLost, CumulativeNumberOfPacketsLost, ExtendedHighestSequenceNumberReceived, InterarrivalJitter, LastSenderReportTimestamp, DelaySinceLastSenderReport);
        }
    }
}
