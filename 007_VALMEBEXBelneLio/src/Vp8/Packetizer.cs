using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Vp8
{
    /// <summary>
    /// This class packetizes VP8 video.
    /// </summary>
    public class Packetizer : VideoPacketizer
    {
        /// <summary>
        /// The number of bytes to use to pad a VPx RTP packet.
        /// </summary>
        public static int HeaderPadding
        {
            // Padding in bytes reserved for a VPx RTP packet.
            get { return 12 + 8; }
        }

        /// <summary>
        /// The Packetizer constructor.
        /// </summary>
        public Packetizer() : base(new Format())
        {
        }

        /// <summary>
        /// The Packetizer constructor.
        /// </summary>
        /// <param name="input">The input node.</param>
        public Packetizer(IVideoOutput input)
            : this()
        {
            AddInput(input);
        }

        /// <summary>
        /// The label to identify a packetizer group in a log.
        /// </summary>
        public override string Label
        {
            get { return "VP8 Packetizer"; }
        }

        /// <summary>
        /// <p>The Maximum Transmission Unit (MTU) is the largest size RTP packet that <em>MAY</em> be
        /// transferred over the desired network path. This is generally the smallest MTU of
        /// all network interfaces and links in the path.</p>
        /// <p>Given that every RTP packet starts with a VP8 Payload Header followed by RTP, UDP
        /// and IP headers, the smallest MTU of all network interfaces and links is <em>RECOMMENDED</em>.</p>
        /// </summary>
        public static int MaxPacketSize
        {
            get
            {
                return 1050;
            }
        }

        /// <summary>
        /// Override this method to subscribe to an upstream output video frame event and perform 
        /// processing on the frame.
        /// </summary>
        /// <param name="frame">The frame to decode.</param>
        /// <param name="inputBuffer">The video frame buffer. This will have a VPx encoding format.</param>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            // The frame is raised only when packetization produced a buffer.
            var videoBuffer = Packetize(inputBuffer.DataBuffer, inputBuffer.Width, inputBuffer.Height);
            if (videoBuffer != null)
            {
                frame.AddBuffer(videoBuffer);
                RaiseFrame(frame);
            }
        }

        /// <summary>
        /// Packetize the VP8 encoded buffer.
        /// </summary>
        /// <remarks>
        /// To packetize, the encoded buffer is subset to buffers of size not exceeding the MaxPayloadSize. 
        /// The packetization descriptor is then added as a header to each produced subset buffer.
        /// </remarks>
        /// <param name="encodedBuffer">The compressed buffer.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        private VideoBuffer Packetize(DataBuffer encodedBuffer, int width, int height)
        {
            var packets = new List<Packet>();
            // One byte is reserved for the fixed descriptor, the only header byte these packets
            // carry.
            var maxPayloadSize = MaxPacketSize - 1;
            // An empty buffer yields 0 packets, which is raised to 1 below, so a frame always
            // produces at least one packet.
            var packetCount = (int)MathAssistant.Ceil(encodedBuffer.Length / (double)maxPayloadSize);

            if (packetCount == 0)
            {
                packetCount = 1;
            }

            // single packet
            if (packetCount == 1)
            {
                packets.Add(new Packet(encodedBuffer, true));
            }

            // split into evenly sized packets
            else
            {
                // Example: 2500 bytes with 1049-byte payloads need 3 packets. 2500 / 3 = 833 with
                // remainder 1, so the sizes are 834, 833 and 833.
                var packetSize = encodedBuffer.Length / packetCount;
                var remainderSize = encodedBuffer.Length - packetCount * packetSize;
                int payloadOffset = 0;
                for (int i = 0; i < packetCount; i++)
                {
                    int chunkSize = packetSize;
                    if (i < remainderSize)
                    {
                        chunkSize++;
                    }
                    // Only the first chunk carries the start-of-partition bit, and every chunk
                    // stays in partition 0.
                    packets.Add(new Packet(encodedBuffer.Subset(payloadOffset, chunkSize), i == 0));
                    payloadOffset += chunkSize;
                }
            }

            // set data buffers and headers
            var dataBuffers = new DataBuffer[packets.Count];
            var packetHeaders = new RtpPacketHeader[packets.Count];
            for (int i = 0; i < packets.Count; i++)
            {
                dataBuffers[i] = packets[i].Buffer;
                // The marker on the last packet ends the frame. Fragment reads it back as Last.
                packetHeaders[i] = new RtpPacketHeader()
                {
                    Marker = i == packets.Count - 1
                };
            }

            return new PacketizedVideoBuffer(width, height, dataBuffers, OutputFormat, packetHeaders);
        }

        /// <summary>
        /// Override this method to perform additional release methods upon destruction.
        /// </summary>
        protected override void DoDestroy()
        {
        }
    }
}
