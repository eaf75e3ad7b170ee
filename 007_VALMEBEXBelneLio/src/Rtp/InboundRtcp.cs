/*
 * A received batch of control frames with two timestamps, where Footprint is the summed DataBuffer
 * length of the frames.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    class InboundRtcp
    {
        private MediaControlFrame[] _Frames;
        /// <summary>
        /// Assigning recomputes Footprint; null gives 0.
        /// </summary>
        public MediaControlFrame[] Frames { get { return _Frames; } set { int footprint = 0; if (value != null) { foreach (var p in value) { footprint += p.DataBuffer.Length; } } Footprint = footprint; _Frames = value; } }

        public long NetworkSystemTimestamp { get; set; }

        public long TransportSystemTimestamp { get; set; }

        public int Footprint { get; private set; }

        public InboundRtcp() { }
    }
}
