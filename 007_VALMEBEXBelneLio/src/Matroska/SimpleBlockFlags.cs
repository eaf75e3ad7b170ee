/*
 * Named flag byte values for SimpleBlock; VideoRecorder sets Keyframe on blocks that hold key
 * frames.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    public class SimpleBlockFlags : BlockFlags
    {
        public static byte Keyframe { get { return BitAssistant.CastByte(0x80); } }
        public static byte Discardable { get { return 0x01; } }

        public SimpleBlockFlags()
        {
        }
    }
}
