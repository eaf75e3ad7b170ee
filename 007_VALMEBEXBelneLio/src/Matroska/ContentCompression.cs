/*
 * Parses and writes a Matroska ContentCompression element: an algorithm number that defaults to 0,
 * and optional raw settings bytes.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /**
     * @ignore
     */
    public class ContentCompression : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x50, 0x34 };
            }
        }

        public override byte[] Id
        {
            get
            {
                return EbmlId;
            }
        }

        private static byte[] ContentCompAlgoId = new byte[] { 0x42, 0x54 };
        private static byte[] ContentCompSettingsId = new byte[] { 0x42, 0x55 };
        public long ContentCompAlgo
        {
            get;
            set;
        }

        public byte[] ContentCompSettings
        {
            get;
            set;
        }

        public static long DefaultContentCompAlgo
        {
            get
            {
                return 0;
            }
        }

        public ContentCompression()
            : base()
        { }

        /// <summary>
        /// Reads children until the buffer ends and keeps the settings as raw value bytes. Unknown
        /// IDs are logged, while CRC-32 and Void children are passed over silently.
        /// </summary>
        public ContentCompression(byte[] bytes)
            : this()
        {
            int index = 0;
            while (index < bytes.Length)
            {
                byte[] id = ReadId(bytes, index, out index);
                byte[] value = ReadValue(bytes, index, out index);

                if (Compare(id, ContentCompAlgoId))
                {
                    ContentCompAlgo = ReadUnsignedInteger(value);
                }
                else if (Compare(id, ContentCompSettingsId))
                {
                    ContentCompSettings = value;
                }
                else if (!Compare(id, EbmlCrc32.EbmlId) && !Compare(id, EbmlVoid.EbmlId))
                {
                    Log.Warn("Unrecognized ID in MatroskaContentCompression: " + BitAssistant.GetHexString(id));
                }
            }
        }

        protected override byte[] GetInnerBytes()
        {
            ByteOutputStream stream = new ByteOutputStream();

            // Algorithm 0 is left out unless WriteDefaultValues is set, and settings are written
            // only when present.
            if (WriteDefaultValues || ContentCompAlgo != DefaultContentCompAlgo)
            {
                WriteUnsignedInteger(ContentCompAlgo, ContentCompAlgoId, stream);
            }

            if (ContentCompSettings != null)
            {
                Write(ContentCompSettings, ContentCompSettingsId, stream);
            }

            return stream.ToArray();
        }
    }
}
