/*
 * Models one 4-byte telephone-event payload. ReadFrom parses it from a buffer, and WriteTo writes
 * it back at the same offsets. The internal Start, StartTimestamp and StartDuration values are
 * never written by WriteTo.
 */
namespace VALMEBEX.BelneLio.Dtmf
{
    public class Packet
    {
        public int EventCode { get; set; }

        public bool End { get; set; }

        public int Volume { get; set; }

        /// <summary>
        /// Counted in clock ticks, not milliseconds.
        /// </summary>
        public int Duration { get; set; }

        internal bool Start { get; set; }

        internal long StartTimestamp { get; set; }

        internal int StartDuration { get; set; }

        public Packet()
        {
            EventCode = 0;
            End = true;
            Volume = 0;
            // 800 ticks is 100 ms at the default 8000 Hz clock rate.
            Duration = 800;
        }

        public static Packet ReadFrom(DataBuffer dataBuffer)
        {
            // A buffer shorter than the fixed payload yields null, which the Receiver logs as
            // malformed.
            if (dataBuffer.Length < 4)
            {
                return null;
            }

            return new Packet()
            {
                EventCode = dataBuffer.Read8(0),
                End = dataBuffer.Read1(1, 0),
                Volume = dataBuffer.Read6(1, 2),
                Duration = dataBuffer.Read16(2)
            };
        }

        public int GetLength()
        {
            return 4;
        }

        public void WriteTo(DataBuffer dataBuffer)
        {
            dataBuffer.Write8(EventCode, 0);
            dataBuffer.Write1(End, 1, 0);
            dataBuffer.Write6(Volume, 1, 2);
            dataBuffer.Write16(Duration, 2);
        }
    }
}
