/*
 * ASN.1 class values, already shifted into the identifier byte's top two bits.
 */
namespace VALMEBEX.BelneLio.Asn1
{
    internal class Class
    {
        public const int Universal = 0x0;
        public const int Application = 0x40; // 64
        public const int ContextSpecific = 0x80; // 128
        public const int Private = 0xc0; // 192
    }
}
