/*
 * Reads and writes the payload of the 6D80 container as a list of ContentEncoding children. The
 * bytes constructor walks ID/size/payload triples, builds one ContentEncoding per matching child,
 * skips CRC-32 and Void entries and logs any other ID. GetInnerBytes concatenates each child's own
 * encoding, and the base GetBytes then wraps that output with this element's ID and size.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /// <summary>
    /// Settings for several content encoding mechanisms like compression or encryption.
    /// </summary>
    public class ContentEncodings : Element
    {
        /// <summary>
        /// EBML ID '6D80'.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                // A new array is returned on every get, so callers cannot change the ID shared by
                // other instances.
                return new byte[] { 0x6D, 0x80 };
            }
        }

        public override byte[] Id
        {
            get
            {
                return EbmlId;
            }
        }

        /// <summary>
        /// Settings for one content encoding like compression or encryption.
        /// </summary>
        public ContentEncoding[] ContentEncodingElements { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ContentEncodings()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bytes">The raw EBML bytes.</param>
        public ContentEncodings(byte[] bytes)
            : this()
        {
            // This local list hides the property of the same name, which is only assigned through
            // this. below.
            var ContentEncodingElements = new System.Collections.Generic.List<ContentEncoding>();

            int offset = 0;
            while (offset < bytes.Length)
            {
                // ReadId and ReadValue both move offset forward through their out parameter, so
                // the loop ends once the last payload is read.
                byte[] id = ReadId(bytes, offset, out offset);
                byte[] buff = ReadValue(bytes, offset, out offset);

                if (Compare(id, ContentEncoding.EbmlId))
                {
                    ContentEncodingElements.Add(new ContentEncoding(buff));
                }
                else if (Compare(id, EbmlCrc32.EbmlId) || Compare(id, EbmlVoid.EbmlId))
                {
                    continue;
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaContentEncodings: " + BitAssistant.GetHexString(id));
                }
            }

            // With no ContentEncoding children the property stays null, not an empty array, and
            // GetInnerBytes then writes nothing.
            if (ContentEncodingElements.Count > 0)
            {
                this.ContentEncodingElements = ContentEncodingElements.ToArray();
            }
        }

        /// <summary>
        /// Gets the inner bytes.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            ByteOutputStream stream = new ByteOutputStream();

            if (ContentEncodingElements != null)
            {
                foreach (var ContentEncodingElement in ContentEncodingElements)
                {
                    // Children are written in array order, each with its own ID, size and payload.
                    stream.WriteBuffer(ContentEncodingElement.GetBytes());
                }
            }

            return stream.ToArray();
        }
    }
}
