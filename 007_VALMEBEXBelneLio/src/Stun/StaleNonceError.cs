/*
 * An error for a 438 Stale Nonce response that can carry the NONCE and REALM attributes from that
 * response. Every constructor passes through to the three-argument one, which leaves the message
 * null unless one is given.
 */
using System;

namespace VALMEBEX.BelneLio.Stun
{
    public class StaleNonceError : Error
    {
        public NonceAttribute Nonce { get; private set; }

        public RealmAttribute Realm { get; private set; }

        public override string GetDescription()
        {
            var str = Code.ToString();
            if (Message == null)
            {
                Message = "Server responded with 438 Stale Nonce.";
            }
            var message = Message;
            // Adds each attribute's value, or "missing" when that attribute is null. Example: a
            // nonce of "n1" with no realm ends with " Nonce: n1 Realm: missing".
            return str + " " + message.Trim() + " Nonce: " + (Nonce != null ? Nonce.Value : "missing") + " Realm: " + (Realm != null ? Realm.Value : "missing");
        }

        public StaleNonceError() : this(null, null, null)
        {
        }

        public StaleNonceError(string message) : this(message, null, null)
        {
        }

        public StaleNonceError(NonceAttribute nonce, RealmAttribute realm) : this(null, nonce, realm)
        {
        }

        public StaleNonceError(string message, NonceAttribute nonce, RealmAttribute realm) : base(ErrorCode.StunStaleNonce, message)
        {
            Nonce = nonce;
            Realm = realm;
        }
    }
}
