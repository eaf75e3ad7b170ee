/*
 * Runs request/response exchanges over one ClientWebSocket without request IDs. SendAsync appends
 * a PendingRequest to a FIFO list and writes the body as one message, and the receive loop pairs
 * each incoming message with the oldest pending entry, so the server must answer in request order.
 * A request leaves the list once, through a response, its timer, a send failure or FailAll, and
 * whichever path removes it completes it. _Lock guards the list and socket fields, and _SendLock
 * serializes writes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Sends HTTP-style requests (text or binary bodies) over one WebSocket. Each message
	/// received from the server answers the oldest request still waiting for a response.
	/// </summary>
	public class WebSocketTransfer {

		private readonly object _Lock = new object();
		/// <summary>
		/// Kept separate from _Lock so a blocked write does not stall the receive loop or timers,
		/// which only need _Lock.
		/// </summary>
		private readonly object _SendLock = new object();
		/// <summary>
		/// Oldest request first; a request is added only when its socket was open.
		/// </summary>
		private readonly LinkedList<PendingRequest> _Pending = new LinkedList<PendingRequest>();
		private ClientWebSocket _Socket;
		private CancellationTokenSource _Cancellation;
		/// <summary>
		/// Set by Shutdown so the receive failure it causes is not reported as a stream failure;
		/// Open clears it.
		/// </summary>
		private bool _Shutdown;

		private class PendingRequest {
			public HttpRequestArgs RequestArgs;
			public Action1<HttpResponseArgs> Callback;
			/// <summary>
			/// Null when the request has no positive Timeout.
			/// </summary>
			public Timer Timer;
		}

		public string Url { get; private set; }

		/// <summary>
		/// Milliseconds; set to 15000 by the constructor and read when Open starts the handshake.
		/// </summary>
		public int HandshakeTimeout { get; set; }

		public int StreamTimeout { get; set; }

		public object Sender { get; set; }

		public Action1<HttpRequestCreatedArgs> OnRequestCreated { get; set; }

		public Action1<HttpResponseReceivedArgs> OnResponseReceived { get; set; }

		public Action1<WebSocketOpenSuccessArgs> OnOpenSuccess { get; set; }

		public Action1<WebSocketOpenFailureArgs> OnOpenFailure { get; set; }

		public Action1<WebSocketStreamFailureArgs> OnStreamFailure { get; set; }

		public WebSocketTransfer(string url) {
			if (url == null) {
				throw new Exception("URL cannot be null.");
			}
			Url = ToWebSocketUrl(url);
			HandshakeTimeout = 15000;
		}

		private static string ToWebSocketUrl(string url) {
			if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) {
				return "ws://" + url.Substring("http://".Length);
			}
			if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
				return "wss://" + url.Substring("https://".Length);
			}
			return url;
		}

		/// <summary>
		/// Headers are copied onto the handshake request. Open replaces _Socket and _Cancellation
		/// with the new ones without checking for a previous socket.
		/// </summary>
		public void Open(NameValueCollection headers) {
			var socket = new ClientWebSocket();
			if (headers != null) {
				foreach (string key in headers.AllKeys) {
					socket.Options.SetRequestHeader(key, headers[key]);
				}
			}
			var cancellation = new CancellationTokenSource();
			lock (_Lock) {
				_Socket = socket;
				_Cancellation = cancellation;
				_Shutdown = false;
			}
			var handshake = new CancellationTokenSource(HandshakeTimeout);
			socket.ConnectAsync(new Uri(Url), handshake.Token).ContinueWith(delegate (Task t) {
				handshake.Dispose();
				if (t.IsFaulted || t.IsCanceled) {
					var ex = t.IsCanceled ? new Exception("WebSocket handshake timed out.") : t.Exception.GetBaseException();
					_Log.Debug(String.Format("Could not open WebSocket to {0}.", Url), ex);
					var onOpenFailure = OnOpenFailure;
					if (onOpenFailure != null) {
						// Failure arguments here carry only the exception.
						onOpenFailure(new WebSocketOpenFailureArgs() { Exception = ex });
					}
					return;
				}
				var onOpenSuccess = OnOpenSuccess;
				if (onOpenSuccess != null) {
					onOpenSuccess(new WebSocketOpenSuccessArgs());
				}
				Receive(socket, cancellation.Token);
			});
		}

		private async void Receive(ClientWebSocket socket, CancellationToken token) {
			// Reads up to 16 KiB at a time; fragments are joined into one message.
			var buffer = new byte[16384];
			try {
				while (socket.State == WebSocketState.Open) {
					using (var message = new MemoryStream()) {
						WebSocketReceiveResult result;
						do {
							result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
							message.Write(buffer, 0, result.Count);
						} while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
						if (result.MessageType == WebSocketMessageType.Close) {
							// A server close is thrown so the catch handles it like any failure:
							// all pending requests fail and a stream failure is reported.
							throw new Exception(String.Format("WebSocket closed by the server ({0}).", result.CloseStatusDescription));
						}
						// Matching is purely positional: with A and B pending, the next message
						// answers A, and B waits for the message after it.
						var pending = TakeOldest();
						if (pending == null) {
							_Log.Debug("Discarding unsolicited WebSocket message.");
							continue;
						}
						// Every received message is reported as status 200, with the body set as
						// text or bytes according to the frame type.
						var responseArgs = new HttpResponseArgs(pending.RequestArgs) { StatusCode = 200 };
						if (result.MessageType == WebSocketMessageType.Text) {
							responseArgs.TextContent = Encoding.UTF8.GetString(message.ToArray());
						} else {
							responseArgs.BinaryContent = message.ToArray();
						}
						Complete(pending, responseArgs, true);
					}
				}
			} catch (Exception ex) {
				bool shutdown;
				lock (_Lock) {
					// Read before FailAll; pending requests always fail, but the stream failure
					// callback fires only when Shutdown did not cause the error.
					shutdown = _Shutdown;
				}
				FailAll(ex);
				if (!shutdown) {
					var onStreamFailure = OnStreamFailure;
					if (onStreamFailure != null) {
						onStreamFailure(new WebSocketStreamFailureArgs() { Exception = ex });
					}
				}
			}
		}

		/// <summary>
		/// Blocks the caller until SendAsync's callback runs; with no Timeout set, it waits until a
		/// response arrives or the connection fails or shuts down.
		/// </summary>
		public HttpResponseArgs Send(HttpRequestArgs requestArgs) {
			HttpResponseArgs response = null;
			using (var done = new ManualResetEvent(false)) {
				SendAsync(requestArgs, delegate (HttpResponseArgs r) {
					response = r;
					done.Set();
				});
				done.WaitOne();
			}
			return response;
		}

		public void SendAsync(HttpRequestArgs requestArgs, Action1<HttpResponseArgs> callback) {
			ClientWebSocket socket;
			var pending = new PendingRequest() { RequestArgs = requestArgs, Callback = callback };
			lock (_Lock) {
				socket = _Socket;
				// The request is listed before its message is written, so a quick reply finds it
				// already pending.
				if (socket != null && socket.State == WebSocketState.Open) {
					_Pending.AddLast(pending);
				}
			}
			// With no open socket, the request fails at once without a created notification or
			// timer.
			if (socket == null || socket.State != WebSocketState.Open) {
				Complete(pending, new HttpResponseArgs(requestArgs) { Exception = new Exception("WebSocket is not open.") }, false);
				return;
			}
			// A per-request handler or Sender overrides the transfer-wide one.
			var onRequestCreated = requestArgs.OnRequestCreated ?? OnRequestCreated;
			if (onRequestCreated != null) {
				onRequestCreated(new HttpRequestCreatedArgs() { RequestArgs = requestArgs, Sender = requestArgs.Sender ?? Sender });
			}
			// Timeout is in milliseconds; zero or less means no timer. The timer completes the
			// request with 408 only if its Remove succeeds, so a request already answered is left
			// alone.
			if (requestArgs.Timeout > 0) {
				pending.Timer = new Timer(delegate (object state) {
					if (Remove(pending)) {
						Complete(pending, new HttpResponseArgs(requestArgs) { StatusCode = 408, Exception = new Exception("WebSocket request timed out.") }, false);
					}
				}, null, requestArgs.Timeout, Timeout.Infinite);
			}
			ArraySegment<byte> bytes;
			WebSocketMessageType type;
			if (requestArgs.BinaryContent != null) {
				bytes = new ArraySegment<byte>(requestArgs.BinaryContent);
				type = WebSocketMessageType.Binary;
			} else {
				bytes = new ArraySegment<byte>(Encoding.UTF8.GetBytes(requestArgs.TextContent ?? ""));
				type = WebSocketMessageType.Text;
			}
			try {
				lock (_SendLock) {
					// ClientWebSocket allows one send at a time
					socket.SendAsync(bytes, type, true, CancellationToken.None).Wait();
				}
			} catch (Exception ex) {
				// Remove prevents a second completion if the timer or a response already took the
				// request; the AggregateException from Wait is unwrapped to its base exception.
				if (Remove(pending)) {
					var aggregate = ex as AggregateException;
					Complete(pending, new HttpResponseArgs(requestArgs) { Exception = aggregate != null ? aggregate.GetBaseException() : ex }, false);
				}
			}
		}

		private PendingRequest TakeOldest() {
			lock (_Lock) {
				if (_Pending.Count == 0) {
					return null;
				}
				var pending = _Pending.First.Value;
				_Pending.RemoveFirst();
				return pending;
			}
		}

		private bool Remove(PendingRequest pending) {
			lock (_Lock) {
				return _Pending.Remove(pending);
			}
		}

		/// <summary>
		/// Disposes the timer before any callback. The response-received notification is raised
		/// only for real replies, never for timeouts or failures.
		/// </summary>
		private void Complete(PendingRequest pending, HttpResponseArgs responseArgs, bool received) {
			if (pending.Timer != null) {
				pending.Timer.Dispose();
			}
			if (received) {
				var onResponseReceived = pending.RequestArgs.OnResponseReceived ?? OnResponseReceived;
				if (onResponseReceived != null) {
					onResponseReceived(new HttpResponseReceivedArgs() { RequestArgs = pending.RequestArgs, Sender = pending.RequestArgs.Sender ?? Sender });
				}
			}
			if (pending.Callback != null) {
				pending.Callback(responseArgs);
			}
		}

		private void FailAll(Exception ex) {
			// The list is copied and cleared under the lock, and callbacks run after the lock is
			// released.
			var failed = new List<PendingRequest>();
			lock (_Lock) {
				failed.AddRange(_Pending.ToList());
				_Pending.Clear();
			}
			foreach (var pending in failed) {
				Complete(pending, new HttpResponseArgs(pending.RequestArgs) { Exception = ex }, false);
			}
		}

		/// <summary>
		/// Marks shutdown before closing so the receive loop's error goes unreported, waits up to 1
		/// second for the closing handshake, then cancels, disposes and fails every pending
		/// request; with no socket it only fails pending requests.
		/// </summary>
		public void Shutdown() {
			ClientWebSocket socket;
			CancellationTokenSource cancellation;
			lock (_Lock) {
				_Shutdown = true;
				socket = _Socket;
				cancellation = _Cancellation;
				_Socket = null;
				_Cancellation = null;
			}
			if (socket != null) {
				try {
					if (socket.State == WebSocketState.Open) {
						socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "shutdown", CancellationToken.None).Wait(1000);
					}
				} catch (Exception ex) {
					_Log.Debug("Could not close WebSocket.", ex);
				}
				if (cancellation != null) {
					cancellation.Cancel();
				}
				socket.Dispose();
			}
			FailAll(new Exception("WebSocket transfer was shut down."));
		}

		private static ILog _Log = Log.GetLogger(typeof(WebSocketTransfer));
	}
}
