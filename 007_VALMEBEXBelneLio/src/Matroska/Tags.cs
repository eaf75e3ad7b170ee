/*
 * An element with the Tags ID whose serialized body is just Length zero bytes, with no parsed or
 * stored tag fields.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    public class Tags : Element
    {
        public static byte[] EbmlId { get { return new byte[] { 0x12, 0x54, 0xC3, 0x67 }; } }
        public override byte[] Id { get { return EbmlId; } }

        protected override byte[] GetInnerBytes()
        {
            return new byte[Length];
        }

        public Tags()
        {
        }
    }
}
