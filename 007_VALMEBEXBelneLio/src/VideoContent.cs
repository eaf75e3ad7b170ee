namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Maps video types to SDP content values (RFC 4796).
    /// </summary>
    public static class VideoContent
    {
        /// <summary>
        /// Gets the SDP content value of a video type: "slides" for a screen, "main" for a camera, null if unknown.
        /// </summary>
        /// <param name="videoType">The video type.</param>
        public static string FromVideoType(VideoType videoType)
        {
            switch (videoType)
            {
                case VideoType.Screen:
                    return Sdp.Content.Slides;
                case VideoType.Camera:
                    return Sdp.Content.Main;
                // Any other value, including one outside the enum, yields null and not a default
                // content value.
                default:
                    return null;
            }
        }
    }
}
