namespace VALMEBEX.BelneLio.Matroska
{
    /// <summary>
    /// EBML header element.
    /// </summary>
    public class Ebml : Element
    {
        /// <summary>
        /// EBML ID '1A45DFA3'.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x1A, 0x45, 0xDF, 0xA3 };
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
        /// The version of EBML parser used to create the file.
        /// </summary>
        public long EbmlVersion { get; set; }

        /// <summary>
        /// The minimum EBML version a parser has to support to read this file.
        /// </summary>
        public long EbmlReadVersion { get; set; }

        /// <summary>
        /// The maximum length of an Element ID.
        /// </summary>
        public long EbmlMaxIdLength { get; set; }

        /// <summary>
        /// The maximum length of an Element Data Size.
        /// </summary>
        public long EbmlMaxSizeLength { get; set; }

        /// <summary>
        /// A string that describes the type of document that follows.
        /// </summary>
        public string DocType { get; set; }

        /// <summary>
        /// The version of `DocType` interpreter used to create this file.
        /// </summary>
        public long DocTypeVersion { get; set; }

        /// <summary>
        /// The minimum `DocType` version and interpreter has to support to read this file.
        /// </summary>
        public long DocTypeReadVersion { get; set; }

        /// <summary>
        /// The default value for `EbmlVersion`.
        /// </summary>
        public static long DefaultEbmlVersion
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// The default value for `EbmlReadVersion`.
        /// </summary>
        public static long DefaultEbmlReadVersion
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// The default value for `EbmlMaxIdLength`.
        /// </summary>
        public static long DefaultEbmlMaxIdLength
        {
            get
            {
                return 4;
            }
        }

        /// <summary>
        /// The default value for `EbmlMaxSizeLength`.
        /// </summary>
        public static long DefaultEbmlMaxSizeLength
        {
            get
            {
                return 8;
            }
        }

        /// <summary>
        /// The default value for `DocType`.
        /// </summary>
        public static string DefaultDocType
        {
            get
            {
                return "matroska";
            }
        }

        /// <summary>
        /// The default value for `DocTypeVersion`.
        /// </summary>
        public static long DefaultDocTypeVersion
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// The default value for `DocTypeReadVersion`.
        /// </summary>
        public static long DefaultDocTypeReadVersion
        {
            get
            {
                return 1;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public Ebml()
            : base()
        {
            EbmlVersion = DefaultEbmlVersion;
            EbmlReadVersion = DefaultEbmlReadVersion;
            EbmlMaxIdLength = DefaultEbmlMaxIdLength;
            EbmlMaxSizeLength = DefaultEbmlMaxSizeLength;
            DocType = DefaultDocType;
            DocTypeVersion = DefaultDocTypeVersion;
            DocTypeReadVersion = DefaultDocTypeReadVersion;
        }

        private static byte[] EbmlVersionId = new byte[] { 0x42, 0x86 };
        private static byte[] EbmlReadVersionId = new byte[] { 0x42, 0xF7 };
        private static byte[] EbmlMaxIdLengthId = new byte[] { 0x42, 0xF2 };
        private static byte[] EbmlMaxSizeLengthId = new byte[] { 0x42, 0xF3 };
        private static byte[] DocTypeId = new byte[] { 0x42, 0x82 };
        private static byte[] DocTypeVersionId = new byte[] { 0x42, 0x87 };
        private static byte[] DocTypeReadVersionId = new byte[] { 0x42, 0x85 };

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="bytes">The raw EBML bytes.</param>
        public Ebml(byte[] bytes)
            : this()
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                byte[] id = ReadId(bytes, offset, out offset);
                byte[] buff = ReadValue(bytes, offset, out offset);

                if (Compare(id, EbmlVersionId))
                {
                    EbmlVersion = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, EbmlReadVersionId))
                {
                    EbmlReadVersion = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, EbmlMaxIdLengthId))
                {
                    EbmlMaxIdLength = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, EbmlMaxSizeLengthId))
                {
                    EbmlMaxSizeLength = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, DocTypeId))
                {
                    DocType = ReadString(buff);
                }
                else if (Compare(id, DocTypeVersionId))
                {
                    DocTypeVersion = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, DocTypeReadVersionId))
                {
                    DocTypeReadVersion = ReadUnsignedInteger(buff);
                }
                else if (Compare(id, EbmlCrc32.EbmlId) || Compare(id, EbmlVoid.EbmlId))
                {
                    continue;
                }
                else
                {
                    Log.Warn("Unrecognized ID in MatroskaEbml: " + BitAssistant.GetHexString(id));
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

            if (WriteDefaultValues || EbmlVersion != DefaultEbmlVersion)
            {
                WriteUnsignedInteger(EbmlVersion, EbmlVersionId, stream);
            }

            if (WriteDefaultValues || EbmlReadVersion != DefaultEbmlReadVersion)
            {
                WriteUnsignedInteger(EbmlReadVersion, EbmlReadVersionId, stream);
            }

            if (WriteDefaultValues || EbmlMaxIdLength != DefaultEbmlMaxIdLength)
            {
                WriteUnsignedInteger(EbmlMaxIdLength, EbmlMaxIdLengthId, stream);
            }

            if (WriteDefaultValues || EbmlMaxSizeLength != DefaultEbmlMaxSizeLength)
            {
                WriteUnsignedInteger(EbmlMaxSizeLength, EbmlMaxSizeLengthId, stream);
            }

            if (WriteDefaultValues || DocType != DefaultDocType)
            {
                if (DocType != null)
                {
                    WriteString(DocType, DocTypeId, stream);
                }
            }

            if (WriteDefaultValues || DocTypeVersion != DefaultDocTypeVersion)
            {
                WriteUnsignedInteger(DocTypeVersion, DocTypeVersionId, stream);
            }

            if (WriteDefaultValues || DocTypeReadVersion != DefaultDocTypeReadVersion)
            {
                WriteUnsignedInteger(DocTypeReadVersion, DocTypeReadVersionId, stream);
            }

            return stream.ToArray();
        }

        /// <summary>
        /// Merges another element into this one.
        /// </summary>
        /// <param name="ebml">The other element.</param>
        public void Merge(Ebml ebml)
        {
        }
    }
}
