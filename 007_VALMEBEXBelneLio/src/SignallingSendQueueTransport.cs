/*
 * Adapts a signalling client to the send queue: each item's request is sent as JSON on the
 * /message channel. The returned future resolves with the item after setting its Response, or with
 * Retry set for network failures; other failures reject it.
 */
using VALMEBEX.BelneLio.Signalling;

namespace VALMEBEX.BelneLio {
	internal class SignallingSendQueueTransport : ISendQueueTransport {
		private readonly VALMEBEX.BelneLio.Signalling.Client _Client;

		public SignallingSendQueueTransport(VALMEBEX.BelneLio.Signalling.Client client) {
			_Client = client;
		}

		public void EndBatch() {
			_Client.EndBatch();
		}

		public Future<SendItem> Send(SendItem item) {
			Promise<SendItem> promise = new Promise<SendItem>();
			DoSend(item, promise);
			return promise;
		}

		private void DoSend(SendItem item, Promise<SendItem> promise) {
			var client = _Client;

			// With a null client, item or request nothing is sent and the promise stays unsettled.
			if (client != null && item != null) {
				var request = item.Request;

				if (request != null) {
					client.Service(new VALMEBEX.BelneLio.Signalling.ServiceArgs {
						Channel = "/message",
						DataJson = request.ToJson(),
						OnSuccess = e => {
							item.Retry = false;
							item.Exception = null;
							item.Response = e.DataJson != null ? Message.FromJson(e.DataJson) : null;
							promise.Resolve(item);
						},
						OnFailure = e => {
							item.Exception = e.Exception;

							if (e.Source == VALMEBEX.BelneLio.Signalling.FailureSource.Network) {
								item.Retry = true;
								promise.Resolve(item);
							} else {
								promise.Reject(e.Exception);
							}
						}
					});
				}
			}
		}

		public void StartBatch() {
			_Client.StartBatch();
		}

		/// <summary>
		/// For any client state other than these two, both are false, so TrySendPending neither
		/// clears nor sends.
		/// </summary>
		public bool IsConnected {
			get { return _Client.State == VALMEBEX.BelneLio.Signalling.ClientState.Connected; }
		}

		public bool IsDisconnected {
			get { return _Client.State == VALMEBEX.BelneLio.Signalling.ClientState.Disconnected; }
		}
	}
}
