namespace VALMEBEX.BelneLio {

	public class WebSocketReceiveArgs {

		public WebSocketOpenArgs OpenArgs { get; set; }

		public string TextMessage { get; set; }

		public byte[] BinaryMessage { get; set; }

		/// <summary>
		/// The size of the message received, in bytes.
		/// </summary>
		public int ByteCount {
			get {
				// Binary takes precedence; text counts as its UTF-8 length, so "é" counts 2 bytes.
				if (BinaryMessage != null) {
					return BinaryMessage.Length;
				}
				return TextMessage == null ? 0 : Utf8.GetByteCount(TextMessage);
			}
		}
	}
}
