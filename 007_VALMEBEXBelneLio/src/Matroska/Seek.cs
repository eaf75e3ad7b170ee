/*
 * Holds one Matroska seek entry, an element ID and a position, parsed from the child elements of
 * its body and written back as two unsigned integers. CRC-32 and Void children are skipped
 * silently, while other unknown IDs are logged and ignored.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    using VALMEBEX.BelneLio.Matroska;

    public class Seek : Element
    {
        public static byte[] EbmlId => new byte[] { 0x4D, 0xBB };

        public override byte[] Id => EbmlId;

        public long SeekId
        {
            get;
            set;
        }

        public long SeekPosition
        {
            get;
            set;
        }

        private static byte[] SeekIdId => new byte[] { 0x53, 0xAB };

        private static byte[] SeekPositionId => new byte[] { 0x53, 0xAC };

        public Seek()
        {
        }

        /// <summary>
        /// Each loop step reads an ID and its value, with ReadId and ReadValue advancing pos past
        /// them. A repeated child overwrites the earlier value.
        /// </summary>
        public Seek(byte[] bytes)
            : this()
        {
            var pos = 0;
            while (pos < bytes.Length)
            {
                var id = ReadId(bytes, pos, out pos);
                var val = ReadValue(bytes, pos, out pos);
                if (Compare(id, SeekIdId))
                {
                    SeekId = ReadUnsignedInteger(val);
                }
                else if (Compare(id, SeekPositionId))
                {
                    SeekPosition = ReadUnsignedInteger(val);
                }
                else if (!Compare(id, EbmlCrc32.EbmlId) &&
                    !Compare(id, EbmlVoid.EbmlId))
                {
                    Log.Warn("Unrecognized ID in MatroskaSeek: " + BitAssistant.GetHexString(id));
                }
            }
        }

        /// <summary>
        /// Both fields are always written, SeekId first and then SeekPosition, even when they are
        /// left at 0.
        /// </summary>
        protected override byte[] GetInnerBytes()
        {
            var outputStream = new ByteOutputStream();
            WriteUnsignedInteger(SeekId, SeekIdId, outputStream);
            WriteUnsignedInteger(SeekPosition, SeekPositionId, outputStream);
            return outputStream.ToArray();
        }
    }
}
