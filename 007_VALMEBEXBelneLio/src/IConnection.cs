/*
 * Contract for a peer connection that negotiates session descriptions, exchanges ICE candidates
 * and exposes its streams by kind. It is generic over its own type and its stream types, so events
 * and properties hand back the concrete connection and stream classes instead of base interfaces.
 * Negotiation calls return Futures, and progress is reported through state, signalling, gathering
 * and ICE connection events. ICE servers can be assigned whole or added and removed one at a time
 * or by array.
 */
namespace VALMEBEX.BelneLio {

	/// <summary>
	/// TConnection is the implementing type itself, so handlers on the events below receive the
	/// concrete connection.
	/// </summary>
	public interface IConnection<TConnection, TStream, TAudioStream, TVideoStream, TDataStream> {

		string Id { get; }
		string CanonicalName { get; }

		string ExternalId { get; set; }

		string TieBreaker { get; set; }

		MediaProtocol MediaProtocol { get; }

		int Timeout { get; set; }

		int DeadStreamTimeout { get; set; }

		IceGatherPolicy IceGatherPolicy { get; set; }

		TrickleIcePolicy TrickleIcePolicy { get; set; }

		BundlePolicy BundlePolicy { get; set; }

		/// <summary>
		/// Error is settable here, unlike State and SignallingState, which are read-only.
		/// </summary>
		Error Error { get; set; }

		ConnectionState State { get; }

		SignallingState SignallingState { get; }

		/// <summary>
		/// Statistics are gathered asynchronously and delivered through the returned Future.
		/// </summary>
		Future<ConnectionStats> GetStats();

		event Action1<TConnection> OnIceConnectionStateChange;

		event Action1<TConnection> OnGatheringStateChange;

		/// <summary>
		/// Unlike the other events, this one passes two strings and no connection.
		/// </summary>
		event Action2<string, string> OnExternalIdChange;

		event Action2<TConnection, SessionDescription> OnLocalDescription;

		event Action2<TConnection, SessionDescription> OnRemoteDescription;

		event Action2<TConnection, Candidate> OnLocalCandidate;

		event Action2<TConnection, Candidate> OnRemoteCandidate;

		event Action1<TConnection> OnStateChange;

		event Action1<TConnection> OnSignallingStateChange;

		IceServer IceServer { get; set; }

		IceServer[] IceServers { get; set; }

		void AddIceServer(IceServer iceServer);

		void RemoveIceServer(IceServer iceServer);

		void AddIceServers(IceServer[] iceServers);

		void RemoveIceServers(IceServer[] iceServers);

		/// <summary>
		/// Streams holds every stream; the typed singular and array properties below split them by
		/// audio, video and data.
		/// </summary>
		TStream[] Streams { get; }

		/// <summary>
		/// The Has flags report presence per kind, so callers can test them before reading
		/// AudioStream, VideoStream or DataStream.
		/// </summary>
		bool HasAudio { get; }

		bool HasVideo { get; }

		bool HasData { get; }

		TAudioStream AudioStream { get; }

		TAudioStream[] AudioStreams { get; }

		TVideoStream VideoStream { get; }

		TVideoStream[] VideoStreams { get; }

		TDataStream DataStream { get; }

		TDataStream[] DataStreams { get; }

		bool LegacyTimeout { get; set; }

		IceGatheringState GatheringState { get; }

		IceConnectionState IceConnectionState { get; }

		/// <summary>
		/// CreateOffer and CreateAnswer resolve with a SessionDescription, the same type
		/// SetLocalDescription accepts, so a created description can be passed straight on to it.
		/// </summary>
		Future<SessionDescription> CreateOffer();

		Future<SessionDescription> CreateAnswer();

		/// <summary>
		/// The returned Future resolves with a Candidate, the type the candidate events also carry.
		/// </summary>
		Future<Candidate> AddRemoteCandidate(Candidate remoteCandidate);

		SessionDescription LocalDescription { get; }

		Future<SessionDescription> SetLocalDescription(SessionDescription localDescription);

		SessionDescription RemoteDescription { get; }

		/// <summary>
		/// Setting either description is asynchronous, while the LocalDescription and
		/// RemoteDescription getters read without waiting.
		/// </summary>
		Future<SessionDescription> SetRemoteDescription(SessionDescription remoteDescription);

		/// <summary>
		/// Close returns a bool at once, unlike the negotiation calls, which return Futures.
		/// </summary>
		bool Close();
	}
}
