using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A TMMBR entry (RFC 5104): SSRC, then the maximum total media bitrate as a 6-bit exponent and
    /// a 17-bit mantissa, then a 9-bit measured overhead.
    /// </summary>
    public class TmmbrEntry : ControlFrameEntry
    {
        /// <summary>
        /// The length of an entry in bytes.
        /// </summary>
        public static int FixedPayloadLength { get { return 8; } }

        /// <summary>
        /// Gets or sets the data buffer.
        /// </summary>
        public DataBuffer DataBuffer { get; set; }

        /// <summary>
        /// Gets or sets the synchronization source.
        /// </summary>
        public override long SynchronizationSource
        {
            get { return DataBuffer.Read32(0); }
            set { DataBuffer.Write32(value, 0); }
        }

        /// <summary>
        /// Second 32-bit word. Bits 31–26 hold the exponent, bits 25–9 the mantissa and bits 8–0
        /// the overhead. It is masked to 32 bits on write.
        /// </summary>
        private long Word { get { return DataBuffer.Read32(4); } set { DataBuffer.Write32(value & 0xFFFFFFFFL, 4); } }

        /// <summary>
        /// Gets or sets the exponent of the maximum bitrate.
        /// </summary>
        public int Exponent
        {
            get { return (int)((Word >> 26) & 0x3F); }
            // Keeps the low 26 bits (mantissa and overhead) and replaces the top 6. The value is
            // masked to 6 bits, so 64 writes 0.
            set { Word = (Word & 0x03FFFFFFL) | ((long)(value & 0x3F) << 26); }
        }

        /// <summary>
        /// Gets or sets the mantissa of the maximum bitrate.
        /// </summary>
        public int Mantissa
        {
            get { return (int)((Word >> 9) & 0x1FFFF); }
            // Clears bits 25–9 only. The value is masked to 17 bits, so 131072 writes 0.
            set { Word = (Word & ~(0x1FFFFL << 9)) | ((long)(value & 0x1FFFF) << 9); }
        }

        /// <summary>
        /// Gets or sets the measured overhead in bytes per packet.
        /// </summary>
        public int MeasuredOverhead
        {
            get { return (int)(Word & 0x1FF); }
            // Masked to 9 bits, so 512 writes 0.
            set { Word = (Word & ~0x1FFL) | (long)(value & 0x1FF); }
        }

        /// <summary>
        /// Gets or sets the maximum bitrate in bits per second.
        /// </summary>
        public long MaximumBitrate
        {
            // For example, mantissa 78125 with exponent 7 gives 10,000,000 bps.
            get { return (long)Mantissa << Exponent; }
            set
            {
                if (value < 0)
                {
                    // Negative bitrates are stored as 0.
                    value = 0;
                }
                var exponent = 0;
                // Halves until the value fits 17 bits (at most 131071), dropping low bits. For
                // example, 1,000,001 becomes 125000 with exponent 3, which reads back as
                // 1,000,000.
                while (value > 0x1FFFF)
                {
                    value >>= 1;
                    exponent++;
                }
                Exponent = exponent;
                // MeasuredOverhead is left unchanged by this setter.
                Mantissa = (int)value;
            }
        }

        /// <summary>
        /// Gets or sets the maximum bitrate in kilobits per second.
        /// </summary>
        public int NormalizedMaximumBitrate
        {
            // Truncates to whole kbps. For example, 1,999,872 bps reads as 1999.
            get { return (int)(MaximumBitrate / 1000); }
            // Multiplies as long, so large kbps values do not overflow int.
            set { MaximumBitrate = (long)value * 1000; }
        }

        /// <summary>
        /// Creates an entry over the given data buffer.
        /// </summary>
        /// <param name="dataBuffer">The data buffer.</param>
        public TmmbrEntry(DataBuffer dataBuffer)
        {
            if (dataBuffer == null)
            {
                throw new Exception("Data buffer for TMMBR entry cannot be null.");
            }
            if (dataBuffer.Length < FixedPayloadLength)
            {
                throw new Exception(string.Format("Data buffer for TMMBR entry must be at least {0} bytes.", FixedPayloadLength));
            }
            // Longer buffers are accepted, but only the first 8 bytes are read or written.
            DataBuffer = dataBuffer;
        }

        /// <summary>
        /// Creates an entry.
        /// </summary>
        /// <param name="maximumBitrate">The maximum bitrate in bits per second.</param>
        /// <param name="synchronizationSource">The synchronization source.</param>
        public TmmbrEntry(long maximumBitrate, long synchronizationSource)
            : this(DataBuffer.Allocate(FixedPayloadLength))
        {
            SynchronizationSource = synchronizationSource;
            MaximumBitrate = maximumBitrate;
        }

        /// <summary>
        /// Creates an entry from a bitrate in kilobits per second.
        /// </summary>
        /// <param name="normalizedMaximumBitrate">The maximum bitrate in kbps.</param>
        /// <param name="synchronizationSource">The synchronization source.</param>
        public static TmmbrEntry Normalized(int normalizedMaximumBitrate, long synchronizationSource)
        {
            // The cast comes before the multiply, so 3,000,000 kbps does not overflow int.
            return new TmmbrEntry((long)normalizedMaximumBitrate * 1000, synchronizationSource);
        }
    }
}
