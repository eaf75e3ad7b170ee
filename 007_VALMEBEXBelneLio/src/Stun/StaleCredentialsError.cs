/*
 * An error for a 430 Stale Credentials response. GetDescription joins the code's string form with
 * the trimmed message, and stores a default text on the first call if the message is null.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
    public class StaleCredentialsError : Error
    {
        public override string GetDescription()
        {
            var str = Code.ToString();
            if (Message == null)
            {
                Message = "Server responded with 430 Stale Credentials.";
            }
            var message = Message;
            return str + " " + message.Trim();
        }

        public StaleCredentialsError() : this(null)
        {
        }

        public StaleCredentialsError(string message) : base(ErrorCode.StunStaleCredentials, message)
        {
        }
    }
}
