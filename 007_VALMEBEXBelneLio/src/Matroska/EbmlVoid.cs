namespace VALMEBEX.BelneLio.Matroska
{
    public class EbmlVoid : Element
    {
        /// <summary>
        /// EBML ID 'EC'.
        /// </summary>
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0xEC };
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
        public EbmlVoid()
            : base()
        {
        }
    }
}
