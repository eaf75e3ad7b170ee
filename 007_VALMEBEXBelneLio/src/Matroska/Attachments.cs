/*
 * Represents the Matroska Attachments element by its four-byte EBML ID. Serializing it yields a
 * zero-filled body as long as the element's current Length, not real attachment content.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    /**
     * @ignore
     */
    public class Attachments : Element
    {
        public static byte[] EbmlId
        {
            get
            {
                return new byte[] { 0x19, 0x41, 0xA4, 0x69 };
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
