namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Passed to OnRequestCreated after the request message is built and before it is sent.
	/// </summary>
	public class HttpRequestCreatedArgs {

		public object Sender { get; internal set; }

		/// <summary>
		/// The request that was created.
		/// </summary>
		public HttpRequestArgs RequestArgs { get; internal set; }

		public HttpRequestCreatedArgs() {
		}
	}
}
