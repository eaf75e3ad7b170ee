/*
 * Carries the outcome of one HTTP request: status, headers and content, or the exception that made
 * the attempt fail.
 */
using System;
using System.Collections.Specialized;

namespace VALMEBEX.BelneLio {

	public class HttpResponseArgs : Dynamic {

		public HttpRequestArgs RequestArgs { get; set; }

		public int StatusCode { get; set; }

		public NameValueCollection Headers { get; set; }

		public string TextContent { get; set; }

		public byte[] BinaryContent { get; set; }

		public Exception Exception { get; set; }

		/// <summary>
		/// HttpTransfer sets this to the number of retries made before this response, 0 when the
		/// first attempt produced it.
		/// </summary>
		public int Retries { get; set; }

		public HttpResponseArgs(HttpRequestArgs requestArgs) {
			RequestArgs = requestArgs;
			Headers = new NameValueCollection();
		}
	}
}
