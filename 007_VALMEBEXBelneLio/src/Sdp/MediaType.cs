namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Specifies the media type.
    /// </summary>
    public static class MediaType
    {
        /// <summary>
        /// Audio media type.
        /// </summary>
        public static string Audio
        {
            // The strings come from CommonConstants; ToStreamType compares against these
            // properties, so they define what it recognises.
            get { return CommonConstants.ObtainAudioString(); }
        }

        /// <summary>
        /// Video media type.
        /// </summary>
        public static string Video
        {
            get { return CommonConstants.ObtainVideoString(); }
        }

        /// <summary>
        /// Text media type.
        /// </summary>
        public static string Text
        {
            get { return CommonConstants.ObtainTextString(); }
        }

        /// <summary>
        /// Application media type.
        /// </summary>
        public static string Application
        {
            get { return CommonConstants.ObtainApplicationString(); }
        }

        /// <summary>
        /// Message media type.
        /// </summary>
        public static string Message
        {
            get { return CommonConstants.ObtainMessageString(); }
        }

        /// <summary>
        /// Converts the given value from a media type string into it's equivalent <see cref="StreamType"/> value.
        /// </summary>
        /// <param name="mediaType">The media type to convert.</param>
        /// <returns>The <see cref="StreamType"/> that is equivalent to the given media type.</returns>
        public static StreamType ToStreamType(string mediaType)
        {
            // String equality here is ordinal and case-sensitive, so a differently cased media
            // type does not match.
            if (mediaType == Audio)
            {
                return StreamType.Audio;
            }
            else if (mediaType == Video)
            {
                return StreamType.Video;
            }
            else if (mediaType == Application)
            {
                return StreamType.Application;
            }
            else if (mediaType == Message)
            {
                return StreamType.Message;
            }
            else if (mediaType == Text)
            {
                return StreamType.Text;
            }

            // Null and unrecognised media types fall back to Application rather than throwing, so
            // a caller cannot tell an unknown type from a real application stream.
            return StreamType.Application;
        }

        /// <summary>
        /// Converts the given <see cref="StreamType"/> value into it's equivalent string media type.
        /// </summary>
        /// <param name="streamType">The stream type to convert.</param>
        /// <returns>The string media type that is equivalent to the given stream type.</returns>
        public static string FromStreamType(StreamType streamType)
        {
            if (streamType == StreamType.Audio)
            {
                return Audio;
            }
            else if (streamType == StreamType.Video)
            {
                return Video;
            }
            else if (streamType == StreamType.Application)
            {
                return Application;
            }
            else if (streamType == StreamType.Message)
            {
                return Message;
            }
            else if (streamType == StreamType.Text)
            {
                return Text;
            }

            // Any StreamType without a case above also yields Application, so the two conversions
            // round-trip only for the five listed types.
            return Application;
        }
    }
}
