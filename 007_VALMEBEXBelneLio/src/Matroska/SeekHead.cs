/*
 * Parses a Matroska seek head into its Seek entries and serializes them back in the same order.
 * Only Seek children are kept. CRC-32 and Void children are dropped silently, and other IDs are
 * logged and ignored.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    using VALMEBEX.BelneLio.Matroska;
    using System.Collections.Generic;

    public class SeekHead : Element
    {
        public static byte[] EbmlId => new byte[] { 0x11, 0x4D, 0x9B, 0x74 };

        public override byte[] Id => EbmlId;

        public Seek[] Seeks
        {
            get;
            set;
        }

        public SeekHead()
        {
        }

        /// <summary>
        /// Walks the body as consecutive ID/value pairs, building one Seek from each Seek child's
        /// value bytes.
        /// </summary>
        public SeekHead(byte[] bytes)
            : this()
        {
            var seeksList = new List<Seek>();
            var pos = 0;
            while (pos < bytes.Length)
            {
                var id = ReadId(bytes, pos, out pos);
                var val = ReadValue(bytes, pos, out pos);
                if (Compare(id, Seek.EbmlId))
                {
                    seeksList.Add(new Seek(val));
                }
                else if (!Compare(id, EbmlCrc32.EbmlId) &&
                    !Compare(id, EbmlVoid.EbmlId))
                {
                    Log.Warn("Unrecognized ID in MatroskaSeekHead: " + BitAssistant.GetHexString(id));
                }
            }
            // Seeks stays null, not an empty array, when the body holds no Seek entries, so
            // readers must check for null.
            if (seeksList.Count > 0)
            {
                Seeks = seeksList.ToArray();
            }
        }

        /// <summary>
        /// A null Seeks array yields an empty body.
        /// </summary>
        protected override byte[] GetInnerBytes()
        {
            var outputStream = new ByteOutputStream();
            if (Seeks != null)
            {
                foreach (var seek in Seeks)
                {
                    outputStream.WriteBuffer(seek.GetBytes());
                }
            }
            return outputStream.ToArray();
        }
    }
}
