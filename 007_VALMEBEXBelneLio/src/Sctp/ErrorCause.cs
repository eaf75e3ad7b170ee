/*
 * Base for SCTP error causes and the entry point that turns raw bytes into the matching subclass.
 * ParseBytes copies everything from startIndex to the end into a fresh array and reads the 16-bit
 * code from its first two bytes. It then hands that array to the subclass parser chosen by
 * ErrorCauseCode. Each subclass reads its fields at offsets relative to the cause start and
 * reports through offsetPlus how many bytes it used, while its GetBytes writes the same layout
 * back.
 */
using System;

namespace VALMEBEX.BelneLio.Sctp {
    internal abstract class ErrorCause {
        /// <summary>
        /// Set only by subclass constructors, to one of the ErrorCauseCode values.
        /// </summary>
        public int CauseCode { get; protected set; }
        public abstract byte[] GetBytes();

        public static ErrorCause ParseBytes(byte[] value, int startIndex, out int offsetPlus) {
            int causeCode;
            byte[] errorCause;
            try {
                // Copying makes offset 0 the cause header for every subclass parser. If startIndex
                // is past the end, the size is negative and this throws, which lands in the catch.
                errorCause = new byte[value.Length - startIndex];
                BitAssistant.Copy(value, startIndex, errorCause, 0, errorCause.Length);
                causeCode = Binary.FromBytes16(errorCause, 0, false);
            }
            catch (Exception) {
                offsetPlus = 0;
                return null;
            }
            // The codes are checked in the order written, and the first match wins.
            if (causeCode == ErrorCauseCode.InvalidStreamIdentifier) {
                return InvalidStreamIdentifier.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.MissingMandatoryParameter) {
                return MissingMandatoryParameter.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.StaleCookieError) {
                return StaleCookieError.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.OutOfResource) {
                return OutOfResource.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.UnresolvableAddress) {
                return UnresolvableAddress.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.UnrecognizedChunkType) {
                return UnrecognizedChunkType.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.InvalidMandatoryParameter) {
                return InvalidMandatoryParameter.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.UnrecognizedParameters) {
                return UnrecognizedParameters.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.NoUserData) {
                return NoUserData.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.CookieReceivedWhileShuttingDown) {
                return CookieReceivedWhileShuttingDown.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.RestartOfAnAssociationWithNewAddresses) {
                return RestartOfAnAssociationWithNewAddresses.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.UserInitiatedAbort) {
                return UserInitiatedAbort.ParseBytes(errorCause, out offsetPlus);
            }
            else if (causeCode == ErrorCauseCode.ProtocolViolation) {
                return ProtocolViolation.ParseBytes(errorCause, out offsetPlus);
            }
            else {
                // An unknown code yields null with offsetPlus 0, so the caller gets no length to
                // skip over.
                offsetPlus = 0;
                return null;
            }
        }
    }
}
