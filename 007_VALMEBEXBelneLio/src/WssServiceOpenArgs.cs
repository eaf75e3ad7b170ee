/*
 * Carries the inputs for opening the media service as plain settable properties with no logic:
 * gateway messaging and event callbacks, a timeout, the request messages, the promise that
 * receives the result, and the server address and token.
 */
namespace VALMEBEX.BelneLio
{
    using VALMEBEX.BelneLio.Sdp;

    internal class WssServiceOpenArgs
    {
        public Function1<VALMEBEX.BelneLio.Message, Future<VALMEBEX.BelneLio.Message>> SendToGateway { get; set; }

        public int NoWebSocketMediaServerTimeout { get; set; }

        public string RequestingConnectionId { get; set; }

        public Action1<NoWebSocketMediaServersAvailableEventArgs> RaiseNoWebSocketMediaServersAvailable { get; set; }

        public Promise<VALMEBEX.BelneLio.Message> Promise { get; set; }

        public VALMEBEX.BelneLio.Message GatewayRequestMessage { get; set; }

        public VALMEBEX.BelneLio.Message WmsRequestMessage { get; set; }

        public string WmsUrl { get; set; }

        public string WmsAccessToken { get; set; }

        public WssServiceOpenArgs()
        {
        }
    }
}
