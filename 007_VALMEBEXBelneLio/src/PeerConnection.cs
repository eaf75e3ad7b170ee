/*
 * Direct peer-to-peer connection that runs offer/answer signalling with one remote client. An
 * offerer is built from the remote ClientInfo; when opened it creates and sends an offer, and
 * later ProcessAnswer takes the remote connection id and SDP from the answer. An answerer is built
 * from a received PeerConnectionOffer, holds the offer's SDP until DoOpen, then applies it and
 * replies with an answer. Messages passing through Send are stamped with the remote connection id
 * and addressed to the remote user, device and client ids. Update messages from the peer are
 * applied in timestamp order, and TCP local candidates are not raised.
 */
using System;

namespace VALMEBEX.BelneLio {
	public class PeerConnection : ManagedConnection {

		private static readonly ILog _Log = Log.GetLogger(typeof(PeerConnection));

		public PeerRole Role { get; private set; }
		public ClientInfo RemoteClientInfo { get; private set; }

		/// <summary>
		/// SDP offer taken in the answerer constructor and applied to the internal connection only
		/// when DoOpen runs; it stays null for an offerer.
		/// </summary>
		private SessionDescription _PendingRemoteDescription;
		/// <summary>
		/// Timestamp of the last applied update message. The value -1 means none has been applied
		/// yet, so the first update is always accepted.
		/// </summary>
		private long _LastUpdateTimestamp = -1;

		internal PeerConnection(object sharedLock, string applicationId, string channelId, string userId,
			string deviceId, string clientId, Function1<Message,Future<Message>> send, ClientInfo remoteClientInfo,
			AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
			: base(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, ConnectionType.Peer, audioStream, videoStream, dataStream, null) {

			// The offerer starts without a remote connection id or tag; ProcessAnswer fills them
			// in from the answer.
			RemoteClientInfo = remoteClientInfo;
			RemoteConnectionId = null;
			RemoteTag = null;

			Role = PeerRole.Offerer;

			// Candidate events from the internal connection are relayed through the handlers at
			// the end of the class and detached again in DetachInternalEventHandlers.
			InternalConnection.OnLocalCandidate += OnInternalConnectionLocalCandidate;
			InternalConnection.OnRemoteCandidate += OnInternalConnectionRemoteCandidate;
		}

		internal PeerConnection(object sharedLock, string applicationId, string channelId, string userId,
			string deviceId, string clientId, Function1<Message,Future<Message>> send, PeerConnectionOffer peerConnectionOffer,
			AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
			: base(sharedLock, applicationId, channelId, userId, deviceId, clientId, send, ConnectionType.Peer, audioStream, videoStream, dataStream, null) {

			// The answerer learns the remote connection id and tag from the offer itself.
			RemoteClientInfo = peerConnectionOffer.RemoteClientInfo;
			RemoteConnectionId = peerConnectionOffer.RemoteConnectionId;
			RemoteTag = peerConnectionOffer.ConnectionTag;

			Role = PeerRole.Answerer;

			_PendingRemoteDescription = peerConnectionOffer.Offer;

			InternalConnection.OnLocalCandidate += OnInternalConnectionLocalCandidate;
			InternalConnection.OnRemoteCandidate += OnInternalConnectionRemoteCandidate;
		}

		protected override void DetachInternalEventHandlers() {
			InternalConnection.OnLocalCandidate -= OnInternalConnectionLocalCandidate;
			InternalConnection.OnRemoteCandidate -= OnInternalConnectionRemoteCandidate;

			// This class removes its own handlers before the base class detaches its own.
			base.DetachInternalEventHandlers();
		}		

		protected override Future<Message> Send(Message message) {
			// Stamps the remote connection id on the message before the base class sends it. For
			// an offerer this is null until an answer arrives.
			message.RemoteConnectionId = RemoteConnectionId;

			return base.Send(message);
		}

		protected override Message DoCreateCandidateMessage(Candidate candidate) {
			return Message.CreatePeerCandidateMessage(candidate.ToJson(), RemoteClientInfo.UserId, RemoteClientInfo.DeviceId, RemoteClientInfo.Id);
		}
		
		protected override Message DoCreateCloseMessage() {
			return Message.CreatePeerCloseMessage(RemoteClientInfo.UserId, RemoteClientInfo.DeviceId, RemoteClientInfo.Id);
		}

		protected override void DoOpen() {
			if (UseWebSocketsForMedia) {
				// WebSocket media is refused for peer connections, so DoOpen throws before any
				// signalling starts.
				throw new Exception("Using WebSockets for peer to peer connections is not supported");
			}

			// Offerer path: create the offer, set it as the local description, record the local
			// formats and the offer in the ledger, then send it. A failure in either of the first
			// two steps reports a LocalDescriptionError.
			if (Role == PeerRole.Offerer) {
				InternalConnection
					.CreateOffer()
					.Then((offer) => {
						InternalConnection
							.SetLocalDescription(offer)
							.Then((localDescription) => {
								LocalAudioFormats = FormatInfo.FromSdpMediaDescription(localDescription.SdpMessage.AudioDescription);
								LocalVideoFormats = FormatInfo.FromSdpMediaDescription(localDescription.SdpMessage.VideoDescription);

								ConnectionStateLedger.RecordOffer(State, true, false);

								var offerMessage = Message.CreatePeerOfferMessage(Tag, localDescription.ToJson(), RemoteClientInfo.UserId, RemoteClientInfo.DeviceId, RemoteClientInfo.Id);

								// A failed send is only logged here; no local error is raised for
								// it.
								Send(offerMessage)
									.Fail((ex) => {
										_Log.Error(Id, "Could not send offer message.", ex);
									});
							}, (ex) => {
								_Log.Error(Id, "Could not set local description.", ex);

								ProcessLocalError(new Error(ErrorCode.LocalDescriptionError, ex));
							});
					}, (ex) => {
						_Log.Error(Id, "Could not create offer.", ex);
						
						ProcessLocalError(new Error(ErrorCode.LocalDescriptionError, ex));
					});
			}
			else {
				// Answerer path: the internal connection takes the remote peer's connection id as
				// its external id before the offer is applied.
				InternalConnection.ExternalId = RemoteConnectionId;

				// Applies the held offer, then creates, sets and sends the answer. Each failure in
				// this chain is reported locally and also sent to the peer as an error message
				// through SendErrorToPeer.
				InternalConnection
					.SetRemoteDescription(_PendingRemoteDescription)
					.Then((remoteDescription) => {
						ConnectionStateLedger.RecordOffer(State, false, false);

						RemoteAudioFormats = FormatInfo.FromSdpMediaDescription(remoteDescription.SdpMessage.AudioDescription);
						RemoteVideoFormats = FormatInfo.FromSdpMediaDescription(remoteDescription.SdpMessage.VideoDescription);

						InternalConnection
							.CreateAnswer()
							.Then((answer) => {
								InternalConnection
									.SetLocalDescription(answer)
									.Then((localDescription) => {
										LocalAudioFormats = FormatInfo.FromSdpMediaDescription(localDescription.SdpMessage.AudioDescription);
										LocalVideoFormats = FormatInfo.FromSdpMediaDescription(localDescription.SdpMessage.VideoDescription);

										var answerMessage = Message.CreatePeerAnswerMessage(Tag, localDescription.ToJson(), RemoteClientInfo.UserId, RemoteClientInfo.DeviceId, RemoteClientInfo.Id);

										Send(answerMessage)
											.Fail((ex) => {
												_Log.Error(Id, "Could not send answer message.", ex);
											});

										// The answer is recorded in the ledger once the send has
										// been started, without waiting for the send to complete.
										ConnectionStateLedger.RecordAnswer(State, true, false);
									}, (ex) => {
										_Log.Error(Id, "Could not set local description.", ex);

										ProcessLocalError(new Error(ErrorCode.LocalDescriptionError, ex));

										SendErrorToPeer(ex);
									});
							}, (ex) => {
								_Log.Error(Id, "Could not create answer.", ex);

								ProcessLocalError(new Error(ErrorCode.LocalDescriptionError, ex));

								SendErrorToPeer(ex);
							});
					}, (ex) => {
						_Log.Error(Id, "Could not set remote description.", ex);

						ProcessLocalError(new Error(ErrorCode.RemoteDescriptionError, ex));

						SendErrorToPeer(ex);
					});
			}
		}

		/// <summary>
		/// Offerer side: the remote connection id and tag are taken from the answer, and the answer
		/// is recorded in the ledger, before the answer SDP is applied. As a result they are set
		/// even if applying the SDP fails.
		/// </summary>
		protected override void ProcessAnswer(Message message) {
			RemoteConnectionId = message.RemoteConnectionId;
			RemoteTag = message.ConnectionTag;
			InternalConnection.ExternalId = message.RemoteConnectionId;			

			ConnectionStateLedger.RecordAnswer(State, false, false);

			InternalConnection
				.SetRemoteDescription(SessionDescription.FromJson(message.Payload))
				.Then((remoteDescription) => {
					RemoteAudioFormats = FormatInfo.FromSdpMediaDescription(remoteDescription.SdpMessage.AudioDescription);
					RemoteVideoFormats = FormatInfo.FromSdpMediaDescription(remoteDescription.SdpMessage.VideoDescription);
				}, (ex) => {
					_Log.Error(Id, "Could not set remote description.", ex);

					ProcessLocalError(new Error(ErrorCode.RemoteDescriptionError, ex));

					SendErrorToPeer(ex);
				});
		}

		protected override void ProcessError(Message message) {
			// The payload is logged as the remote peer's error text before the base class handles
			// the message.
			var error = JsonSerializer.DeserializeString(message.Payload);
			_Log.Error(Id, $"Received an error from the remote peer: {error}.");

			base.ProcessError(message);			
		}

		/// <summary>
		/// Chooses the error type from the internal connection's current error. An invalid
		/// architecture is reported as a stream mismatch and missing simulcast support as a
		/// simulcast mismatch. Anything else, including no error at all, is reported as a codec
		/// mismatch.
		/// </summary>
		private void SendErrorToPeer(Exception ex) {
			var error = InternalConnection.Error;
			if (error != null && error.Code == ErrorCode.ConnectionInvalidArchitecture) {
				var errorMessage = Message.CreateErrorMessage(ErrorType.SdpStreamMismatch, RemoteClientInfo.UserId, RemoteClientInfo.DeviceId, RemoteClientInfo.Id);
				Send(errorMessage)
					.Fail((ex2) => {
						_Log.Error(Id, "Could not send error message.", ex2);
					});
			}
			else if (error != null && error.Code == ErrorCode.ConnectionSimulcastNotSupported) {
				var errorMessage = Message.CreateErrorMessage(ErrorType.SdpSimulcastMismatch, RemoteClientInfo.UserId, RemoteClientInfo.DeviceId, RemoteClientInfo.Id);
				Send(errorMessage)
					.Fail((ex2) => {
						_Log.Error(Id, "Could not send error message.", ex2);
					});
			}
			else {
				var errorMessage = Message.CreateErrorMessage(ErrorType.SdpCodecMismatch, RemoteClientInfo.UserId, RemoteClientInfo.DeviceId, RemoteClientInfo.Id);
				Send(errorMessage)
					.Fail((ex2) => {
						_Log.Error(Id, "Could not send error message.", ex2);
					});
			}
		}		

		/// <summary>
		/// Update messages carry the serialized config and are addressed to the remote user, device
		/// and client ids.
		/// </summary>
		protected override Message DoCreateUpdateMessage(ConnectionConfig config) {
			return Message.CreateUpdateMessage(config.ToJson(), RemoteClientInfo.UserId, RemoteClientInfo.DeviceId, RemoteClientInfo.Id);
		}

		/// <summary>
		/// Only Update messages are handled by this override; other types are ignored here.
		/// </summary>
		protected override void DoProcessMessage(Message message) {
			if (message.Type == MessageType.Update) {
				ProcessUpdate(message);
			}
		}

		private void ProcessUpdate(Message message) {
			// Drops updates older than the last applied one, but equal timestamps are accepted.
			// For example, after an update at 100, one at 99 is ignored and another at 100 is
			// applied.
			if (_LastUpdateTimestamp != -1 && message.Timestamp < _LastUpdateTimestamp) {
				return;
			}

			_LastUpdateTimestamp = message.Timestamp;

			var updatePayload = ConnectionConfig.FromJson(message.Payload);

			// Rebuilds the remote side's current directions from this connection's state. The
			// remote's send side follows RemoteAudioDisabled and its receive side follows
			// LocalAudioDisabled, and video and data work the same way.
			var remoteAudioDirection = StreamDirection.SendReceive;
			remoteAudioDirection = StreamDirectionHelper.SetSendDisabled(remoteAudioDirection, RemoteAudioDisabled);
			remoteAudioDirection = StreamDirectionHelper.SetReceiveDisabled(remoteAudioDirection, LocalAudioDisabled);
			var remoteAudioDirectionString = StreamDirectionHelper.DirectionToString(remoteAudioDirection);

			var remoteVideoDirection = StreamDirection.SendReceive;
			remoteVideoDirection = StreamDirectionHelper.SetSendDisabled(remoteVideoDirection, RemoteVideoDisabled);
			remoteVideoDirection = StreamDirectionHelper.SetReceiveDisabled(remoteVideoDirection, LocalVideoDisabled);
			var remoteVideoDirectionString = StreamDirectionHelper.DirectionToString(remoteVideoDirection);

			var remoteDataDirection = StreamDirection.SendReceive;
			remoteDataDirection = StreamDirectionHelper.SetSendDisabled(remoteDataDirection, RemoteDataDisabled);
			remoteDataDirection = StreamDirectionHelper.SetReceiveDisabled(remoteDataDirection, LocalDataDisabled);
			var remoteDataDirectionString = StreamDirectionHelper.DirectionToString(remoteDataDirection);

			// Snapshot of the remote peer before the update. It still carries the old RemoteTag
			// and the current remote mute flags.
			var remoteConnectionInfo = new ConnectionInfo(
					RemoteClientInfo.UserId,
					RemoteClientInfo.UserAlias,
					RemoteClientInfo.DeviceId,
					RemoteClientInfo.DeviceAlias,
					RemoteClientInfo.Id,
					RemoteClientInfo.Tag,
					RemoteClientInfo.Roles,
					RemoteClientInfo.Protocol,
					RemoteConnectionId,
					RemoteTag,
					Type,
					RemoteMediaId,
					RemoteAudioMuted,
					RemoteVideoMuted,
					remoteAudioDirectionString,
					remoteVideoDirectionString,
					remoteDataDirectionString,
					RemoteAudioFormats,
					RemoteVideoFormats,
					null,
					null);

			// RemoteTag is replaced between the two snapshots, so only the second one carries the
			// new tag.
			RemoteTag = updatePayload.Tag;

			// Snapshot after the update, taking the mute flags and directions as reported in the
			// payload. UpdateConnection receives the old snapshot and then the new one.
			var connectionInfo = new ConnectionInfo(
				RemoteClientInfo.UserId,
				RemoteClientInfo.UserAlias,
				RemoteClientInfo.DeviceId,
				RemoteClientInfo.DeviceAlias,
				RemoteClientInfo.Id,
				RemoteClientInfo.Tag,
				RemoteClientInfo.Roles,
				RemoteClientInfo.Protocol,
				RemoteConnectionId,
				RemoteTag,
				Type,
				RemoteMediaId,
				updatePayload.LocalAudioMuted,
				updatePayload.LocalVideoMuted,
				updatePayload.AudioDirection,
				updatePayload.VideoDirection,
				updatePayload.DataDirection,
				RemoteAudioFormats,
				RemoteVideoFormats,
				null,
				null);

			UpdateConnection(remoteConnectionInfo, connectionInfo)
				.Fail((ex) => {
					_Log.Error($"Could not update peer connection {Id}.", ex);
				});
		}

	    /// <summary>
	    /// Any requested media direction is accepted for peer connections.
	    /// </summary>
	    protected override bool IsMediaDirectionAllowed(string direction) {
	        return true;
	    }

		private void OnInternalConnectionLocalCandidate(Connection internalConnection, Candidate localCandidate) {
			// TCP local candidates are never raised, and no candidate is raised when the
			// connection argument is null.
			if (internalConnection != null && localCandidate.Protocol != ProtocolType.Tcp) {
				RaiseLocalCandidate(localCandidate);
			}
		}

		private void OnInternalConnectionRemoteCandidate(Connection internalConnection, Candidate remoteCandidate) {
			// Remote candidates are raised whatever their protocol.
			if (internalConnection != null) {
				RaiseRemoteCandidate(remoteCandidate);
			}
		}

    }
}
