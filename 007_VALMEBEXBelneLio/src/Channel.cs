/*
 * Manages one channel membership of a gateway client. It creates the client's SFU, MCU and peer
 * connections through a ConnectionFactory, keeps them by ID, and sends their signalling through a
 * send function after stamping the channel ID on each message. Incoming channel messages go onto a
 * queue through ProcessMessageAsync and are handled by ProcessMessageSync. That method routes each
 * message to a matching local connection, or else updates the tracked remote clients, remote
 * upstream connections, pending peer offers and invitations and raises the matching event. All
 * dictionaries share one lock, which may be the caller's. Leave blocks new connections and queuing
 * and clears the remote state.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A channel joined by a gateway <see cref="Client"/>. It opens the connections
	/// (SFU upstream/downstream, MCU, peer) of this client in the channel, routes the
	/// gateway messages of the channel to them, and tracks the remote clients and
	/// remote upstream connections of the channel.
	/// </summary>
	public class Channel {

		/// <summary>
		/// This lock may come from the caller and is also handed to every connection this channel
		/// creates, so the channel and its connections synchronize on one object. The public events
		/// below are raised after it is released.
		/// </summary>
		private readonly object _Lock;
		private readonly ConnectionFactory _ConnectionFactory;
		/// <summary>
		/// Every outgoing message goes through this function, which returns a future of the
		/// gateway's response message.
		/// </summary>
		private readonly Function1<Message, Future<Message>> _Send;
		/// <summary>
		/// Queued messages are handed to ProcessMessageSync in the order they were queued, which
		/// keeps joins, updates and leaves in gateway order.
		/// </summary>
		private readonly DispatchQueue<Message> _MessageQueue;

		/// <summary>
		/// Keyed by local connection ID. A connection is removed here once it reaches Closed or
		/// Failed.
		/// </summary>
		private readonly Dictionary<string, ManagedConnection> _Connections = new Dictionary<string, ManagedConnection>();
		/// <summary>
		/// Keyed by remote client ID. Entries for the local client are never added.
		/// </summary>
		private readonly Dictionary<string, ClientInfo> _RemoteClientInfos = new Dictionary<string, ClientInfo>();
		/// <summary>
		/// Keyed by connection ID. Holds the upstream connections of other clients; IDs of
		/// connections held in _Connections are skipped on add and update.
		/// </summary>
		private readonly Dictionary<string, ConnectionInfo> _RemoteUpstreamConnectionInfos = new Dictionary<string, ConnectionInfo>();
		/// <summary>
		/// Keyed by the offering peer's connection ID. An offer stays here until it is accepted or
		/// rejected, or the peer sends close or fail, so candidates sent in the meantime can still
		/// reach it.
		/// </summary>
		private readonly Dictionary<string, PeerConnectionOffer> _PendingPeerConnectionOffers = new Dictionary<string, PeerConnectionOffer>();
		/// <summary>
		/// Keyed by Invitation.InviteKey. Entries are removed when the invite is declined or fails,
		/// when feedback ends the invitation, or on Leave.
		/// </summary>
		private readonly Dictionary<string, Invitation> _Invitations = new Dictionary<string, Invitation>();

		/// <summary>
		/// These counters cover only text messages sent through DoSendMessage or received as
		/// message messages, not the signalling. Byte counts are UTF-8 lengths of the text.
		/// </summary>
		private readonly AtomicLong _MessagesSent = new AtomicLong();
		private readonly AtomicLong _MessagesReceived = new AtomicLong();
		private readonly AtomicLong _MessageBytesSent = new AtomicLong();
		private readonly AtomicLong _MessageBytesReceived = new AtomicLong();

		/// <summary>
		/// Set once by Leave and never reset. CheckNotLeft and ProcessMessageAsync read it without
		/// taking the lock.
		/// </summary>
		private bool _Left;

		public string Id { get; private set; }

		public string ApplicationId { get; private set; }

		public string UserId { get; private set; }

		public string UserAlias { get; private set; }

		public string DeviceId { get; private set; }

		public string DeviceAlias { get; private set; }

		public string ClientId { get; private set; }

		public string ClientTag { get; private set; }

		public string[] ClientRoles { get; private set; }

		/// <summary>
		/// The video layout last received for the MCU connections of this channel.
		/// </summary>
		public VideoLayout McuVideoLayout { get; private set; }

		public ClientInfo LocalClientInfo {
			get {
				// Built fresh on every read from the current fields, with a null protocol, so it
				// reflects the latest config update.
				return new ClientInfo(UserId, UserAlias, DeviceId, DeviceAlias, ClientId, ClientTag, ClientRoles, null);
			}
		}

		public ClientInfo[] RemoteClientInfos {
			get {
				lock (_Lock) {
					// Each collection getter copies the values under the lock and returns that
					// snapshot, so callers can iterate while incoming messages change the
					// dictionaries.
					return new List<ClientInfo>(_RemoteClientInfos.Values).ToArray();
				}
			}
		}

		public ConnectionInfo[] RemoteUpstreamConnectionInfos {
			get {
				lock (_Lock) {
					return new List<ConnectionInfo>(_RemoteUpstreamConnectionInfos.Values).ToArray();
				}
			}
		}

		public ManagedConnection[] Connections {
			get {
				lock (_Lock) {
					return new List<ManagedConnection>(_Connections.Values).ToArray();
				}
			}
		}

		public long MessagesSent {
			get { return _MessagesSent.Value; }
		}

		public long MessagesReceived {
			get { return _MessagesReceived.Value; }
		}

		public long MessageBytesSent {
			get { return _MessageBytesSent.Value; }
		}

		public long MessageBytesReceived {
			get { return _MessageBytesReceived.Value; }
		}

		internal ChannelReport Report {
			get {
				// The four counters are read one after another, not captured together, so a report
				// taken during traffic may mix slightly different moments.
				return new ChannelReport() {
					Id = Id,
					MessagesSent = MessagesSent,
					MessagesReceived = MessagesReceived,
					MessageBytesSent = MessageBytesSent,
					MessageBytesReceived = MessageBytesReceived
				};
			}
		}

		public event Action1<ClientInfo> OnRemoteClientJoin;

		public event Action1<ClientInfo> OnRemoteClientLeave;

		public event Action2<ClientInfo, ClientInfo> OnRemoteClientUpdate;

		public event Action1<ConnectionInfo> OnRemoteUpstreamConnectionOpen;

		public event Action2<ConnectionInfo, ConnectionInfo> OnRemoteUpstreamConnectionUpdate;

		public event Action1<ConnectionInfo> OnRemoteUpstreamConnectionClose;

		public event Action1<PeerConnectionOffer> OnPeerConnectionOffer;

		public event Action2<ClientInfo, string> OnMessage;

		public event Action1<VideoLayout> OnMcuVideoLayout;

		/// <summary>
		/// Raised when the gateway kicks this client out of the channel.
		/// </summary>
		internal event Action1<Channel> OnKickChannel;

		internal Channel(object sharedLock, ConnectionFactory connectionFactory, string applicationId, string userId, string userAlias, string deviceId, string deviceAlias, string clientId, string clientTag, string[] clientRoles, string channelId, Function1<Message, Future<Message>> send) {
			if (channelId == null) {
				throw new Exception("Channel ID cannot be null.");
			}
			if (send == null) {
				throw new Exception("Send function cannot be null.");
			}
			// A null lock or factory is replaced by a private one, so the channel works on its
			// own.
			_Lock = sharedLock ?? new object();
			_ConnectionFactory = connectionFactory ?? new ConnectionFactory();
			_Send = send;
			// Messages are processed by ProcessMessageSync through the dispatch queue, not on the
			// thread that calls ProcessMessageAsync.
			_MessageQueue = new DispatchQueue<Message>(ProcessMessageSync);

			Id = channelId;
			ApplicationId = applicationId;
			UserId = userId;
			UserAlias = userAlias;
			DeviceId = deviceId;
			DeviceAlias = deviceAlias;
			ClientId = clientId;
			ClientTag = clientTag;
			ClientRoles = clientRoles;
		}

		#region Sending

		internal Future<Message> Send(Message message) {
			if (message == null) {
				// A null message gives an already rejected future instead of throwing, matching
				// the failure path of a real send.
				return PromiseBase<Message>.RejectNow<Message>(new Exception("Message cannot be null."));
			}
			// still allowed after leaving: the connections send their close messages
			message.ChannelId = Id;
			// The channel ID is overwritten whatever the caller set, so the gateway routes the
			// message to this channel.
			return _Send(message);
		}

		public Future<object> SendMessage(string message) {
			return DoSendMessage(message, delegate (string json) {
				// The four public senders differ only in addressing: the whole channel, a user, a
				// device or one client. DoSendMessage does the counting and the response handling.
				return Message.CreateMessageMessage(json);
			});
		}

		public Future<object> SendUserMessage(string userId, string message) {
			return DoSendMessage(message, delegate (string json) {
				return Message.CreateMessageMessage(json, userId);
			});
		}

		public Future<object> SendDeviceMessage(string userId, string deviceId, string message) {
			return DoSendMessage(message, delegate (string json) {
				return Message.CreateMessageMessage(json, userId, deviceId);
			});
		}

		public Future<object> SendClientMessage(string userId, string deviceId, string clientId, string message) {
			return DoSendMessage(message, delegate (string json) {
				return Message.CreateMessageMessage(json, userId, deviceId, clientId);
			});
		}

		private Future<object> DoSendMessage(string message, Function1<string, Message> createMessage) {
			var promise = new Promise<object>();
			if (message == null) {
				promise.Reject(new Exception("Message cannot be null."));
				return promise;
			}
			// Counting happens before the gateway answers, so declined or failed messages are
			// counted too. For example, "héllo" adds 6 bytes because é takes two bytes in UTF-8.
			_MessagesSent.Increment();
			_MessageBytesSent.Add(Utf8.Encode(message).Length);
			Send(createMessage(message)).Then(delegate (Message response) {
				// An Error response rejects with the gateway's payload text. Any other response,
				// including null, resolves with null.
				if (response != null && response.Type == MessageType.Error) {
					promise.Reject(new Exception("Gateway declined message. " + JsonSerializer.DeserializeString(response.Payload)));
				} else {
					promise.Resolve(null);
				}
			}, delegate (Exception ex) {
				promise.Reject(ex);
			});
			return promise;
		}

		/// <summary>
		/// Invites a user to this channel over a protocol (for example, SIP).
		/// </summary>
		public Invitation Invite(string userId, string protocol) {
			// The invitation is registered before the invite is sent, so feedback that arrives
			// before the send completes can still find it.
			var invitation = new Invitation(this, userId, protocol);
			lock (_Lock) {
				_Invitations[invitation.InviteKey] = invitation;
			}
			Send(Message.CreateInviteMessage(userId, protocol)).Then(delegate (Message response) {
				// A non-error response leaves the invitation registered to wait for inviteFeedback
				// messages. An error or a failed send marks it Invalid and drops it.
				if (response != null && response.Type == MessageType.Error) {
					_Log.Error(Id, String.Format("Gateway declined invite of user {0} over {1}.", userId, protocol));
					invitation.ProcessFeedback(new InviteFeedback(userId, protocol, InvitationState.Invalid, response.Payload));
					RemoveInvitation(invitation.InviteKey);
				}
			}, delegate (Exception ex) {
				_Log.Error(Id, String.Format("Could not invite user {0} over {1}.", userId, protocol), ex);
				invitation.ProcessFeedback(new InviteFeedback(userId, protocol, InvitationState.Invalid, ex.Message));
				RemoveInvitation(invitation.InviteKey);
			});
			return invitation;
		}

		private void RemoveInvitation(string inviteKey) {
			lock (_Lock) {
				_Invitations.Remove(inviteKey);
			}
		}

		#endregion

		#region Client config

		/// <summary>
		/// Only the non-null fields of the config replace current values; null means unchanged.
		/// Updates for the local client from the gateway also come through here.
		/// </summary>
		internal void UpdateClientConfig(ClientConfig config) {
			if (config == null) {
				return;
			}
			lock (_Lock) {
				if (config.UserAlias != null) {
					UserAlias = config.UserAlias;
				}
				if (config.DeviceAlias != null) {
					DeviceAlias = config.DeviceAlias;
				}
				if (config.Tag != null) {
					ClientTag = config.Tag;
				}
				if (config.Roles != null) {
					ClientRoles = config.Roles;
				}
			}
		}

		#endregion

		#region Connections

		public SfuUpstreamConnection CreateSfuUpstreamConnection(AudioStream audioStream) {
			return CreateSfuUpstreamConnection(audioStream, null, null, null, false);
		}

		public SfuUpstreamConnection CreateSfuUpstreamConnection(VideoStream videoStream) {
			return CreateSfuUpstreamConnection(null, videoStream, null, null, false);
		}

		public SfuUpstreamConnection CreateSfuUpstreamConnection(AudioStream audioStream, VideoStream videoStream) {
			return CreateSfuUpstreamConnection(audioStream, videoStream, null, null, false);
		}

		public SfuUpstreamConnection CreateSfuUpstreamConnection(AudioStream audioStream, VideoStream videoStream, DataStream dataStream) {
			return CreateSfuUpstreamConnection(audioStream, videoStream, dataStream, null, false);
		}

		public SfuUpstreamConnection CreateSfuUpstreamConnection(AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId) {
			return CreateSfuUpstreamConnection(audioStream, videoStream, dataStream, mediaId, false);
		}

		public SfuUpstreamConnection CreateSfuUpstreamConnection(AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId, bool useWebSocketsForMedia) {
			// A channel that has been left throws here, before the factory creates anything.
			CheckNotLeft();
			// Every connection gets the shared lock and this channel's Send, so its messages carry
			// the channel ID.
			var connection = _ConnectionFactory.CreateSfuUpstreamConnection(_Lock, ApplicationId, Id, UserId, DeviceId, ClientId, Send, audioStream, videoStream, dataStream, mediaId, useWebSocketsForMedia);
			AddConnection(connection);
			return connection;
		}

		public SfuDownstreamConnection CreateSfuDownstreamConnection(ConnectionInfo remoteConnectionInfo, AudioStream audioStream, VideoStream videoStream) {
			return CreateSfuDownstreamConnection(remoteConnectionInfo, audioStream, videoStream, null, false);
		}

		public SfuDownstreamConnection CreateSfuDownstreamConnection(ConnectionInfo remoteConnectionInfo, AudioStream audioStream, VideoStream videoStream, DataStream dataStream) {
			return CreateSfuDownstreamConnection(remoteConnectionInfo, audioStream, videoStream, dataStream, false);
		}

		public SfuDownstreamConnection CreateSfuDownstreamConnection(ConnectionInfo remoteConnectionInfo, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, bool useWebSocketsForMedia) {
			// The null check comes before CheckNotLeft, so a null argument gets its own error even
			// after leaving.
			if (remoteConnectionInfo == null) {
				throw new Exception("Remote connection info cannot be null.");
			}
			CheckNotLeft();
			var connection = _ConnectionFactory.CreateSfuDownstreamConnection(_Lock, ApplicationId, Id, UserId, DeviceId, ClientId, Send, remoteConnectionInfo, audioStream, videoStream, dataStream, useWebSocketsForMedia);
			AddConnection(connection);
			return connection;
		}

		public SfuDownstreamConnection CreateSfuDownstreamConnection(string remoteMediaId, AudioStream audioStream, VideoStream videoStream) {
			return CreateSfuDownstreamConnection(remoteMediaId, audioStream, videoStream, null, false);
		}

		public SfuDownstreamConnection CreateSfuDownstreamConnection(string remoteMediaId, AudioStream audioStream, VideoStream videoStream, DataStream dataStream) {
			return CreateSfuDownstreamConnection(remoteMediaId, audioStream, videoStream, dataStream, false);
		}

		public SfuDownstreamConnection CreateSfuDownstreamConnection(string remoteMediaId, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, bool useWebSocketsForMedia) {
			if (remoteMediaId == null) {
				throw new Exception("Remote media ID cannot be null.");
			}
			CheckNotLeft();
			var connection = _ConnectionFactory.CreateSfuDownstreamConnection(_Lock, ApplicationId, Id, UserId, DeviceId, ClientId, Send, remoteMediaId, audioStream, videoStream, dataStream, useWebSocketsForMedia);
			AddConnection(connection);
			return connection;
		}

		public McuConnection CreateMcuConnection(AudioStream audioStream, VideoStream videoStream) {
			return CreateMcuConnection(audioStream, videoStream, null, null);
		}

		public McuConnection CreateMcuConnection(AudioStream audioStream, VideoStream videoStream, DataStream dataStream) {
			return CreateMcuConnection(audioStream, videoStream, dataStream, null);
		}

		public McuConnection CreateMcuConnection(AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId) {
			CheckNotLeft();
			var connection = _ConnectionFactory.CreateMcuConnection(_Lock, ApplicationId, Id, UserId, DeviceId, ClientId, Send, audioStream, videoStream, dataStream, mediaId);
			AddConnection(connection);
			return connection;
		}

		public PeerConnection CreatePeerConnection(ClientInfo remoteClientInfo, AudioStream audioStream) {
			return CreatePeerConnection(remoteClientInfo, audioStream, null, null);
		}

		public PeerConnection CreatePeerConnection(ClientInfo remoteClientInfo, VideoStream videoStream) {
			return CreatePeerConnection(remoteClientInfo, null, videoStream, null);
		}

		public PeerConnection CreatePeerConnection(ClientInfo remoteClientInfo, DataStream dataStream) {
			return CreatePeerConnection(remoteClientInfo, null, null, dataStream);
		}

		public PeerConnection CreatePeerConnection(ClientInfo remoteClientInfo, AudioStream audioStream, VideoStream videoStream) {
			return CreatePeerConnection(remoteClientInfo, audioStream, videoStream, null);
		}

		public PeerConnection CreatePeerConnection(ClientInfo remoteClientInfo, AudioStream audioStream, VideoStream videoStream, DataStream dataStream) {
			if (remoteClientInfo == null) {
				throw new Exception("Remote client info cannot be null.");
			}
			CheckNotLeft();
			var connection = _ConnectionFactory.CreatePeerConnection(_Lock, ApplicationId, Id, UserId, DeviceId, ClientId, Send, remoteClientInfo, audioStream, videoStream, dataStream);
			AddConnection(connection);
			return connection;
		}

		internal PeerConnection CreatePeerConnection(PeerConnectionOffer peerConnectionOffer, AudioStream audioStream) {
			return CreatePeerConnection(peerConnectionOffer, audioStream, null, null);
		}

		internal PeerConnection CreatePeerConnection(PeerConnectionOffer peerConnectionOffer, VideoStream videoStream) {
			return CreatePeerConnection(peerConnectionOffer, null, videoStream, null);
		}

		internal PeerConnection CreatePeerConnection(PeerConnectionOffer peerConnectionOffer, DataStream dataStream) {
			return CreatePeerConnection(peerConnectionOffer, null, null, dataStream);
		}

		internal PeerConnection CreatePeerConnection(PeerConnectionOffer peerConnectionOffer, AudioStream audioStream, VideoStream videoStream) {
			return CreatePeerConnection(peerConnectionOffer, audioStream, videoStream, null);
		}

		internal PeerConnection CreatePeerConnection(PeerConnectionOffer peerConnectionOffer, AudioStream audioStream, DataStream dataStream) {
			return CreatePeerConnection(peerConnectionOffer, audioStream, null, dataStream);
		}

		internal PeerConnection CreatePeerConnection(PeerConnectionOffer peerConnectionOffer, VideoStream videoStream, DataStream dataStream) {
			return CreatePeerConnection(peerConnectionOffer, null, videoStream, dataStream);
		}

		/// <summary>
		/// Accepts a peer connection offer: the connection answers the offer when opened,
		/// and gets the candidates that arrived with the offer once the offer is set.
		/// </summary>
		internal PeerConnection CreatePeerConnection(PeerConnectionOffer peerConnectionOffer, AudioStream audioStream, VideoStream videoStream, DataStream dataStream) {
			if (peerConnectionOffer == null) {
				throw new Exception("Peer connection offer cannot be null.");
			}
			// An offer whose remote peer has already sent close or fail cannot be answered.
			if (peerConnectionOffer.RemoteClosed || peerConnectionOffer.RemoteFailed) {
				throw new Exception("Peer connection offer was cancelled by the remote peer.");
			}
			CheckNotLeft();
			// Once the offer is removed from the pending map, candidate, close and fail messages
			// of the offering peer no longer reach the offer.
			RemovePendingOffer(peerConnectionOffer);

			var connection = _ConnectionFactory.CreatePeerConnection(_Lock, ApplicationId, Id, UserId, DeviceId, ClientId, Send, peerConnectionOffer, audioStream, videoStream, dataStream);

			// Candidates that arrived while the offer was pending are held back until the remote
			// description is set, because the connection applies the offer first.
			var earlyCandidateMessages = peerConnectionOffer.EarlyCandidateMessages;
			if (earlyCandidateMessages.Length > 0) {
				Action2<ManagedConnection, SessionDescription> onRemoteDescription = null;
				onRemoteDescription = delegate (ManagedConnection c, SessionDescription remoteDescription) {
					// The handler unsubscribes itself, so the early candidates are replayed only
					// once even if the remote description changes later.
					c.OnRemoteDescription -= onRemoteDescription;
					foreach (var candidateMessage in earlyCandidateMessages) {
						c.ProcessMessage(candidateMessage);
					}
				};
				connection.OnRemoteDescription += onRemoteDescription;
			}

			// The replay handler is attached before the connection is registered, so it is in
			// place before any message is routed to the connection.
			AddConnection(connection);
			return connection;
		}

		internal Future<object> RejectPeerConnection(PeerConnectionOffer peerConnectionOffer) {
			var promise = new Promise<object>();
			if (peerConnectionOffer == null) {
				promise.Reject(new Exception("Peer connection offer cannot be null."));
				return promise;
			}
			RemovePendingOffer(peerConnectionOffer);
			var remoteClientInfo = peerConnectionOffer.RemoteClientInfo;
			// The offering peer is addressed by user, device, client and connection ID. The future
			// resolves on any gateway response, including an error, and rejects only if sending
			// fails.
			Send(Message.CreatePeerRejectMessage(remoteClientInfo.UserId, remoteClientInfo.DeviceId, remoteClientInfo.Id, peerConnectionOffer.RemoteConnectionId)).Then(delegate (Message response) {
				promise.Resolve(null);
			}, delegate (Exception ex) {
				promise.Reject(ex);
			});
			return promise;
		}

		private void RemovePendingOffer(PeerConnectionOffer peerConnectionOffer) {
			lock (_Lock) {
				// Offers without a remote connection ID were never stored, so there is nothing to
				// remove.
				if (peerConnectionOffer.RemoteConnectionId != null) {
					_PendingPeerConnectionOffers.Remove(peerConnectionOffer.RemoteConnectionId);
				}
			}
		}

		private void CheckNotLeft() {
			if (_Left) {
				throw new Exception(String.Format("Client has left channel {0}.", Id));
			}
		}

		private void AddConnection(ManagedConnection connection) {
			lock (_Lock) {
				_Connections[connection.Id] = connection;
			}
			// This subscription lets the connection drop itself from the map when it closes or
			// fails.
			connection.OnStateChange += ProcessConnectionStateChange;
		}

		private void ProcessConnectionStateChange(ManagedConnection connection) {
			var state = connection.State;
			if (state == ConnectionState.Closed || state == ConnectionState.Failed) {
				connection.OnStateChange -= ProcessConnectionStateChange;
				lock (_Lock) {
					ManagedConnection existing;
					// The entry is removed only if the map still holds this same object, so a
					// newer connection registered under the same ID is kept.
					if (_Connections.TryGetValue(connection.Id, out existing) && existing == connection) {
						_Connections.Remove(connection.Id);
					}
				}
			}
		}

		/// <summary>
		/// Closes every connection of this channel.
		/// </summary>
		internal Future<object> CloseAll() {
			var promises = new List<Future<object>>();
			// The loop runs over a snapshot, so connections that remove themselves while closing
			// do not disturb it.
			foreach (var connection in Connections) {
				promises.Add(connection.Close());
			}
			// With no connections, the returned future is already resolved.
			if (promises.Count == 0) {
				var promise = new Promise<object>();
				promise.Resolve(null);
				return promise;
			}
			return PromiseBase<object>.All<object>(promises.ToArray());
		}

		/// <summary>
		/// Called when the client has left the channel (or has been removed from it):
		/// the channel sends nothing more and forgets its remote state.
		/// </summary>
		internal void Leave() {
			Invitation[] invitations;
			lock (_Lock) {
				// A second call returns at once, so Leave runs its cleanup only once.
				if (_Left) {
					return;
				}
				_Left = true;
				_RemoteClientInfos.Clear();
				_RemoteUpstreamConnectionInfos.Clear();
				_PendingPeerConnectionOffers.Clear();
				// Pending invitations are dropped without any feedback. The copy is used only for
				// the count in the log.
				invitations = new List<Invitation>(_Invitations.Values).ToArray();
				_Invitations.Clear();
			}
			_MessageQueue.Destroy();
			_Log.Debug(Id, String.Format("Left channel {0} with {1} pending invitation(s).", Id, invitations.Length.ToString()));
		}

		#endregion

		#region Receiving

		/// <summary>
		/// Queues a message of this channel; queued messages are processed in order.
		/// </summary>
		internal void ProcessMessageAsync(Message message) {
			// Messages that arrive after Leave are dropped before they are queued.
			if (_Left) {
				return;
			}
			_MessageQueue.Enqueue(message);
		}

		internal void ProcessMessageSync(Message message) {
			if (message == null) {
				return;
			}
			// Exceptions, including those from application event handlers, are logged so that one
			// bad message does not stop the ones after it.
			try {
				var connection = FindConnection(message);
				if (connection != null) {
					ProcessConnectionMessage(connection, message);
					return;
				}
				ProcessChannelMessage(message);
			} catch (Exception ex) {
				_Log.Error(Id, "Could not process channel message.", ex);
			}
		}

		/// <summary>
		/// Finds the local connection a message is for: by its connection ID, else (peer
		/// messages sent before the remote peer knew our connection ID) by the remote connection ID.
		/// </summary>
		private ManagedConnection FindConnection(Message message) {
			lock (_Lock) {
				ManagedConnection connection;
				// A match on the message's connection ID is the normal gateway routing and is
				// tried first.
				if (message.ConnectionId != null && _Connections.TryGetValue(message.ConnectionId, out connection)) {
					return connection;
				}
				// Offers are excluded because a new offer must become a pending offer even if its
				// remote ID matches a known connection.
				if (message.RemoteConnectionId != null && message.Type != MessageType.Offer) {
					// a message relayed as sent (ID fields not swapped): its remote connection is ours
					if (_Connections.TryGetValue(message.RemoteConnectionId, out connection)) {
						return connection;
					}
					// Otherwise each connection's RemoteConnectionId is compared, which matches a
					// peer message that names only the sender's connection.
					foreach (var c in _Connections.Values) {
						if (c.RemoteConnectionId == message.RemoteConnectionId) {
							return c;
						}
					}
				}
				// When the peer answers our offer, its connection ID is not known yet. The answer
				// is matched to a peer connection for the same remote client that has no remote
				// ID, and the first one found wins.
				if (message.RemoteConnectionId == null && message.RemoteClientId != null && message.Type == MessageType.Answer) {
					// answer to one of our peer offers
					foreach (var c in _Connections.Values) {
						var peerConnection = c as PeerConnection;
						if (peerConnection != null && peerConnection.RemoteConnectionId == null && peerConnection.RemoteClientInfo != null && peerConnection.RemoteClientInfo.Id == message.RemoteClientId) {
							return c;
						}
					}
				}
				return null;
			}
		}

		private void ProcessConnectionMessage(ManagedConnection connection, Message message) {
			// A kick for a connection closes it instead of passing the message on.
			if (message.Type == MessageType.Kick) {
				_Log.Info(Id, String.Format("Connection {0} was kicked.", connection.Id));
				connection.Close();
				return;
			}
			connection.ProcessMessage(message);
		}

		/// <summary>
		/// Handles messages that no local connection claimed, dispatching them by type.
		/// </summary>
		private void ProcessChannelMessage(Message message) {
			var type = message.Type;
			if (type == MessageType.NotifyJoin) {
				ProcessNotifyJoin(message);
			} else if (type == MessageType.NotifyLeave) {
				ProcessNotifyLeave(message);
			} else if (type == MessageType.NotifyUpstreamOpen) {
				ProcessNotifyUpstreamOpen(message);
			} else if (type == MessageType.NotifyUpstreamUpdate) {
				ProcessNotifyUpstreamUpdate(message);
			} else if (type == MessageType.NotifyUpstreamClose) {
				ProcessNotifyUpstreamClose(message);
			} else if (type == MessageType.Update) {
				ProcessRemoteClientUpdate(message);
			} else if (type == MessageType.Message) {
				ProcessMessageMessage(message);
			} else if (type == MessageType.Offer) {
				ProcessPeerOffer(message);
			} else if (type == MessageType.Candidate || type == MessageType.Close || type == MessageType.Fail) {
				ProcessPendingOfferMessage(message);
			} else if (type == MessageType.Kick) {
				ProcessKick(message);
			} else if (type == MessageType.InviteFeedback) {
				ProcessInviteFeedback(message);
			} else if (type == MessageType.McuVideoLayout) {
				ProcessMcuVideoLayout(message);
			} else if (type == MessageType.Error) {
				_Log.Error(Id, "Gateway error in channel: " + message.Payload);
			} else {
				_Log.Warn(Id, "Unexpected channel message: " + message.ToJson());
			}
		}

		private ClientInfo CreateRemoteClientInfo(Message message) {
			return new ClientInfo(message.RemoteUserId, message.UserAlias, message.RemoteDeviceId, message.DeviceAlias, message.RemoteClientId, message.ClientTag, message.ClientRoles, message.ClientProtocol);
		}

		private bool IsLocalClient(string clientId) {
			// A null client ID counts as local, so messages that name no remote client are treated
			// as being about this client.
			return clientId == null || clientId == ClientId;
		}

		/// <summary>
		/// A notify-join for a remote client adds that client (from the remote fields of the message).
		/// The notify-join that answers our own join may carry the present state of the channel as
		/// a JSON object: "remoteClients" (client infos) and "remoteUpstreamConnections" (connection infos).
		/// </summary>
		private void ProcessNotifyJoin(Message message) {
			// A notify-join for another client adds that client. Our own may carry the current
			// channel state.
			if (!IsLocalClient(message.RemoteClientId)) {
				AddRemoteClient(CreateRemoteClientInfo(message));
				return;
			}
			if (message.Payload == null) {
				return;
			}
			// The payload is split into raw JSON values by key. Each value is decoded separately
			// below.
			var state = JsonSerializer.DeserializeObject<Dictionary<string, string>>(message.Payload, delegate {
				return new Dictionary<string, string>();
			}, delegate (Dictionary<string, string> dict, string key, string valueJson) {
				dict[key] = valueJson;
			});
			if (state == null) {
				_Log.Warn(Id, "Could not parse join state: " + message.Payload);
				return;
			}
			string json;
			if (state.TryGetValue("remoteClients", out json)) {
				var clientInfos = ClientInfo.FromJsonArray(json);
				if (clientInfos != null) {
					foreach (var clientInfo in clientInfos) {
						// Null entries and entries for this client are skipped, which keeps the
						// local client out of the remote map.
						if (clientInfo != null && !IsLocalClient(clientInfo.Id)) {
							AddRemoteClient(clientInfo);
						}
					}
				}
			}
			if (state.TryGetValue("remoteUpstreamConnections", out json)) {
				var connectionInfos = ConnectionInfo.FromJsonArray(json);
				if (connectionInfos != null) {
					foreach (var connectionInfo in connectionInfos) {
						if (connectionInfo != null) {
							AddRemoteUpstreamConnection(connectionInfo);
						}
					}
				}
			}
		}

		private void AddRemoteClient(ClientInfo clientInfo) {
			// A client without an ID cannot be keyed, so it is ignored with a warning and no
			// event.
			if (clientInfo.Id == null) {
				_Log.Warn(Id, "Remote client info is missing an ID.");
				return;
			}
			lock (_Lock) {
				// A client joining again under the same ID replaces its info and raises
				// OnRemoteClientJoin again.
				_RemoteClientInfos[clientInfo.Id] = clientInfo;
			}
			_Log.Debug(Id, String.Format("Remote client {0} joined channel {1}.", clientInfo.Id, Id));
			var onRemoteClientJoin = OnRemoteClientJoin;
			if (onRemoteClientJoin != null) {
				onRemoteClientJoin(clientInfo);
			}
		}

		private void ProcessNotifyLeave(Message message) {
			if (IsLocalClient(message.RemoteClientId)) {
				return;
			}
			ClientInfo clientInfo;
			var closedUpstreams = new List<ConnectionInfo>();
			lock (_Lock) {
				// A leave for an unknown client still raises OnRemoteClientLeave, with info built
				// from the message fields.
				if (!_RemoteClientInfos.TryGetValue(message.RemoteClientId, out clientInfo)) {
					clientInfo = CreateRemoteClientInfo(message);
				}
				_RemoteClientInfos.Remove(message.RemoteClientId);
				// The client's upstreams are collected first and removed afterwards, because a
				// dictionary cannot change while it is enumerated.
				foreach (var connectionInfo in _RemoteUpstreamConnectionInfos.Values) {
					if (connectionInfo.ClientId == message.RemoteClientId) {
						closedUpstreams.Add(connectionInfo);
					}
				}
				foreach (var connectionInfo in closedUpstreams) {
					_RemoteUpstreamConnectionInfos.Remove(connectionInfo.Id);
				}
			}
			// A close event for each of the leaving client's upstreams is raised before the leave
			// event.
			foreach (var connectionInfo in closedUpstreams) {
				RaiseRemoteUpstreamConnectionClose(connectionInfo);
			}
			_Log.Debug(Id, String.Format("Remote client {0} left channel {1}.", clientInfo.Id, Id));
			var onRemoteClientLeave = OnRemoteClientLeave;
			if (onRemoteClientLeave != null) {
				onRemoteClientLeave(clientInfo);
			}
		}

		private void ProcessRemoteClientUpdate(Message message) {
			if (IsLocalClient(message.RemoteClientId)) {
				// An update about this client changes the local aliases, tag and roles instead of
				// the remote map.
				UpdateClientConfig(ClientConfig.FromJson(message.Payload));
				return;
			}
			var config = ClientConfig.FromJson(message.Payload);
			if (config == null) {
				return;
			}
			ClientInfo oldInfo;
			ClientInfo newInfo;
			lock (_Lock) {
				if (!_RemoteClientInfos.TryGetValue(message.RemoteClientId, out oldInfo)) {
					oldInfo = CreateRemoteClientInfo(message);
				}
				// Null config fields keep their old values, and the IDs, protocol and region never
				// change. For example, a config with only Tag "x" keeps both aliases and the
				// roles.
				newInfo = new ClientInfo(oldInfo.UserId, config.UserAlias ?? oldInfo.UserAlias, oldInfo.DeviceId, config.DeviceAlias ?? oldInfo.DeviceAlias, oldInfo.Id, config.Tag ?? oldInfo.Tag, config.Roles ?? oldInfo.Roles, oldInfo.Protocol, oldInfo.Region);
				_RemoteClientInfos[newInfo.Id] = newInfo;
			}
			var onRemoteClientUpdate = OnRemoteClientUpdate;
			if (onRemoteClientUpdate != null) {
				onRemoteClientUpdate(oldInfo, newInfo);
			}
		}

		private ConnectionInfo ParseConnectionInfo(Message message) {
			// A payload that fails to parse, or a connection info without an ID, counts as
			// malformed and is ignored.
			var connectionInfo = message.Payload == null ? null : ConnectionInfo.FromJson(message.Payload);
			if (connectionInfo == null || connectionInfo.Id == null) {
				_Log.Warn(Id, String.Format("Received a malformed '{0}' message.", message.Type));
				return null;
			}
			return connectionInfo;
		}

		private bool IsLocalConnection(string connectionId) {
			lock (_Lock) {
				return _Connections.ContainsKey(connectionId);
			}
		}

		private void ProcessNotifyUpstreamOpen(Message message) {
			var connectionInfo = ParseConnectionInfo(message);
			if (connectionInfo != null) {
				AddRemoteUpstreamConnection(connectionInfo);
			}
		}

		private void AddRemoteUpstreamConnection(ConnectionInfo connectionInfo) {
			// The gateway also announces this client's own upstreams. They are skipped so that
			// only other clients' upstreams are tracked.
			if (IsLocalConnection(connectionInfo.Id)) {
				return;
			}
			lock (_Lock) {
				_RemoteUpstreamConnectionInfos[connectionInfo.Id] = connectionInfo;
			}
			var onRemoteUpstreamConnectionOpen = OnRemoteUpstreamConnectionOpen;
			if (onRemoteUpstreamConnectionOpen != null) {
				onRemoteUpstreamConnectionOpen(connectionInfo);
			}
		}

		private void ProcessNotifyUpstreamUpdate(Message message) {
			var newInfo = ParseConnectionInfo(message);
			if (newInfo == null || IsLocalConnection(newInfo.Id)) {
				return;
			}
			ConnectionInfo oldInfo;
			lock (_Lock) {
				// oldInfo stays null for an upstream that was never announced. The new info is
				// still stored, and the event receives null as the old value.
				_RemoteUpstreamConnectionInfos.TryGetValue(newInfo.Id, out oldInfo);
				_RemoteUpstreamConnectionInfos[newInfo.Id] = newInfo;
			}
			// downstream connections that receive this upstream follow its changes
			foreach (var connection in Connections) {
				var downstream = connection as SfuDownstreamConnection;
				if (downstream != null && downstream.RemoteConnectionId == newInfo.Id) {
					// For the old info, the tracked value is used first, then the downstream's own
					// view, then the new info itself. Failures are only logged.
					downstream.UpdateConnection(oldInfo ?? downstream.RemoteConnectionInfo ?? newInfo, newInfo).Fail(delegate (Exception ex) {
						_Log.Error(Id, String.Format("Could not update downstream connection {0}.", downstream.Id), ex);
					});
				}
			}
			var onRemoteUpstreamConnectionUpdate = OnRemoteUpstreamConnectionUpdate;
			if (onRemoteUpstreamConnectionUpdate != null) {
				onRemoteUpstreamConnectionUpdate(oldInfo, newInfo);
			}
		}

		private void ProcessNotifyUpstreamClose(Message message) {
			var connectionInfo = ParseConnectionInfo(message);
			if (connectionInfo == null) {
				return;
			}
			ConnectionInfo known;
			lock (_Lock) {
				// A close for an unknown upstream still raises the close event, using the info
				// parsed from the message.
				if (_RemoteUpstreamConnectionInfos.TryGetValue(connectionInfo.Id, out known)) {
					_RemoteUpstreamConnectionInfos.Remove(connectionInfo.Id);
				} else {
					known = connectionInfo;
				}
			}
			RaiseRemoteUpstreamConnectionClose(known);
		}

		private void RaiseRemoteUpstreamConnectionClose(ConnectionInfo connectionInfo) {
			var onRemoteUpstreamConnectionClose = OnRemoteUpstreamConnectionClose;
			if (onRemoteUpstreamConnectionClose != null) {
				onRemoteUpstreamConnectionClose(connectionInfo);
			}
		}

		private void ProcessMessageMessage(Message message) {
			var clientInfo = CreateRemoteClientInfo(message);
			// The payload is a JSON string. Its decoded text is counted in UTF-8 bytes, and a null
			// text adds no bytes but still counts as one message.
			var str = JsonSerializer.DeserializeString(message.Payload);
			_MessagesReceived.Increment();
			if (str != null) {
				_MessageBytesReceived.Add(Utf8.Encode(str).Length);
			}
			var onMessage = OnMessage;
			if (onMessage != null) {
				onMessage(clientInfo, str);
			}
		}

		private void ProcessPeerOffer(Message message) {
			var remoteClientInfo = CreateRemoteClientInfo(message);
			lock (_Lock) {
				ClientInfo known;
				// The info stored at join time is preferred over the message fields, which may be
				// less complete.
				if (remoteClientInfo.Id != null && _RemoteClientInfos.TryGetValue(remoteClientInfo.Id, out known)) {
					remoteClientInfo = known;
				}
			}
			var offer = new PeerConnectionOffer(this, remoteClientInfo, message.RemoteConnectionId, message.ConnectionTag, SessionDescription.FromJson(message.Payload));
			if (message.RemoteConnectionId != null) {
				lock (_Lock) {
					// The offer is stored before the event is raised, so candidates can reach it
					// while the handler decides, and an accept or reject inside the handler
					// removes it again.
					_PendingPeerConnectionOffers[message.RemoteConnectionId] = offer;
				}
			}
			var onPeerConnectionOffer = OnPeerConnectionOffer;
			if (onPeerConnectionOffer == null) {
				_Log.Warn(Id, String.Format("Rejecting peer connection offer from client {0}: nothing handles OnPeerConnectionOffer.", remoteClientInfo.Id));
				// With no handler, the offer is rejected at once. The rejection's future is not
				// awaited.
				RejectPeerConnection(offer);
				return;
			}
			onPeerConnectionOffer(offer);
		}

		private void ProcessPendingOfferMessage(Message message) {
			PeerConnectionOffer offer = null;
			lock (_Lock) {
				if (message.RemoteConnectionId != null) {
					_PendingPeerConnectionOffers.TryGetValue(message.RemoteConnectionId, out offer);
				}
				// A candidate keeps the offer pending. Close and fail end it and are passed to the
				// offer once more.
				if (offer != null && message.Type != MessageType.Candidate) {
					_PendingPeerConnectionOffers.Remove(message.RemoteConnectionId);
				}
			}
			if (offer == null) {
				_Log.Debug(Id, String.Format("Discarding '{0}' message for unknown connection {1}.", message.Type, message.ConnectionId ?? message.RemoteConnectionId));
				return;
			}
			offer.ProcessMessage(message);
		}

		private void ProcessKick(Message message) {
			// Only kicks of this client raise OnKickChannel. Kicks of others are only logged.
			if (!IsLocalClient(message.RemoteClientId)) {
				_Log.Debug(Id, String.Format("Remote client {0} was kicked from channel {1}.", message.RemoteClientId, Id));
				return;
			}
			_Log.Info(Id, String.Format("Client {0} was kicked from channel {1}.", ClientId, Id));
			var onKickChannel = OnKickChannel;
			if (onKickChannel != null) {
				onKickChannel(this);
			}
		}

		private void ProcessInviteFeedback(Message message) {
			var feedback = InviteFeedback.FromJson(message.Payload);
			if (feedback == null) {
				_Log.Warn(Id, "Received a malformed 'inviteFeedback' message.");
				return;
			}
			// The key is built from this channel's ID and the feedback's user and protocol so that
			// it finds the entry stored by Invite.
			var key = Invitation.GetInviteKey(Id, feedback.UserId, feedback.Protocol);
			Invitation invitation;
			lock (_Lock) {
				_Invitations.TryGetValue(key, out invitation);
			}
			if (invitation == null) {
				_Log.Debug(Id, String.Format("Discarding feedback for unknown invitation {0}.", key));
				return;
			}
			// When ProcessFeedback returns false, the invitation is removed, and later feedback
			// for the same key is discarded.
			if (!invitation.ProcessFeedback(feedback)) {
				RemoveInvitation(key);
			}
		}

		private void ProcessMcuVideoLayout(Message message) {
			var videoLayout = VideoLayout.FromJson(message.Payload);
			if (videoLayout == null) {
				_Log.Warn(Id, "Received a malformed 'mcuVideoLayout' message.");
				return;
			}
			// Inflate reports regions for connections it cannot resolve. The layout is still
			// stored and raised.
			if (!videoLayout.Inflate(this, LocalClientInfo, RemoteUpstreamConnectionInfos)) {
				_Log.Debug(Id, "MCU video layout has regions of unknown connections.");
			}
			McuVideoLayout = videoLayout;
			var onMcuVideoLayout = OnMcuVideoLayout;
			if (onMcuVideoLayout != null) {
				onMcuVideoLayout(videoLayout);
			}
		}

		#endregion

		/// <summary>
		/// One logger is shared by all channels. Each entry is tagged with the channel ID.
		/// </summary>
		private static ILog _Log = Log.GetLogger(typeof(Channel));
	}
}
