namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Arguments for opening a web socket.
	/// </summary>
	public class WebSocketOpenArgs {

		public Action1<WebSocketOpenSuccessArgs> OnSuccess { get; set; }

		public Action1<WebSocketOpenFailureArgs> OnFailure { get; set; }

		/// <summary>
		/// Reports failures after the socket is open, unlike OnFailure, which covers the open
		/// itself.
		/// </summary>
		public Action1<WebSocketStreamFailureArgs> OnStreamFailure { get; set; }

		public Action1<WebSocketReceiveArgs> OnReceive { get; set; }

		/// <summary>
		/// Where received messages are posted as well, if set.
		/// </summary>
		public RelayPort RelayPort { get; set; }
	}
}
