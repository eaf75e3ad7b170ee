/*
 * Carries one request through the send queue: its response, promise, index for putting it back
 * into pending, batch flag, send count, retry backoff and last failure.
 */
namespace VALMEBEX.BelneLio {
    internal class SendItem {
		public Message Request { get; set; }
		public Message Response { get; set; }
		public Promise<Message> Promise { get; set; }
		public int ResendIndex { get; set; } = 0;
		public bool LastInBatch { get; set; } = false;
		public int SendCounter { get; set; } = 0;
		public int SendBackoff { get; set; } = 0;
		public bool Retry { get; set; } = false;
		public System.Exception Exception { get; set; }
	}
}
