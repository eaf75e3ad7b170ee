namespace VALMEBEX.BelneLio {

	/// <summary>
	/// One end of a <see cref="WebSocketReceiverRelay"/>: what is posted on one port reaches the listeners of the other.
	/// </summary>
	public class RelayPort {

		private readonly WebSocketReceiverRelay _relay;

		public RelayPort(WebSocketReceiverRelay relay) {
			_relay = relay;
		}

		public void PostMessage(WebSocketReceiveArgs args) {
			// The port passes itself so the relay knows which side posted and delivers to the
			// other side.
			_relay.PostMessage(args, this);
		}

		public void AddEventListener(Action1<WebSocketReceiveArgs> listener) {
			_relay.AddEventListener(listener, this);
		}

		public void RemoveEventListener(Action1<WebSocketReceiveArgs> listener) {
			_relay.RemoveEventListener(listener, this);
		}
	}
}
