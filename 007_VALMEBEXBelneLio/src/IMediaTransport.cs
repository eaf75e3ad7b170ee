/*
 * Internal transport view with an id, a state, a state change event passing the transport itself,
 * and Rtp parameters.
 */
namespace VALMEBEX.BelneLio {

	internal interface IMediaTransport {

		string Id { get; }

		event Action1<IMediaTransport> OnStateChange;

		MediaTransportState State { get; }

		Rtp.IParameters Parameters { get; }

	}
}
