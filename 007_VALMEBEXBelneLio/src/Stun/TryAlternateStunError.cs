/*
 * An error for a 300 Try Alternate response that carries the ALTERNATE-SERVER attribute, if any.
 * The constructor is internal, so only code in the same assembly can create it.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
    // https://tools.ietf.org/html/rfc3489#section-11.2.10

    public class TryAlternateStunError : Error
    {
        public AlternateServerAttribute AlternateServer { get; private set; }

        internal TryAlternateStunError(string message, AlternateServerAttribute alternateServer) : base(ErrorCode.StunTryAlternate, message)
        {
            AlternateServer = alternateServer;
        }

        public override string GetDescription()
        {
            var str = Code.ToString();
            // A null message is replaced by the default text and stored, so later calls reuse it.
            if (Message == null)
            {
                Message = "Server responded with 300 Try Alternate.";
            }
            var message = Message;
            str = str + " " + message.Trim();
            // When the attribute is present, its ToString() is appended; otherwise a note that it
            // is missing is appended.
            if (AlternateServer != null)
            {
                return str + " " + AlternateServer.ToString();
            }
            return str + " Alternate server attribute missing.";
        }
    }
}
