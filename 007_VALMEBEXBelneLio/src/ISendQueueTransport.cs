/*
 * Internal transport with connection flags, batch start and end calls, and an asynchronous Send of
 * SendItems.
 */
namespace VALMEBEX.BelneLio {

	internal interface ISendQueueTransport {

		bool IsDisconnected { get; }

		bool IsConnected { get; }

		void StartBatch();

		void EndBatch();

		Future<SendItem> Send(SendItem item);

	}
}
