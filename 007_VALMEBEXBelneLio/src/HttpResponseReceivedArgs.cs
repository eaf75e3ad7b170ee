namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Passed to OnResponseReceived once the response headers arrive, before the body is read.
	/// </summary>
	public class HttpResponseReceivedArgs {

		public object Sender { get; internal set; }

		/// <summary>
		/// The request whose response was received.
		/// </summary>
		public HttpRequestArgs RequestArgs { get; internal set; }

		public HttpResponseReceivedArgs() {
		}
	}
}
