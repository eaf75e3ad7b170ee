namespace VALMEBEX.BelneLio.Matroska
{
    /// <summary>
    /// The index for a video track.
    /// </summary>
    public class Cues : Element
    {
        /// <summary>
        /// EBML ID '1C53BB6B'.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x1C, 0x53, 0xBB, 0x6B };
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
        /// Gets the inner bytes.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            return new byte[Length];
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public Cues()
            : base()
        {
        }
    }
}
