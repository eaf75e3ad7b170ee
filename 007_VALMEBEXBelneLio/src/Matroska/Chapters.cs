/*
 * Represents the Matroska Chapters element by its four-byte EBML ID. Its body is written as Length
 * zero bytes instead of chapter data.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /**
     * @ignore
     */
    public class Chapters : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x10, 0x43, 0xA7, 0x70 };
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
            // not currently supported
            return new byte[Length];
        }
    }
}
