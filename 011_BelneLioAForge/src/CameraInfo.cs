/*
 * Holds a camera's display name and moniker string as two settable properties.
 */
namespace VALMEBEX.BelneLio.AForge
{
    public class CameraInfo
    {
        public string Name { get; set; }

        public string MonikerString { get; set; }
    }
}
