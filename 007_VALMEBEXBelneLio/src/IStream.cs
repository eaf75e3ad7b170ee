/*
 * Base stream contract: identity, type, tag and label, local and remote send and receive
 * direction, and state, with events for direction and state changes.
 */
namespace VALMEBEX.BelneLio {

	public interface IStream {

		string Id { get; }

		string ExternalId { get; set; }

		string MediaDescriptionId { get; }

		StreamType Type { get; }

		string Tag { get; set; }

		/// <summary>
		/// Direction is read-only, while LocalDirection can be set directly and ChangeDirection
		/// reports failure as an Error.
		/// </summary>
		StreamDirection Direction { get; }

		StreamDirection LocalDirection { get; set; }

		StreamDirection RemoteDirection { get; }

		Error ChangeDirection(StreamDirection newDirection);

		string Label { get; }

		event Action0 OnDirectionChange;

		/// <summary>
		/// LocalSend and LocalReceive are settable, while their remote counterparts are read-only.
		/// </summary>
		bool LocalSend { get; set; }

		bool LocalReceive { get; set; }

		bool RemoteSend { get; }

		bool RemoteReceive { get; }

		StreamState State { get; }

		event Action0 OnStateChange;

		TransportInfo TransportInfo { get; }

	}
}
