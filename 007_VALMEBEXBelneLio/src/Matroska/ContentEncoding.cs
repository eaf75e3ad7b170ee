namespace VALMEBEX.BelneLio.Matroska
{
    /// <summary>
    /// Settings for a content encoding.
    /// </summary>
    public class ContentEncoding : Element
    {
        /// <summary>
        /// EBML ID '6240'.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                // A new array is built on every call, so a caller that modifies the returned ID
                // cannot change the ID used by other parsing or writing.
                return new byte[] { 0x62, 0x40 };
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
        /// Order in which multiple content encodings are applied to frame bytes.
        /// </summary>
        public long ContentEncodingOrder { get; set; }

        /// <summary>
        /// How a content encoding scope should be handled.
        /// </summary>
        public long ContentEncodingScope { get; set; }

        /// <summary>
        /// A value comprised of a collection of flags which describe a type of content encoding.
        /// </summary>
        public long ContentEncodingType { get; set; }

        /// <summary>
        /// Settings indicating that a specific type of content encoding is compression.
        /// </summary>
        public ContentCompression ContentCompression { get; set; }

        /// <summary>
        /// The default value for `ContentEncodingOrder`.
        /// </summary>
        public static long DefaultContentEncodingOrder
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// The default value for `ContentEncodingScope`.
        /// </summary>
        public static long DefaultContentEncodingScope
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// The default value for `ContentEncodingType`.
        /// </summary>
        public static long DefaultContentEncodingType
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public ContentEncoding()
            : base()
        {
            // Scope defaults to 1, while order and type default to 0, which a long already holds.
            // Setting scope here means a new element, and a parsed one with no scope child, both
            // keep the default.
            ContentEncodingScope = DefaultContentEncodingScope;
        }

        private static byte[] ContentEncodingOrderId = new byte[] { 0x50, 0x31 };
        private static byte[] ContentEncodingScopeId = new byte[] { 0x50, 0x32 };
        private static byte[] ContentEncodingTypeId = new byte[] { 0x50, 0x33 };

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bytes">The raw EBML bytes.</param>
        public ContentEncoding(byte[] bytes)
            : this()
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                // The ID is read first, then the size. Each out parameter moves offset past what
                // was read, so each pass consumes one whole child.
                byte[] id = ReadId(bytes, offset, out offset);
                byte[] buff = ReadValue(bytes, offset, out offset);

                if (Compare(id, ContentEncodingOrderId))
                {
                    // Repeated children are not rejected; the last one read wins.
                    ContentEncodingOrder = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, ContentEncodingScopeId))
                {
                    ContentEncodingScope = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, ContentEncodingTypeId))
                {
                    ContentEncodingType = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, ContentCompression.EbmlId))
                {
                    ContentCompression = new ContentCompression(buff);
                }
                else if (Compare(id, EbmlCrc32.EbmlId) || Compare(id, EbmlVoid.EbmlId))
                {
                    // CRC-32 and Void children are skipped without checking or keeping their
                    // contents; offset has already moved past them.
                    continue;
                }
                else
                {
                    // Unknown children are logged and skipped, and parsing carries on.
                    Log.Warn("Unrecognized ID in MatroskaContentEncoding: " + BitAssistant.GetHexString(id));
                }
            }
        }

        /// <summary>
        /// Gets the inner bytes.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            ByteOutputStream stream = new ByteOutputStream();

            // A field equal to its default is left out unless WriteDefaultValues is set, since a
            // reader applying the same defaults recovers it.
            if (WriteDefaultValues || ContentEncodingOrder != DefaultContentEncodingOrder)
            {
                WriteUnsignedInteger(ContentEncodingOrder, ContentEncodingOrderId, stream);
            }

            if (WriteDefaultValues || ContentEncodingScope != DefaultContentEncodingScope)
            {
                WriteUnsignedInteger(ContentEncodingScope, ContentEncodingScopeId, stream);
            }

            if (WriteDefaultValues || ContentEncodingType != DefaultContentEncodingType)
            {
                WriteUnsignedInteger(ContentEncodingType, ContentEncodingTypeId, stream);
            }

            if (ContentCompression != null)
            {
                // The nested element's GetBytes adds its own ID and size, so it is written as a
                // complete child.
                stream.WriteBuffer(ContentCompression.GetBytes());
            }

            return stream.ToArray();
        }
    }
}
