/*
 * Numeric codes 1 to 13 for the SCTP error causes. Each ErrorCause subclass stores one as
 * CauseCode and writes it as its first 16 bits, and ErrorCause.ParseBytes picks a parser by
 * comparing against them.
 */
namespace VALMEBEX.BelneLio.Sctp {
    internal class ErrorCauseCode {
        public const int InvalidStreamIdentifier = 1;
        public const int MissingMandatoryParameter = 2;
        public const int StaleCookieError = 3;
        public const int OutOfResource = 4;
        public const int UnresolvableAddress = 5;
        public const int UnrecognizedChunkType = 6;
        public const int InvalidMandatoryParameter = 7;
        public const int UnrecognizedParameters = 8;
        public const int NoUserData = 9;
        public const int CookieReceivedWhileShuttingDown = 10;
        public const int RestartOfAnAssociationWithNewAddresses = 11;
        public const int UserInitiatedAbort = 12;
        public const int ProtocolViolation = 13;
    }
}
