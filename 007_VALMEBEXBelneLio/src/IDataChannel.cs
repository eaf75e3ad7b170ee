/*
 * Contract for a data channel with label, ordering, subprotocol and state, which sends strings or
 * bytes asynchronously and delivers received data through a handler.
 */
namespace VALMEBEX.BelneLio {

	public interface IDataChannel<TDataChannel> {

		string Label { get; }

		bool Ordered { get; }

		string Subprotocol { get; }

		bool IsInternal { get; }

		/// <summary>
		/// OnReceive is a delegate property, not an event, so assigning it replaces any earlier
		/// handler rather than adding one.
		/// </summary>
		Action1<DataChannelReceiveArgs> OnReceive {get;set;}

		string Id { get; }

		DataChannelState State { get; }

		event Action1<TDataChannel> OnStateChange;

		Future<object> SendDataString(string dataString);

		/// <summary>
		/// Both send methods return Future&lt;object&gt;, so completion is observed the same way
		/// for text and binary data.
		/// </summary>
		Future<object> SendDataBytes(DataBuffer dataBytes);

		DataChannelInfo Info { get; }

	}
}
