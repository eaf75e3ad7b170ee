using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.Nack {
    /// <summary>
    /// Ring of frames indexed by extended sequence number modulo size. Used to hand back stored
    /// packets and to build generic NACKs for missing ones.
    /// </summary>
    internal class Buffer<TFrame, TBuffer, TBufferCollection, TFormat> where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> where TBuffer : MediaBuffer<TFormat, TBuffer> where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat> where TFormat : MediaFormat<TFormat> {

        private TFrame[] _FrameBuffer;
        private List<long> _RecentTimestampsUsedToNack;
        private Dictionary<long, long> _RecentNackedPacketIndexes;
        private long _HighestPacketIndex;

        public string Name { get; private set; }
        public int Length { get; private set; }

        public int RetransmissionTimeout { get; set; }

        public Buffer(string name, int size, Function1<int, TFrame[]> createArrayCallback) {
            RetransmissionTimeout = 50;
            Name = name;
            Length = size;
            _FrameBuffer = createArrayCallback(size);
            _RecentTimestampsUsedToNack = new List<long>();
            _RecentNackedPacketIndexes = new Dictionary<long, long>();
        }

        /// <summary>
        /// Returns 0 when the frame is stored, -2 when its slot holds a newer frame, and -1 when
        /// the slot holds one with the same timestamp. A stored frame overwrites any older frame in
        /// its slot.
        /// </summary>
        public int Write(TFrame frame) {
            if (!frame.Buffer.Format.IsPacketized) 
                throw new Exception("The first buffer of a frame stored to be stored in a Nack.Buffer must have a packetized format.");
            if (frame.Buffer.DataBuffers.Length != 1)
                throw new Exception("Nack.Buffer only supports a Frame.Buffer.DataBuffers.Length of one.");
            
            // Example: with size 512, sequence numbers 5 and 517 share slot 5.
            var bufferIndex = (int)(frame.Buffer.SequenceNumber % _FrameBuffer.Length);
            var exisitngFrame = _FrameBuffer[bufferIndex];

            if (exisitngFrame != null && exisitngFrame.Timestamp > frame.Timestamp)
                return -2;

            if (exisitngFrame != null && exisitngFrame.Timestamp == frame.Timestamp)
                return -1;
            
            // Keep frame so it's not lost from buffer on Free.
            frame.Buffer.DataBuffer.Keep();

            // Write frame to buffer.
            _FrameBuffer[bufferIndex] = frame;

            // Record highest packet index.
            _HighestPacketIndex = MathAssistant.Max(_HighestPacketIndex, frame.Buffer.SequenceNumber);

            // return success.
            return 0;
        }

        /// <summary>
        /// Returns true after passing the stored frame to frameCallback and freeing its data, which
        /// balances the Keep in Write. Otherwise it may raise a NACK and returns false. Numbers
        /// above the highest written index are never nacked.
        /// </summary>
        public bool Read(long sequenceNumber, int rtpSequenceNumber, long lastWrittenTimestamp, long systemTimestamp, Action1<TFrame> frameCallback, Action1<GenericNack> nackCallback) {

            // No frames in buffer can have this sequence number.
            if (sequenceNumber > _HighestPacketIndex) {
                return false;
            }

            // Use packetIndex so that we know we're checking the buffer for the index, not for some other frame.
            long packetIndex = sequenceNumber;

            // find frame with sequence number.
            TFrame frame = GetFrame(sequenceNumber);

            // frame was found:
            if (frame != null) {

                // remove frame timestamp from the list of timestamps that have been recently nacked because they've been nacked before
                _RecentTimestampsUsedToNack.Remove(frame.Timestamp);

                // remove packet index.
                _RecentNackedPacketIndexes.Remove(packetIndex);

                // Get buffer.
                TBuffer frameBuffer = frame.Buffer;

                // Raise frame.
                frameCallback(frame);

                // Free buffer data.
                frameBuffer.DataBuffer.Free();

                // return true.
                return true;
            }
            
            // If the packet index has been nacked before, we check the last time it was nacked.
            if (_RecentNackedPacketIndexes.ContainsKey(packetIndex)) {
                var lastNackTimestamp = _RecentNackedPacketIndexes[packetIndex];
                // No new NACK is sent for an index within RetransmissionTimeout ms (default 50) of
                // its last NACK. An index nacked 30 ms ago returns false.
                if (lastNackTimestamp > 0 && (systemTimestamp - lastNackTimestamp) / Constants.TicksPerMillisecond < RetransmissionTimeout) {
                    return false;
                }
            }

            if (lastWrittenTimestamp != -1) {

                // If the last written frame timestamp has been used before to nack, we don't nack using it because the nack
                // likely resulted in packets being retransmitted and they have likely been written to the buffer.
                // Retransmission is handled using RetransmissionTimeout and checking the last time the packet index was nacked.
                if (_RecentTimestampsUsedToNack.Contains(lastWrittenTimestamp)) {
                    return false;
                }

                // Track the last written frame timestamp so we don't nack using it again.
                 _RecentTimestampsUsedToNack.Add(lastWrittenTimestamp);
            }

            // Generate the nack
            var lostPacketsAfterThePacketId = _HighestPacketIndex - sequenceNumber;
            var nack = new GenericNack();
            // PacketId takes the RTP sequence number, while buffer lookups use the extended
            // sequenceNumber.
            nack.PacketId = rtpSequenceNumber;

            // Bit i covers packet sequenceNumber+i and is set when that packet is missing. It is
            // only checked while i is below the gap to the highest index. With highest 105 and
            // sequenceNumber 100, only bits 1-4 are checked.
            for (int i = 1; i <= 16; i++) {
                if (lostPacketsAfterThePacketId > i) {
                    nack.SetLostPacketIdPlus(i, GetFrame(sequenceNumber + i) == null);
                }
            }

            // Update the time this packet index was last nacked
            if (!_RecentNackedPacketIndexes.ContainsKey(packetIndex)) {
                // Only the first NACK time for an index is recorded. The entry is removed when the
                // frame is read.
                _RecentNackedPacketIndexes.Add(packetIndex, systemTimestamp);
            }

            // raise nack.
            if (nackCallback != null) {
                nackCallback(nack);
            }

            return false;
        }

        private TFrame GetFrame(long packetIndex) {
            var bufferIndex = (int)(packetIndex % _FrameBuffer.Length);
            var frame = _FrameBuffer[bufferIndex];
            // The stored sequence number must match, because another frame with the same modulo
            // index may hold the slot.
            if (frame != null && frame.Buffer.SequenceNumber == packetIndex) {
                return frame;
            }
            return default(TFrame);
        }
    }
}
