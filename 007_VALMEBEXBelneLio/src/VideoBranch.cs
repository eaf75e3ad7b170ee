/*
 * Specializes the generic media branch for video by binding its type parameters to the video
 * types, giving the branch a fixed label and overriding how a track list becomes an array.
 */
namespace VALMEBEX.BelneLio
{
    public class VideoBranch : MediaBranch<IVideoOutput, IVideoOutputCollection, IVideoInput, IVideoInputCollection, IVideoElement, VideoSource, VideoSink, VideoPipe, VideoTrack, VideoBranch, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IVideoElement
    {
        public override string Label
        {
            get
            {
                return "Video Branch";
            }
        }

        public VideoBranch(VideoTrack[] tracks) : base(tracks)
        {
        }

        /// <summary>
        /// ToArray copies the list, so later changes to the list leave the returned array
        /// unchanged; an empty list yields an empty array.
        /// </summary>
        protected override VideoTrack[] ArrayFromTracks(System.Collections.Generic.List<VideoTrack> tracks)
        {
            return tracks.ToArray();
        }
    }
}
