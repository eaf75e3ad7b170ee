/*
 * Shared helpers for WebSocket classes that wrap open, stream-failure, receive and close outcomes
 * in new argument objects and pass them to the callbacks carried on the open or close arguments.
 * Each helper does nothing when the arguments or the matching callback is null. The class also
 * keeps the last round-trip time and raises an event each time a subclass sets it.
 */
using System;

namespace VALMEBEX.BelneLio {
	public class WebSocketBase {

		private static ILog _log = Log.GetLogger(typeof(WebSocketBase));

		private int _lastRoundTripTime;

		/// <summary>
		/// Callbacks run synchronously on the caller's thread with no try/catch, so an exception
		/// thrown by a callback propagates back into the raising subclass.
		/// </summary>
		protected void RaiseOpenSuccess(WebSocketOpenArgs openArgs) {
			if (openArgs != null) {
				if (openArgs.OnSuccess != null) {
					var eventArgs = new WebSocketOpenSuccessArgs();
					eventArgs.OpenArgs = openArgs;
					openArgs.OnSuccess(eventArgs);
				}
			}
		}

		protected void RaiseOpenFailure(WebSocketOpenArgs openArgs, WebSocketStatusCode statusCode, Exception exception) {
			if (openArgs != null) {
				if (openArgs.OnFailure != null) {
					var eventArgs = new WebSocketOpenFailureArgs();
					eventArgs.OpenArgs = openArgs;
					eventArgs.StatusCode = statusCode;
					eventArgs.Exception = exception;
					openArgs.OnFailure(eventArgs);
				}
			}
		}

		protected void RaiseStreamFailure(WebSocketOpenArgs openArgs, WebSocketStatusCode statusCode, Exception exception) {
			if (openArgs != null) {
				if (openArgs.OnStreamFailure != null) {
					var eventArgs = new WebSocketStreamFailureArgs();
					eventArgs.OpenArgs = openArgs;
					eventArgs.StatusCode = statusCode;
					eventArgs.Exception = exception;
					openArgs.OnStreamFailure(eventArgs);
				}
			}
		}

		/// <summary>
		/// A received message can reach two places: the OnReceive callback and the relay port,
		/// whichever are set. Each gets its own args object, so changes one receiver makes to its
		/// args are not seen by the other.
		/// </summary>
		protected void RaiseReceive(WebSocketOpenArgs openArgs, string textMessage, byte[] binaryMessage) {
			if (openArgs != null) {
				// propagate message on the Open event if it exists
				if (openArgs.OnReceive != null) {
					var eventArgs = new WebSocketReceiveArgs();
					eventArgs.OpenArgs = openArgs;
					eventArgs.TextMessage = textMessage;
					eventArgs.BinaryMessage = binaryMessage;
					openArgs.OnReceive(eventArgs);
				}

				// propagate the message over the relay port if it exists
				if (openArgs.RelayPort != null) {
					var eventArgs = new WebSocketReceiveArgs();
					eventArgs.OpenArgs = openArgs;
					eventArgs.TextMessage = textMessage;
					eventArgs.BinaryMessage = binaryMessage;
					openArgs.RelayPort.PostMessage(eventArgs);
				}
			}
		}

		protected void RaiseCloseComplete(WebSocketCloseArgs closeArgs, WebSocketStatusCode statusCode, string reason) {
			if (closeArgs != null) {
				if (closeArgs.OnComplete != null) {
					var eventArgs = new WebSocketCloseCompleteArgs();
					eventArgs.CloseArgs = closeArgs;
					eventArgs.StatusCode = statusCode;
					eventArgs.Reason = reason;
					closeArgs.OnComplete(eventArgs);
				}
			}
		}

		public int LastRoundTripTime {
			get {
				return _lastRoundTripTime;
			}
			// Setting the value raises OnLatestRoundTripTime even when it equals the old value, so
			// listeners see every measurement and not only changes.
			protected set {
				_lastRoundTripTime = value;
				RaiseOnLatestRoundTripTime(_lastRoundTripTime);
			}
		}

		public event Action1<int> OnLatestRoundTripTime;

		protected void RaiseOnLatestRoundTripTime(int value) {
			if (OnLatestRoundTripTime != null) {
				OnLatestRoundTripTime(value);
			}
		}
	}
}
