/*
 * Numeric constants for TrackEntry.TrackType, exposed as static properties; VideoRecorder assigns
 * Video to its only track, and nothing here checks other values.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    public class TrackType
    {
        public static long Video { get { return 0x01; } }
        public static long Audio { get { return 0x02; } }
        public static long Complex { get { return 0x03; } }
        public static long Logo { get { return 0x10; } }
        public static long Subtitle { get { return 0x11; } }
        public static long Button { get { return 0x12; } }
        public static long Control { get { return 0x20; } }

        public TrackType()
        {
        }
    }
}
