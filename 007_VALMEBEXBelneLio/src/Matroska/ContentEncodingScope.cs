namespace VALMEBEX.BelneLio.Matroska
{
    /// <summary>
    /// Content encoding scopes.
    /// </summary>
    public class ContentEncodingScope
    {
        /// <summary>
        /// All frame data.
        /// </summary>
        public static long All
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// The track codec's private data.
        /// </summary>
        public static long CodecPrivate
        {
            get
            {
                return 2;
            }
        }

        /// <summary>
        /// Content compression by a content encoding in the next content encoding step.
        /// </summary>
        public static long ContentCompressionInNextContentEncoding
        {
            get
            {
                return 4;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ContentEncodingScope()
        {
        }
    }
}
