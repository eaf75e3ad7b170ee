/*
 * Pairs two relay ports so that a message posted from one port reaches the listeners registered on
 * the other. Each port's listener list is locked on its own. Posting iterates over a copy of the
 * list, so a listener may add or remove listeners while dispatch runs. A listener that throws is
 * logged, and the remaining listeners still run.
 */
namespace VALMEBEX.BelneLio {

	using System;
	using System.Collections.Generic;

	public class WebSocketReceiverRelay {

		public RelayPort Port1 { get; protected set; }
		public RelayPort Port2 { get; protected set; }

		private readonly List<Action1<WebSocketReceiveArgs>> _port1Listeners = new List<Action1<WebSocketReceiveArgs>>();
		private readonly List<Action1<WebSocketReceiveArgs>> _port2Listeners = new List<Action1<WebSocketReceiveArgs>>();

		public WebSocketReceiverRelay() {
			this.Port1 = new RelayPort(this);
			this.Port2 = new RelayPort(this);
		}

		public void PostMessage(WebSocketReceiveArgs args, RelayPort sender) {

			var listenersToInvoke = GetListenersToInvoke(sender);

			lock (listenersToInvoke) {

				foreach (var listener in listenersToInvoke.ToArray()) {
					try {
						listener(args);
					} catch (Exception e) {
						Log.Error(string.Format("Listener invocation failed: {0}", e.Message));
					}
				}
			}
		}

		public void AddEventListener(Action1<WebSocketReceiveArgs> listener, RelayPort receiver) {
			var listeners = GetListeners(receiver);
			lock (listeners) {
				// Adding the same delegate twice is ignored, so a single Remove fully detaches it.
				if (!listeners.Contains(listener)) {
					listeners.Add(listener);
				}
			}
		}

		public void RemoveEventListener(Action1<WebSocketReceiveArgs> listener, RelayPort receiver) {
			var listeners = GetListeners(receiver);
			lock (listeners) {
				listeners.Remove(listener);
			}
		}

		/// <summary>
		/// Messages cross over: a send from Port1 reaches Port2's listeners, and the reverse. Any
		/// other port, including null, throws.
		/// </summary>
		private List<Action1<WebSocketReceiveArgs>> GetListenersToInvoke(RelayPort sendingPort) {
			if (sendingPort == this.Port1) {
				return _port2Listeners;
			} else if (sendingPort == this.Port2) {
				return _port1Listeners;
			} else {
				throw new Exception("The port provided is neither Port1 or Port2");
			}
		}

		private List<Action1<WebSocketReceiveArgs>> GetListeners(RelayPort receivingPort) {
			if (receivingPort == this.Port1) {
				return _port1Listeners;
			} else if (receivingPort == this.Port2) {
				return _port2Listeners;
			} else {
				throw new Exception("The port provided is neither Port1 or Port2");
			}
		}
	}
}
