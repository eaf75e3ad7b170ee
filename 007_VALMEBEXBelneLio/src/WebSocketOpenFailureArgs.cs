/*
 * Reports a failed open: open arguments, status code and the causing exception.
 */
using System;

namespace VALMEBEX.BelneLio {

	public class WebSocketOpenFailureArgs {

		public WebSocketOpenArgs OpenArgs { get; set; }

		public WebSocketStatusCode StatusCode { get; set; }

		public Exception Exception { get; set; }
	}
}
