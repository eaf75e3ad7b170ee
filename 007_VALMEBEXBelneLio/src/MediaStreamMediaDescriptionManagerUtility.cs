/*
 * Links a stream's mute state to an SDP media description: it adds a muted attribute when the
 * local side is muted, and it reads or writes the description's IsMuted flag.
 */
namespace VALMEBEX.BelneLio
{
    internal class MediaStreamMediaDescriptionManagerUtility
    {
        internal VALMEBEX.BelneLio.Sdp.MediaDescription UpdateSdpMediaDescription(VALMEBEX.BelneLio.Sdp.MediaDescription mediaDescription, IMediaStreamMediaDescriptionRequirementsBase requirements)
        {
            // Nothing is added when the local side is not muted. The description is changed in
            // place and then returned.
            if (requirements.LocalMuted)
            {
                mediaDescription.AddMediaAttribute(new VALMEBEX.BelneLio.Sdp.MutedAttribute(true));
            }

            return mediaDescription;
        }

        internal bool CheckIfMuted(VALMEBEX.BelneLio.Sdp.MediaDescription sdpMediaDescription)
        {
            return sdpMediaDescription.IsMuted;
        }

        internal void SetMuted(bool muted, VALMEBEX.BelneLio.Sdp.MediaDescription sdpMediaDescription)
        {
            sdpMediaDescription.IsMuted = muted;
        }
    }
}
