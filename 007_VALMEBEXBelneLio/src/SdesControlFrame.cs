using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An RTCP source description (SDES) frame.
    /// </summary>
    public class SdesControlFrame : MediaControlFrame
    {
        /// <summary>
        /// The RTCP payload type to use for the corresponding RTCP payload.
        /// </summary>
        public static int RegisteredPayloadType
        {
            get
            {
                // 202 is the RTCP SDES packet type.
                return 202;
            }
        }

        private SdesChunk[] _Chunks;

        /// <summary>
        /// Gets the source count.
        /// </summary>
        public int SourceCount { get { return Byte1Last5Bits; } private set { Byte1Last5Bits = value; } }

        /// <summary>
        /// Gets the chunks.
        /// </summary>
        public SdesChunk[] Chunks { get { return _Chunks ?? new SdesChunk[0]; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SdesControlFrame"/> class from a buffer.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        public SdesControlFrame(DataBuffer buffer)
            : base(buffer)
        {
            PayloadType = RegisteredPayloadType;
            var chunks = new List<SdesChunk>();
            var offset = FixedHeaderLength;
            var count = SourceCount;
            // Stops after SourceCount chunks or at the buffer end, whichever comes first. A count
            // larger than the data holds is not an error.
            for (var i = 0; i < count && offset < buffer.Length; i++)
            {
                int length;
                chunks.Add(SdesChunk.Parse(buffer, offset, out length));
                offset += length;
            }
            _Chunks = chunks.ToArray();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SdesControlFrame"/> class.
        /// </summary>
        /// <param name="chunk">The chunk.</param>
        public SdesControlFrame(SdesChunk chunk)
            : this(chunk == null ? new SdesChunk[0] : new SdesChunk[] { chunk })
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="T:VALMEBEX.BelneLio.SdesControlFrame"/> class.
        /// </summary>
        /// <param name="chunks">The chunks.</param>
        public SdesControlFrame(SdesChunk[] chunks)
            : base(DataBuffer.Allocate(FixedHeaderLength + GetLength(chunks)))
        {
            PayloadType = RegisteredPayloadType;
            _Chunks = new SdesChunk[chunks.Length];
            var offset = FixedHeaderLength;
            for (var i = 0; i < chunks.Length; i++)
            {
                // The chunk is copied into the frame buffer and parsed again there, so the frame's
                // chunks read the frame's bytes.
                DataBuffer.Write(chunks[i].DataBuffer, offset);
                int length;
                _Chunks[i] = SdesChunk.Parse(DataBuffer, offset, out length);
                // Advances by the source chunk's length, the same sizes GetLength used to size the
                // buffer.
                offset += chunks[i].DataBuffer.Length;
            }
            SourceCount = chunks.Length;
            // Covers all chunk bytes. Chunks built by the SdesChunk constructor are already padded
            // to 32 bits.
            PayloadLengthWithPadding = offset - FixedHeaderLength;
        }

        /// <summary>
        /// The sum of the chunk lengths fixes the frame size before any chunk is written.
        /// </summary>
        private static int GetLength(SdesChunk[] chunks)
        {
            var length = 0;
            foreach (var chunk in chunks)
            {
                length += chunk.DataBuffer.Length;
            }
            return length;
        }
    }
}
