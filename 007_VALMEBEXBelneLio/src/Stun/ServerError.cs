/*
 * An error for a 500 Server Error response. The constructor already replaces a null message with
 * the default text, so GetDescription's own fallback applies only if Message is null when it runs.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
    public class ServerError : Error
    {
        public override string GetDescription()
        {
            var str = Code.ToString();
            if (Message == null)
            {
                Message = "Server responded with 500 Server Error.";
            }
            var message = Message;
            return str + " " + message.Trim();
        }

        public ServerError() : this(null)
        {
        }

        public ServerError(string message) : base(ErrorCode.StunServerError, message ?? "Server responded with 500 Server Error.")
        {
        }
    }
}
