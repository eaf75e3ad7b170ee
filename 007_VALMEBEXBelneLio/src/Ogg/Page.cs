using System.Text;

namespace VALMEBEX.BelneLio.Ogg
{
    /// <summary>
    /// An Ogg page.
    /// </summary>
    public class Page
    {
        /// <summary>
        /// A 255-entry segment table of up to 255 bytes each caps one page at 255*255-1 = 65024
        /// payload bytes.
        /// </summary>
        private const byte MaxSegmentCount = 255;
        private const byte MaxSegmentLength = 255;

        /// <summary>
        /// Filled once by the static constructor before any checksum is computed.
        /// </summary>
        private static int[] CrcLookup;

        /// <summary>
        /// True to indicate that the first packet in the page is continued, otherwise false.
        /// </summary>
        public bool ContinuedPacket { get; set; }

        /// <summary>
        /// True to indicate this is the begining of the stream, otherwise false.
        /// </summary>
        public bool BeginningOfStream { get; set; }

        /// <summary>
        /// True to indicated this is the end of the stream, otherwise false.
        /// </summary>
        public bool EndOfStream { get; set; }

        /// <summary>
        /// The absolute granule position. Granule positions enable you to tell where you are in your stream.
        /// Each codec will have it's own granule position receipe, ensure the values are valid for the codec 
        /// being used.
        /// </summary>
        public int AbsoluteGranulePosition { get; set; }

        /// <summary>
        /// The stream serial number.
        /// </summary>
        public int StreamSerialNumber { get; set; }

        /// <summary>
        /// The sequence number.
        /// </summary>
        public int SequenceNumber { get; set; }

        /// <summary>
        /// The page payload.
        /// </summary>
        public byte[] Payload { get; set; }

        /// <summary>
        /// Creates a new instance of an Ogg page.
        /// </summary>
        public Page()
        {
            StreamSerialNumber = 1;
        }

        /// <summary>
        /// Returns a C# byte array representing this Ogg page.
        /// </summary>
        public byte[] GetBytes()
        {
            // Set header type.
            var headerType = 0;
            if (ContinuedPacket)
            {
                headerType = headerType | PageHeaderType.IsContinued;
            }
            if (BeginningOfStream)
            {
                headerType = headerType | PageHeaderType.FirstPage;
            }
            if (EndOfStream)
            {
                headerType = headerType | PageHeaderType.LastPage;
            }

            var segmentCount = 0;
            // Fixed header size. The segment table and payload are added when a payload is
            // present.
            int bufferSize = 27;
            if (Payload != null)
            {
                // The +1 makes room for a terminating segment shorter than 255. For example, 100
                // bytes gives 1 segment, while 255 bytes gives 2 segments (255 and 0).
                segmentCount = (int)MathAssistant.Ceil(((double)Payload.Length + 1) / MaxSegmentLength);
                if (segmentCount > MaxSegmentCount)
                {
                    throw new System.Exception("Payload exceeds Ogg page limits, and Ogg page-splitting is not currently supported.");
                }

                // With a null payload the page has zero segments and is header only.
                bufferSize += segmentCount + Payload.Length;
            }

            var outBuf = new DataBufferStream(bufferSize, true);

            // Set the signature and version.
            outBuf.WriteBytes(System.Text.Encoding.UTF8.GetBytes("OggS"));
            // Stream structure version, always 0.
            outBuf.Write8(0);

            // Export the flags.
            outBuf.Write8(headerType);

            // Export the absolute granule position.
            outBuf.Write64(AbsoluteGranulePosition);
            
            // Export the stream's serial number (e.g., audio or video).
            outBuf.Write32(StreamSerialNumber);

            // Export the sequence number (monotonically increasing).
            outBuf.Write32(SequenceNumber);

            // Write an empty 32-bit space for the checksum.
            var currentBufferLocation = outBuf.Position;
            // The checksum is computed over the whole page with this field still zero, then
            // written here.
            outBuf.Write32(0);

            // Export the number of segments.
            outBuf.Write8(segmentCount);

            // Export the payload.
            if (Payload != null)
            {
                // Export the segment table (list of frame lengths that combined with the segment count,
                // helps determine how many frame are present in the payload).
                var packetLength = Payload.Length;
                for (var i = 0; i < segmentCount; i++)
                {
                    int length = MathAssistant.Min(MaxSegmentLength, packetLength);
                    outBuf.Write8(length);
                    // The last entry is the remainder below 255, which may be 0 when the length is
                    // a multiple of 255.
                    packetLength -= length;
                }

                // Write the payload.
                outBuf.WriteBytes(Payload);
            }

            // Calculate and copy in the checksum.
            outBuf.Position = currentBufferLocation;
            // Covers the full page from header through payload.
            outBuf.Write32(CalculateChecksum(outBuf.Buffer.Data, outBuf.Buffer.Index, outBuf.Buffer.Length));

            return outBuf.Buffer.ToArray();
        }

        private static int CalculateChecksum(byte[] data, int offset, int length)
        {
            int crc = 0;

            int end = offset + length;
            for (; offset < end; ++offset)
            {
                // MSB-first table step. The unsigned shift keeps the sign bit from spreading into
                // the index.
                crc = (crc << 8) ^ CrcLookup[((int)((uint)crc >> 24) & 0xff) ^ (data[offset] & 0xff)];
            }

            return crc;
        }

        static Page()
        {
            CrcLookup = new int[0x100];
            for (var index = 0; index < CrcLookup.Length; index++)
            {
                // CRC-32 with polynomial 0x04c11db7, zero initial value, no bit reflection and no
                // final XOR, one entry per byte value.
                var result = (long)index << 24;
                for (var i = 0; i < 8; ++i)
                {
                    result = (result & (1L << 31)) != 0L ? result << 1 ^ 0x04c11db7L : result << 1;
                }
                CrcLookup[index] = (int)(result & 0xffffffffL);
            }
        }
    }
}
