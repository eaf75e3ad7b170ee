namespace VALMEBEX.BelneLio.Matroska
{
    /// <summary>
    /// A Matroska file.
    /// </summary>
    public class File
    {
        /// <summary>
        /// Gets or sets the Ebml element.
        /// </summary>
        public Ebml Ebml { get; set; }

        /// <summary>
        /// Gets or sets the Segment element.
        /// </summary>
        public Segment Segment { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public File()
            : base()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bytes">The raw EBML bytes.</param>
        public File(byte[] bytes)
            : this()
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                byte[] id = Element.ReadId(bytes, offset, out offset);
                byte[] buff = Element.ReadValue(bytes, offset, out offset);

                if (Element.Compare(id, Ebml.EbmlId))
                {
                    Ebml = new Ebml(buff);
                }
                else if (Element.Compare(id, Segment.EbmlId))
                {
                    Segment = new Segment(buff);
                }
                else if (Element.Compare(id, EbmlCrc32.EbmlId) || Element.Compare(id, EbmlVoid.EbmlId))
                {
                    continue;
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaFile: " + BitAssistant.GetHexString(id));
                }
            }
        }

        /// <summary>
        /// Gets the bytes.
        /// </summary>
        /// <returns>The byte array.</returns>
        public byte[] GetBytes()
        {
            var stream = new ByteOutputStream();

            if (Ebml != null)
            {
                stream.WriteBuffer(Ebml.GetBytes());
            }

            if (Segment != null)
            {
                stream.WriteBuffer(Segment.GetBytes());
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Merges a file into this one.
        /// </summary>
        /// <param name="file">The file.</param>
        public void Merge(File file)
        {
            if (file != null)
            {
                if (Ebml == null)
                {
                    Ebml = file.Ebml;
                }
                else
                {
                    Ebml.Merge(file.Ebml);
                }

                if (Segment == null)
                {
                    Segment = file.Segment;
                }
                else
                {
                    Segment.Merge(file.Segment);
                }
            }
        }
    }
}
