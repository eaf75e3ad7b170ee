/*
 * Constants for Video.DisplayUnit; Pixels equals DefaultDisplayUnit, so a Video using it omits the
 * field unless WriteDefaultValues is set.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    public class VideoDisplayUnit
    {
        public static long Pixels { get { return 0x00; } }
        public static long Centimeters { get { return 0x01; } }
        public static long Inches { get { return 0x02; } }
        public static long DisplayAspectRatio { get { return 0x03; } }

        public VideoDisplayUnit()
        {
        }
    }
}
