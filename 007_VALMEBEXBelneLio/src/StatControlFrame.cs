/*
 * Media control frame carrying a stat frame type and a timestamp.
 */
namespace VALMEBEX.BelneLio {
    internal class StatControlFrame : MediaControlFrame {

        public StatControlFrameType Type { get; set; }

        public long Timestamp { get; set; }

    }
}
