/*
 * Holds the settings of one HTTP request sent through HttpTransfer; a new instance is a POST with
 * an empty header collection, a Timeout of 15000 and MaxRetries of 0.
 */
using System.Collections.Specialized;

namespace VALMEBEX.BelneLio {

	public class HttpRequestArgs : Dynamic {

		public object Sender { get; set; }

		public HttpMethod Method { get; set; }

		public string Url { get; set; }

		public NameValueCollection Headers { get; set; }

		public string TextContent { get; set; }

		public byte[] BinaryContent { get; set; }

		public int Timeout { get; set; }

		/// <summary>
		/// HttpTransfer retries attempts that end in an exception until this many retries are made,
		/// so 0 means a single attempt.
		/// </summary>
		public int MaxRetries { get; set; }

		public Action1<HttpRequestCreatedArgs> OnRequestCreated { get; set; }

		public Action1<HttpResponseReceivedArgs> OnResponseReceived { get; set; }

		public HttpRequestArgs() {
			Method = HttpMethod.Post;
			Headers = new NameValueCollection();
			Timeout = 15000;
		}
	}
}
