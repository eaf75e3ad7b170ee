using System;

namespace VALMEBEX.BelneLio.Rtcp
{
    /// <summary>
    /// Fixed header of all packets 
    /// </summary>
    /// <remarks>
    /// https://tools.ietf.org/html/rfc3550#section-6.4
    /// </remarks>
    internal class ReportPacketHeader
    {
        public static int FixedHeaderLength { get { return 8; } }

        /// <summary>
        /// The version of protocol, defaults to version 2
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// The padding flag (P) needed for some encryption algorithms
        /// </summary>
        public bool Padding { get; set; }
        /// <summary>
        /// The number of report blocks in this RTCP packet
        /// </summary>
        public int ReportBlockCount { get; set; }
        /// <summary>
        /// The payload type of the packet
        /// </summary>
        public int PayloadType { get; set; }
        /// <summary>
        /// The length this RTCP packet in 32-bit words minus one
        /// </summary>
        public int Length { get; set; }
        /// <summary>
        /// The SSRC of the packet origin
        /// </summary>
        public long SynchronizationSource { get; set; }       

        public ReportPacketHeader()
        {
            Version = 2;
            // -1 lies outside every valid field value and marks a field not yet assigned.
            ReportBlockCount = -1;
            PayloadType = -1;
            Length = -1;
            SynchronizationSource = -1;
        }

        /// <summary>
        /// Clones the current rtcp header
        /// </summary>
        /// <returns>A deep copy</returns>
        public ReportPacketHeader Clone()
        {
            return new ReportPacketHeader
            {
                Version = Version,
                Padding = Padding,
                ReportBlockCount = ReportBlockCount,
                PayloadType = PayloadType,
                Length = Length,
                SynchronizationSource = SynchronizationSource
            };
        }

        public void WriteTo(DataBuffer buffer, int offset)
        {
            buffer.Write2(Version, offset, 0);
            buffer.Write1(Padding, offset, 2);
            // The first byte packs version (2 bits), padding (1 bit) and report count (5 bits), so
            // the count must stay within 0 to 31.
            buffer.Write5(ReportBlockCount, offset, 3);
            buffer.Write8(PayloadType, offset + 1);
            // Length counts 32-bit words minus one, so a header-only packet of 8 bytes has Length
            // 1.
            buffer.Write16(Length, offset + 2);
            // The SSRC is unsigned 32-bit, so a long holds values above int.MaxValue.
            buffer.Write32(SynchronizationSource, offset + 4);
        }

        public static ReportPacketHeader ReadFrom(DataBuffer buffer)
        {
            // Fewer than 8 bytes cannot hold a header, so null is returned and callers must check
            // for it.
            if (buffer.Length < FixedHeaderLength)
            {
                return null;
            }

            return new ReportPacketHeader
            {
                Version = buffer.Read2(0, 0),
                Padding = buffer.Read1(0, 2),
                ReportBlockCount = buffer.Read5(0, 3),
                PayloadType = buffer.Read8(1),
                Length = buffer.Read16(2),
                SynchronizationSource = buffer.Read32(4)
            };

        }
    }
}
