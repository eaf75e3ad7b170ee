/*
 * An error for a 401 Unauthorized response, holding the NONCE and REALM attributes it came with,
 * if any. GetDescription appends each value, or "missing" when that attribute is null.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
    public class UnauthorizedStunError : Error
    {
        public NonceAttribute Nonce { get; private set; }

        public RealmAttribute Realm { get; private set; }

        public override string GetDescription()
        {
            var str = Code.ToString();
            if (Message == null)
            {
                Message = "Server responded with 401 Unauthorized.";
            }
            var message = Message;
            return str + " " + message.Trim() + " Nonce: " + (Nonce != null ? Nonce.Value : "missing") + " Realm: " + (Realm != null ? Realm.Value : "missing");
        }

        public UnauthorizedStunError() : this(null)
        {
        }

        public UnauthorizedStunError(string message) : this(null, null, message)
        {
        }

        /// <summary>
        /// A null message becomes the default text here, so the fallback in GetDescription is
        /// reached only if Message is null when it runs.
        /// </summary>
        public UnauthorizedStunError(NonceAttribute nonce, RealmAttribute realm, string message) : base(ErrorCode.StunUnauthorized, message ?? "Server responded with 401 Unauthorized.")
        {
            Nonce = nonce;
            Realm = realm;
        }
    }
}
