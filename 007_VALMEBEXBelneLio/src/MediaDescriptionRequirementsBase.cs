/*
 * Carries the stream identifier that ProcessSdpMediaDescription copies out of the SDP media
 * section.
 */
namespace VALMEBEX.BelneLio
{
    internal abstract class MediaDescriptionRequirementsBase
    {
        public string MediaStreamIdentifier { get; set; }
    }
}
