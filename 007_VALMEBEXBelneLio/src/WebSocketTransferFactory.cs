/*
 * Builds WebSocketTransfer instances through a replaceable static hook, falling back to the
 * constructor.
 */
namespace VALMEBEX.BelneLio {

	public class WebSocketTransferFactory {

		public static Function1<string, WebSocketTransfer> CreateWebSocketTransfer { get; set; }

		/// <summary>
		/// An unset hook is filled with the default on first use, and a hook that returns null also
		/// falls back to a plain transfer.
		/// </summary>
		public static WebSocketTransfer GetWebSocketTransfer(string url) {
			if (CreateWebSocketTransfer == null) {
				CreateWebSocketTransfer = DefaultCreateWebSocketTransfer;
			}
			var createWebSocketTransfer = CreateWebSocketTransfer;
			var transfer = createWebSocketTransfer(url);
			if (transfer == null) {
				transfer = DefaultCreateWebSocketTransfer(url);
			}
			return transfer;
		}

		internal static WebSocketTransfer DefaultCreateWebSocketTransfer(string url) {
			return new WebSocketTransfer(url);
		}
	}
}
