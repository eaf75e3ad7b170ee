/*
 * Passed to open-success callbacks, carrying the open arguments when they are set.
 */
namespace VALMEBEX.BelneLio {

	public class WebSocketOpenSuccessArgs {

		public WebSocketOpenArgs OpenArgs { get; set; }
	}
}
