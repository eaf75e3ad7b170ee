/*
 * Carries the backoff value reported when no WebSocket media servers are available.
 */
namespace VALMEBEX.BelneLio {
	public class NoWebSocketMediaServersAvailableEventArgs {

		public int Backoff { get; private set; }

		public NoWebSocketMediaServersAvailableEventArgs(int backoff) {
			Backoff = backoff;
		}
	}
}
