/*
 * An error for a 432 Missing Username response. GetDescription joins the code's string form with
 * the trimmed message. If the message is null, it stores a default text on the first call, and
 * that text stays for later calls.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
    public class MissingUsernameError : Error
    {
        public override string GetDescription()
        {
            var str = Code.ToString();
            if (Message == null)
            {
                Message = "Server responded with 432 Missing Username.";
            }
            var message = Message;
            return str + " " + message.Trim();
        }

        public MissingUsernameError() : this(null)
        {
        }

        public MissingUsernameError(string message) : base(ErrorCode.StunMissingUsername, message)
        {
        }
    }
}
