/*
 * Numeric codes for the SCTP parameter types this code reads or writes. Values from 0x8002 up have
 * the high bit set and 0xC000 has the top two bits set; in SCTP these bits tell a receiver how to
 * treat a parameter it does not recognize.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    class ParameterType
    {
        public const int HeartbeatInfo = 1;

        public const int IPv4Address = 5;

        public const int StateCookie = 7;

        public const int UnrecognizedParameter = 8;

        public const int CookiePreservative = 9;

        public const int HostNameAddress = 11;

        public const int SupportedAddressTypes = 12;

        public const int RandomParameter = 0x8002;

        public const int ChunkList = 0x8003;

        public const int RequestedHmacAlgorithmParameter = 0x8004;

        public const int Pad = 0x8005;

        public const int SupportedExtensionsParameter = 0x8008;

        public const int ForwardTsnSupportedParameter = 0xC000;
    }
}
