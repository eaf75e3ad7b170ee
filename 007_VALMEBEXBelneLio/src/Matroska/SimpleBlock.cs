/*
 * A Block carrying the SimpleBlock element ID; parsing and serialization come entirely from the
 * Block base class.
 */
namespace VALMEBEX.BelneLio.Matroska
{
    public class SimpleBlock : Block
    {
        public static byte[] EbmlId { get { return new byte[] { 0xA3 }; } }
        public override byte[] Id { get { return EbmlId; } }

        public SimpleBlock()
        {
        }

        public SimpleBlock(byte[] bytes)
            : base(bytes)
        {
        }
    }
}
