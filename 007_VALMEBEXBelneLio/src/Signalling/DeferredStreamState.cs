/*
 * Holds a single flag recording whether messages have been received.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal class DeferredStreamState {

		public bool ReceivedMessages {
			get;
			set;
		}
	}
}
