namespace VALMEBEX.BelneLio.Matroska
{
    /// <summary>
    /// CRC-32 element.
    /// </summary>
    public class EbmlCrc32 : Element
    {
        /// <summary>
        /// EBML ID 'BF'.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0xBF };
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
        /// The data of the element.
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets the inner bytes.
        /// </summary>
        /// <returns>The inner bytes.</returns>
        protected override byte[] GetInnerBytes()
        {
            // Data is returned as is, without a copy. It must be set before GetBytes, which reads
            // its Length.
            return this.Data;
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public EbmlCrc32()
            : base()
        {
        }
    }
}
