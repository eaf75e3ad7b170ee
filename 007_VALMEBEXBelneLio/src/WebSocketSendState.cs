/*
 * Pairs a send request's arguments with its request bytes in one object.
 */
namespace VALMEBEX.BelneLio {

	class WebSocketSendState {
		public WebSocketSendArgs SendArgs { get; set; }
		public byte[] RequestBytes { get; set; }
	}

}
