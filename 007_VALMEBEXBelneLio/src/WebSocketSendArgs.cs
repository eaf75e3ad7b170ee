namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Arguments for sending a text or binary message over a web socket.
	/// </summary>
	public class WebSocketSendArgs {

		public string TextMessage { get; set; }

		public byte[] BinaryMessage { get; set; }
	}
}
