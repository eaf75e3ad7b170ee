/*
 * Bundles a pending promise of channels with a token and a timestamp, all set through the
 * constructor and still replaceable through public setters.
 */
namespace VALMEBEX.BelneLio
{
    internal class ClientRegistrationInfo
    {
        public Promise<Channel[]> Promise { get; set; }

        public string Token { get; set; }

        public long Timestamp { get; set; }

        public ClientRegistrationInfo(Promise<Channel[]> promise, string token, long timestamp)
        {
            Promise = promise;
            Token = token;
            Timestamp = timestamp;
        }
    }
}
