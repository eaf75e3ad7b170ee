/*
 * Carries the callback that Close invokes when the close finishes.
 */
namespace VALMEBEX.BelneLio {

	public class WebSocketCloseArgs {

		public Action1<WebSocketCloseCompleteArgs> OnComplete { get; set; }
	}
}
