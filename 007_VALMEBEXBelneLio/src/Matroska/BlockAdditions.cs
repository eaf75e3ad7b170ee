/*
 * Represents the Matroska BlockAdditions element by its two-byte EBML ID. Its body is written as
 * Length zero bytes, and BlockGroup skips it when parsing.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /**
     * @ignore
     */
    public class BlockAdditions : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x75, 0xA1 };
            }
        }

        public override byte[] Id
        {
            get
            {
                return EbmlId;
            }
        }

        protected override byte[] GetInnerBytes()
        {
            // not supported yet
            return new byte[Length];
        }
    }
}
