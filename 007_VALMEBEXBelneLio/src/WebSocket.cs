/*
 * Wraps one ClientWebSocket as a single-connection client. Open connects with a time limit on the
 * handshake and, once connected, starts an async receive loop that joins fragments into whole
 * messages. Send queues messages under a lock, and a single SendQueued loop drains the queue one
 * message at a time. Close clears the shared state first and then runs the closing handshake. All
 * mutable state is guarded by _lock, and the current ClientWebSocket also serves as a generation
 * marker: background loops compare their socket with _socket, and once Close or Reset clears or
 * replaces it, those loops stop reporting failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A client web socket (on <see cref="ClientWebSocket"/>). Messages are sent in order, one at a time;
	/// received messages go to the open arguments' <c>OnReceive</c> and <c>RelayPort</c>.
	/// </summary>
	public class WebSocket : WebSocketBase, IWebSocket {

		private static ILog _log = Log.GetLogger(typeof(WebSocket));

		/// <summary>
		/// Milliseconds before ConnectAsync is cancelled; a cancelled handshake is reported as an
		/// open failure with GoingAway.
		/// </summary>
		private const int HandshakeTimeout = 15000;

		/// <summary>
		/// Guards every field below; it is held only for short state changes, never across an await
		/// or a callback.
		/// </summary>
		private readonly object _lock = new object();
		/// <summary>
		/// The head message stays queued while it is being sent and is dequeued only after
		/// SendAsync finishes.
		/// </summary>
		private readonly Queue<WebSocketSendArgs> _sendQueue = new Queue<WebSocketSendArgs>();
		/// <summary>
		/// Non-null from Open until Close or Reset; background loops compare against it to tell
		/// whether they are still current.
		/// </summary>
		private ClientWebSocket _socket;
		/// <summary>
		/// Cancels the receive loop's pending ReceiveAsync when Close tears the connection down.
		/// </summary>
		private CancellationTokenSource _cancellation;
		private WebSocketOpenArgs _openArgs;
		/// <summary>
		/// True only after the handshake succeeded with no Close in between; _closing is set by
		/// Close and cleared by the next Open; _sending marks that a SendQueued loop owns the
		/// queue.
		/// </summary>
		private bool _open;
		private bool _closing;
		private bool _sending;
		/// <summary>
		/// Sum of the UTF-8 or binary sizes of the queued messages, including the one in flight.
		/// </summary>
		private int _bufferedAmount;

		/// <summary>
		/// The URL (ws://, wss://, http:// or https://) of the web socket server.
		/// </summary>
		public string RequestUrl { get; private set; }

		public WebSocket(string requestUrl) {
			if (requestUrl == null) {
				throw new Exception("URL cannot be null.");
			}
			RequestUrl = ToWebSocketUrl(requestUrl);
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

		// the URL without its query (which may hold an access token)
		private string LogUrl {
			get {
				var index = RequestUrl.IndexOf('?');
				return index < 0 ? RequestUrl : RequestUrl.Substring(0, index);
			}
		}

		/// <summary>
		/// The number of bytes queued for sending but not sent yet.
		/// </summary>
		public int BufferedAmount {
			get {
				lock (_lock) {
					return _bufferedAmount;
				}
			}
		}

		public bool IsOpen {
			get {
				lock (_lock) {
					// False during the handshake, and false from the moment Close starts even
					// while the socket is still finishing its close.
					return _open && !_closing;
				}
			}
		}

		public bool Secure {
			get {
				// Because of the constructor's rewrite, an https URL also counts as secure here.
				return RequestUrl.StartsWith("wss://", StringComparison.OrdinalIgnoreCase);
			}
		}

		public void Open(WebSocketOpenArgs openArgs) {
			var socket = new ClientWebSocket();
			var cancellation = new CancellationTokenSource();
			lock (_lock) {
				// A second Open throws until Close or a failed open sets _socket back to null.
				if (_socket != null) {
					throw new Exception("The web socket is already open or opening.");
				}
				_socket = socket;
				_cancellation = cancellation;
				_openArgs = openArgs;
				// _closing is cleared so a Close from an earlier session cannot cancel this one.
				_open = false;
				_closing = false;
			}

			Uri uri;
			try {
				// An unparsable URL is reported as an open failure with InvalidData rather than
				// thrown, and Reset first frees the slot so Open can be called again.
				uri = new Uri(RequestUrl);
			} catch (Exception ex) {
				Reset(socket);
				RaiseOpenFailure(openArgs, WebSocketStatusCode.InvalidData, ex);
				return;
			}

			var handshake = new CancellationTokenSource(HandshakeTimeout);
			socket.ConnectAsync(uri, handshake.Token).ContinueWith(delegate (Task t) {
				handshake.Dispose();
				if (t.IsFaulted || t.IsCanceled) {
					var ex = t.IsCanceled ? new Exception("Web socket handshake timed out.") : t.Exception.GetBaseException();
					_log.Debug(string.Format("Could not open web socket to {0}.", LogUrl), ex);
					Reset(socket);
					RaiseOpenFailure(openArgs, t.IsCanceled ? WebSocketStatusCode.GoingAway : WebSocketStatusCode.Abnormal, ex);
					return;
				}
				bool closing;
				// Close may have run during the handshake; reading _closing and setting _open in
				// one lock decides atomically whether this connection counts as open.
				lock (_lock) {
					closing = _closing;
					_open = !closing;
				}
				if (closing) {
					RaiseOpenFailure(openArgs, WebSocketStatusCode.GoingAway, new Exception("Web socket was closed while opening."));
					return;
				}
				RaiseOpenSuccess(openArgs);
				// Receiving starts only after the success callback, so no message is delivered
				// before the caller hears that the open succeeded.
				Receive(socket, openArgs, cancellation.Token);
			});
		}

		/// <summary>
		/// Shared state is cleared only if socket is still the current one, so a late failure from
		/// an old connection cannot wipe a newer session; the socket is disposed in either case.
		/// </summary>
		private void Reset(ClientWebSocket socket) {
			lock (_lock) {
				if (_socket == socket) {
					_socket = null;
					_cancellation = null;
					_open = false;
					_sendQueue.Clear();
					_bufferedAmount = 0;
					_sending = false;
				}
			}
			socket.Dispose();
		}

		/// <summary>
		/// Runs until the socket leaves Open, the server closes, or ReceiveAsync throws (including
		/// when Close cancels token). Because the method is async void, the catch below handles
		/// every exception, including ones thrown by receive callbacks.
		/// </summary>
		private async void Receive(ClientWebSocket socket, WebSocketOpenArgs openArgs, CancellationToken token) {
			// Each read takes up to 64 KiB; larger messages arrive over several reads and are
			// joined in message.
			var buffer = new byte[65536];
			try {
				while (socket.State == WebSocketState.Open) {
					using (var message = new MemoryStream()) {
						WebSocketReceiveResult result;
						do {
							result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token).ConfigureAwait(false);
							message.Write(buffer, 0, result.Count);
						} while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);

						if (result.MessageType == WebSocketMessageType.Close) {
							// The server's close code is cast directly to WebSocketStatusCode, so
							// 1001 becomes enum value 1001; a close frame without a code becomes
							// NoStatus.
							var statusCode = result.CloseStatus.HasValue ? (WebSocketStatusCode)(int)result.CloseStatus.Value : WebSocketStatusCode.NoStatus;
							// If Close has already run, or another socket has replaced this one,
							// the loop exits without reporting anything.
							if (!IsClosing(socket)) {
								try {
									// Echoes a normal close; errors are swallowed because the
									// stream failure is reported just below regardless.
									await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
								} catch (Exception) { }
								Reset(socket);
								RaiseStreamFailure(openArgs, statusCode, new Exception(string.Format("Web socket closed by the server ({0}).", result.CloseStatusDescription)));
							}
							return;
						}

						if (result.MessageType == WebSocketMessageType.Text) {
							// Text frames are decoded as UTF-8 and binary frames are passed as
							// bytes, so each receive gets exactly one of the two.
							RaiseReceive(openArgs, Encoding.UTF8.GetString(message.ToArray()), null);
						} else {
							RaiseReceive(openArgs, null, message.ToArray());
						}
					}
				}
			} catch (Exception ex) {
				// Also reached when Close cancels the token; IsClosing is then true and nothing is
				// reported.
				if (!IsClosing(socket)) {
					_log.Debug(string.Format("Web socket to {0} failed.", LogUrl), ex);
					Reset(socket);
					RaiseStreamFailure(openArgs, WebSocketStatusCode.Abnormal, ex);
				}
			}
		}

		private bool IsClosing(ClientWebSocket socket) {
			lock (_lock) {
				// True when Close has started or socket is no longer the current connection,
				// meaning its errors are stale.
				return _closing || _socket != socket;
			}
		}

		/// <summary>
		/// Throws unless the socket is open; otherwise queues the message and returns. Only the
		/// caller that flips _sending from false to true runs SendQueued, so if A and then B are
		/// sent, B waits in the queue while A's loop sends A and then picks up B.
		/// </summary>
		public void Send(WebSocketSendArgs sendArgs) {
			if (sendArgs == null) {
				throw new Exception("Send arguments cannot be null.");
			}
			ClientWebSocket socket;
			lock (_lock) {
				if (!_open || _closing || _socket == null) {
					throw new Exception("The web socket is not open.");
				}
				socket = _socket;
				_sendQueue.Enqueue(sendArgs);
				_bufferedAmount += ByteCount(sendArgs);
				if (_sending) {
					return;
				}
				_sending = true;
			}
			SendQueued(socket);
		}

		private static int ByteCount(WebSocketSendArgs sendArgs) {
			// Binary takes precedence when both are set, matching the send path; for example,
			// "héllo" counts as 6 bytes.
			if (sendArgs.BinaryMessage != null) {
				return sendArgs.BinaryMessage.Length;
			}
			return sendArgs.TextMessage == null ? 0 : Encoding.UTF8.GetByteCount(sendArgs.TextMessage);
		}

		// ClientWebSocket allows one send at a time: sends the queue in order, then stops
		private async void SendQueued(ClientWebSocket socket) {
			while (true) {
				WebSocketSendArgs sendArgs;
				WebSocketOpenArgs openArgs;
				lock (_lock) {
					// The loop exits and clears _sending once the queue is empty, and exits
					// without touching _sending once its socket is no longer current.
					if (_socket != socket || _sendQueue.Count == 0) {
						if (_socket == socket) {
							_sending = false;
						}
						return;
					}
					sendArgs = _sendQueue.Peek();
					openArgs = _openArgs;
				}

				try {
					if (sendArgs.BinaryMessage != null) {
						await socket.SendAsync(new ArraySegment<byte>(sendArgs.BinaryMessage), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
					} else {
						// A null text message goes out as an empty text frame.
						await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(sendArgs.TextMessage ?? string.Empty)), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
					}
				} catch (Exception ex) {
					// A failed send ends the connection as Abnormal, and Reset drops the rest of
					// the queue, unless Close is already under way.
					if (!IsClosing(socket)) {
						_log.Debug(string.Format("Could not send a message over the web socket to {0}.", LogUrl), ex);
						Reset(socket);
						RaiseStreamFailure(openArgs, WebSocketStatusCode.Abnormal, ex);
					}
					return;
				}

				lock (_lock) {
					// The socket check keeps a finished send from dequeuing a message that belongs
					// to a later connection.
					if (_socket == socket && _sendQueue.Count > 0) {
						_sendQueue.Dequeue();
						_bufferedAmount -= ByteCount(sendArgs);
					}
				}
			}
		}

		public void Close() {
			Close(new WebSocketCloseArgs());
		}

		/// <summary>
		/// State is cleared before any I/O, so IsOpen turns false at once, Send starts throwing,
		/// and background loops see their socket as stale. RaiseCloseComplete is always called:
		/// immediately when nothing is open (including on a second Close), otherwise after the
		/// closing handshake.
		/// </summary>
		public void Close(WebSocketCloseArgs closeArgs) {
			ClientWebSocket socket;
			CancellationTokenSource cancellation;
			lock (_lock) {
				socket = _socket;
				cancellation = _cancellation;
				_closing = true;
				_open = false;
				_socket = null;
				_cancellation = null;
				_sendQueue.Clear();
				_bufferedAmount = 0;
				_sending = false;
			}

			if (socket == null) {
				RaiseCloseComplete(closeArgs, WebSocketStatusCode.Normal, null);
				return;
			}

			// For example, while the socket is still connecting no closing handshake is possible,
			// so the receive token is cancelled and the socket disposed at once.
			if (socket.State != WebSocketState.Open) {
				if (cancellation != null) {
					cancellation.Cancel();
				}
				socket.Dispose();
				RaiseCloseComplete(closeArgs, WebSocketStatusCode.Normal, null);
				return;
			}

			// Allows the closing handshake 5 seconds. A timeout or fault reports Abnormal with a
			// message as the reason; otherwise the server's close code and description are
			// reported.
			var timeout = new CancellationTokenSource(5000);
			socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", timeout.Token).ContinueWith(delegate (Task t) {
				timeout.Dispose();
				var statusCode = WebSocketStatusCode.Normal;
				string reason = null;
				if (t.IsFaulted || t.IsCanceled) {
					statusCode = WebSocketStatusCode.Abnormal;
					reason = t.IsCanceled ? "Web socket close timed out." : t.Exception.GetBaseException().Message;
				} else if (socket.CloseStatus.HasValue) {
					statusCode = (WebSocketStatusCode)(int)socket.CloseStatus.Value;
					reason = socket.CloseStatusDescription;
				}
				if (cancellation != null) {
					cancellation.Cancel();
				}
				socket.Dispose();
				RaiseCloseComplete(closeArgs, statusCode, reason);
			});
		}
	}
}
