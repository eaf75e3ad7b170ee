/*
 * Keeps recently sent RTP packets in a fixed ring, each stored at its sequence number modulo the
 * size. Write stores a frame's header and payload pairs and frees any payload it evicts, while
 * Read returns a slot only if its header still matches; one lock guards the array.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    internal class SendBuffer<TFrame, TBuffer, TBufferCollection, TFormat>
        where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
        where TBuffer : MediaBuffer<TFormat, TBuffer>
        where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
        where TFormat : MediaFormat<TFormat>
    {
        public string Name { get; private set; }

        public int Length
        {
            get { return _RtpPacketCache.Length; }
        }

        private object _IoLock = new object();

        private PacketPair[] _RtpPacketCache;

        public SendBuffer(string name, int size)
        {
            Name = name;
            _RtpPacketCache = new PacketPair[size];
        }

        /// <summary>
        /// Returns true only if a packetized buffer with at least one data buffer is found;
        /// otherwise the cache is left unchanged.
        /// </summary>
        public bool Write(TFrame frame)
        {
            var state = false;
            lock (_IoLock)
            {
                var index = frame.Buffers.Length - 1;
                DataBuffer[] dataBuffers = null;
                TBuffer packetizedBuffer = null;
                PacketPair packetPair = null;
                // Scans from the last buffer backwards and stops at the first packetized one, so
                // the last such buffer in the frame is used.
                for (; dataBuffers == null && index >= 0; index--)
                {
                    var buffer = frame.Buffers[index];
                    if (buffer.Format.IsPacketized)
                    {
                        dataBuffers = buffer.DataBuffers;
                        packetizedBuffer = buffer;
                    }
                }
                if (dataBuffers != null)
                {
                    for (var i = 0; i < dataBuffers.Length; i++)
                    {
                        // Each stored payload is held until a later packet takes its slot and
                        // frees it.
                        dataBuffers[i].Keep();
                        packetPair = new PacketPair(packetizedBuffer.RtpHeaders[i], dataBuffers[i]);
                        var sequenceNumber = packetPair.Header.SequenceNumber;
                        // With size 256, sequence numbers 300 and 556 both land in slot 44, so the
                        // newer packet evicts the older one.
                        var priorPacket = _RtpPacketCache[sequenceNumber % Length];
                        if (priorPacket != null)
                        {
                            priorPacket.Payload.Free();
                        }
                        _RtpPacketCache[sequenceNumber % Length] = packetPair;
                        state = true;
                    }
                }
                else
                {
                    state = false;
                }
            }
            return state;
        }

        public PacketPair Read(int rtpSequenceNumber)
        {
            PacketPair packetPair = null;
            lock (_IoLock)
            {
                packetPair = _RtpPacketCache[rtpSequenceNumber % Length];
            }
            // A mismatch means another packet has since taken the slot, such as 556 when 300 is
            // requested.
            if (packetPair == null || packetPair.Header.SequenceNumber != rtpSequenceNumber)
            {
                return null;
            }
            return packetPair;
        }
    }
}
