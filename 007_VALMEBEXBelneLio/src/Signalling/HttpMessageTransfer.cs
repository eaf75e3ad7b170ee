/*
 * Sends messages over HTTP. It converts the message request arguments to HTTP request arguments,
 * passes them to the HttpTransfer obtained from the factory at construction, and converts the HTTP
 * response back. The async form does the response conversion inside the transfer's callback, then
 * calls the caller's callback with the result.
 */
using System;

namespace VALMEBEX.BelneLio.Signalling {
	internal class HttpMessageTransfer : MessageTransfer {
		private HttpTransfer HttpTransfer;

		public HttpMessageTransfer() {
			HttpTransfer = HttpTransferFactory.GetHttpTransfer();
		}

		public override MessageResponseArgs SendMessages(MessageRequestArgs requestArgs) {
			var httpRequestArgs = MessageRequestArgsToHttpRequestArgs(requestArgs);
			var httpResponseArgs = HttpTransfer.Send(httpRequestArgs);
			return HttpResponseArgsToMessageResponseArgs(httpResponseArgs);
		}

		public override void SendMessagesAsync(MessageRequestArgs requestArgs, Action1<MessageResponseArgs> callback) {
			var httpRequestArgs = MessageRequestArgsToHttpRequestArgs(requestArgs);
			HttpTransfer.SendAsync(httpRequestArgs, (httpResponseArgs) => {
				var messageResponseArgs = HttpResponseArgsToMessageResponseArgs(httpResponseArgs);
				callback(messageResponseArgs);
			});
		}

		/// <summary>
		/// Any exception from shutting down the transfer is discarded.
		/// </summary>
		public override void Shutdown() {
			try {
				HttpTransfer.Shutdown();
			} catch (Exception) {
			}
		}
	}
}
