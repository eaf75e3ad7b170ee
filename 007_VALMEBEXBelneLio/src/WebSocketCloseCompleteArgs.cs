/*
 * Outcome given to a close callback: arguments, status code, optional reason.
 */
namespace VALMEBEX.BelneLio {

	public class WebSocketCloseCompleteArgs {

		public WebSocketCloseArgs CloseArgs { get; set; }

		public WebSocketStatusCode StatusCode { get; set; }

		public string Reason { get; set; }
	}
}
