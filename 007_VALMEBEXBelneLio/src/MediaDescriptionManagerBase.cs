/*
 * Gives each SDP media section a stream identifier. ProcessSdpMediaDescription reads the media
 * stream id attribute of the section at the given index, or adds a new one, and stores that tag on
 * both the requirements and this manager. Subclasses override the virtual methods to do more.
 */
using VALMEBEX.BelneLio.Sdp;

namespace VALMEBEX.BelneLio
{
    internal abstract class MediaDescriptionManagerBase
    {
        public static string SyncroniseMediaIdentification(MediaDescription sdpMediaDescription, int index)
        {
            var attribute = sdpMediaDescription.GetMediaStreamIdentifierAttribute();
            if (attribute == null)
            {
                // With no attribute, the section's position becomes its tag: index 2 yields "2".
                // The new attribute is written into the description, so later reads find it.
                var generatedTag = index.ToString();
                sdpMediaDescription.AddMediaAttribute(new MediaStreamIdAttribute(generatedTag));
                return generatedTag;
            }
            else
            {
                return attribute.IdentificationTag;
            }
        }        

        public virtual Error ProcessSdpMediaDescription(MediaDescriptionRequirementsBase mediaRequirements, Sdp.Message sdpMessage, int index, bool isLocalDescription, bool isRenegotiation, bool isOffer)
        {
            mediaRequirements.MediaStreamIdentifier = SyncroniseMediaIdentification(sdpMessage.MediaDescriptions[index], index);
            MediaStreamIdentifier = mediaRequirements.MediaStreamIdentifier;
            return null;
        }

        public string MediaStreamIdentifier { get; set; }

        public bool LocalCouldBenefitFromTrasnportCC { get; protected set; }

        /// <summary>
        /// Does nothing in this class; subclasses that override it do the work.
        /// </summary>
        public virtual void RemoveSupportForTransportCC(MediaDescription sdpMediaDescription)
        {

        }
    }
}
