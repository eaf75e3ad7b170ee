/*
 * Carries the backoff value reported when no media servers are available.
 */
namespace VALMEBEX.BelneLio {
	public class NoMediaServersAvailableEventArgs {

		public int Backoff { get; private set; }

		public NoMediaServersAvailableEventArgs(int backoff) {
			Backoff = backoff;
		}
	}
}
