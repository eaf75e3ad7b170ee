using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// A signalling message whose properties serialize to JSON. The serialized form is cached in
	/// _Json, and every property setter routes through an Update* helper that clears the cache when
	/// the value changes. Any new property must follow the same pattern, or ToJson() will keep
	/// returning text that omits or misstates it.
	/// </summary>
	public class Message : Dynamic
	{
		/// <summary>
		/// Not part of the cached JSON. ToJson() passes forceTimestamp as false, so the timestamp
		/// appears only through ToJson(message, true).
		/// </summary>
		private long _Timestamp;
		private string _TransactionId;
		private string _MediaServerId;
		private string _PreferredMediaServerId;
		private string _ApiServiceId;
		private string _ConnectorId;
		private string _RecordingMonitorId;
		private string _RecordingMoverId;
		private string _RecordingMuxerId;
		private string _WebSocketMediaServerId;
		private string _PreferredWebSocketMediaServerId;
		private string _ApplicationId;
		private string _ChannelId;
		private ClientReport[] _ClientReports;
		private ChannelReport[] _ChannelReports;
		private string _UserId;
		private string _UserAlias;
		private string _DeviceId;
		private string _DeviceAlias;
		private string _ClientId;
		private string _ClientTag;
		private string[] _ClientRoles;
		private string _ClientProtocol;
		private string _ConnectionId;
		private string _ConnectionTag;
		private string _ConnectionType;
		private string _ConnectionLayoutZone;
		private int? _ConnectionLayoutPriority;
		private bool _IsHiddenObserver;
		private string _MediaId;
		private string _Token;
		private string _Type;
		private string _Payload;
		private string _IceServers;
		private bool _NoHostCandidates;
		private string _RemoteUserId;
		private string _RemoteDeviceId;
		private string _RemoteClientId;
		private string _RemoteConnectionId;
		private string _RemoteMediaId;
		private string _Region;
		private string _ApiVersion;
		private bool _RequestIceServers;
		private string[] _MediaIntents;
		private string _WebSocketUrl;
		private string _WebSocketAccessToken;
		private bool _StreamAudioOverWebSocket;
		private bool _StreamVideoOverWebSocket;
		/// <summary>
		/// Cached result of ToJson(). Null means stale or never built. Only the Update* helpers
		/// clear it and only ToJson() fills it.
		/// </summary>
		private string _Json;

		/// <summary>
		/// Gets or sets the timestamp.
		/// </summary>
		/// <value>The timestamp.</value>
		public long Timestamp {
			get {
				return _Timestamp;
			}
			set {
				// A changed timestamp still clears the cache, although the cached text never
				// contains the timestamp.
				_Timestamp = UpdateLong ( _Timestamp, value );
			}
		}

		/// <summary>
		/// Gets or sets the transaction ID.
		/// </summary>
		/// <value>The transaction ID.</value>
		public string TransactionId {
			get {
				return _TransactionId;
			}
			set {
				_TransactionId = UpdateString ( _TransactionId, value );
			}
		}

		/// <summary>
		/// Gets or sets the media server ID.
		/// </summary>
		/// <value>The media server ID.</value>
		public string MediaServerId {
			get {
				return _MediaServerId;
			}
			set {
				_MediaServerId = UpdateString ( _MediaServerId, value );
			}
		}

		/// <summary>
		/// Gets or sets the preferred media server ID.
		/// </summary>
		/// <value>The preferred media server ID.</value>
		public string PreferredMediaServerId {
			get {
				return _PreferredMediaServerId;
			}
			set {
				_PreferredMediaServerId = UpdateString ( _PreferredMediaServerId, value );
			}
		}

		/// <summary>
		/// Gets or sets the api service ID.
		/// </summary>
		/// <value>The api service ID.</value>
		public string ApiServiceId {
			get {
				return _ApiServiceId;
			}
			set {
				_ApiServiceId = UpdateString ( _ApiServiceId, value );
			}
		}

		/// <summary>
		/// Gets or sets the connector id.
		/// </summary>
		/// <value>The connector id.</value>
		public string ConnectorId {
			get {
				return _ConnectorId;
			}
			set {
				_ConnectorId = UpdateString ( _ConnectorId, value );
			}
		}

		/// <summary>
		/// Gets or sets the recording monitor id.
		/// </summary>
		/// <value>The recording monitor id.</value>
		public string RecordingMonitorId {
			get {
				return _RecordingMonitorId;
			}
			set {
				_RecordingMonitorId = UpdateString ( _RecordingMonitorId, value );
			}
		}

		/// <summary>
		/// Gets or sets the recording mover id.
		/// </summary>
		/// <value>The recording mover id.</value>
		public string RecordingMoverId {
			get {
				return _RecordingMoverId;
			}
			set {
				_RecordingMoverId = UpdateString ( _RecordingMoverId, value );
			}
		}

		/// <summary>
		/// Gets or sets the recording muxer id.
		/// </summary>
		/// <value>The recording muxer id.</value>
		public string RecordingMuxerId {
			get {
				return _RecordingMuxerId;
			}
			set {
				_RecordingMuxerId = UpdateString ( _RecordingMuxerId, value );
			}
		}

		/// <summary>
		/// Gets or sets the WebSocket media server id.
		/// </summary>
		/// <value>The WebSocket media server id.</value>
		public string WebSocketMediaServerId {
			get {
				return _WebSocketMediaServerId;
			}
			set {
				_WebSocketMediaServerId = UpdateString ( _WebSocketMediaServerId, value );
			}
		}

		/// <summary>
		/// Gets or sets the preferred WebSocket media server id.
		/// </summary>
		/// <value>The preferred WebSocket media server id.</value>
		public string PreferredWebSocketMediaServerId {
			get {
				return _PreferredWebSocketMediaServerId;
			}
			set {
				_PreferredWebSocketMediaServerId = UpdateString ( _PreferredWebSocketMediaServerId, value );
			}
		}

		/// <summary>
		/// Gets or sets the application id.
		/// </summary>
		/// <value>The application id.</value>
		public string ApplicationId {
			get {
				return _ApplicationId;
			}
			set {
				_ApplicationId = UpdateString ( _ApplicationId, value );
			}
		}

		/// <summary>
		/// Gets or sets the channel ID.
		/// </summary>
		/// <value>The channel ID.</value>
		public string ChannelId {
			get {
				return _ChannelId;
			}
			set {
				_ChannelId = UpdateString ( _ChannelId, value );
			}
		}

		/// <summary>
		/// Get or sets the client reports.
		/// </summary>
		public ClientReport[] ClientReports {
			get {
				return _ClientReports;
			}
			set {
				_ClientReports = UpdateClientReportArray ( _ClientReports, value );
			}
		}

		/// <summary>
		/// Get or sets the channel reports.
		/// </summary>
		public ChannelReport[] ChannelReports {
			get {
				return _ChannelReports;
			}
			set {
				_ChannelReports = UpdateChannelReportArray ( _ChannelReports, value );
			}
		}

		/// <summary>
		/// Gets or sets the user ID.
		/// </summary>
		/// <value>The user ID.</value>
		public string UserId {
			get {
				return _UserId;
			}
			set {
				_UserId = UpdateString ( _UserId, value );
			}
		}

		/// <summary>
		/// Gets or sets the user alias.
		/// </summary>
		public string UserAlias {
			get {
				return _UserAlias;
			}
			set {
				_UserAlias = UpdateString ( _UserAlias, value );
			}
		}

		/// <summary>
		/// Gets or sets the device ID.
		/// </summary>
		/// <value>The device ID.</value>
		public string DeviceId {
			get {
				return _DeviceId;
			}
			set {
				_DeviceId = UpdateString ( _DeviceId, value );
			}
		}

		/// <summary>
		/// Gets or sets the device alias.
		/// </summary>
		/// <value>The device alias.</value>
		public string DeviceAlias {
			get {
				return _DeviceAlias;
			}
			set {
				_DeviceAlias = UpdateString ( _DeviceAlias, value );
			}
		}

		/// <summary>
		/// Gets or sets the client ID.
		/// </summary>
		/// <value>The client ID.</value>
		public string ClientId {
			get {
				return _ClientId;
			}
			set {
				_ClientId = UpdateString ( _ClientId, value );
			}
		}

		/// <summary>
		/// Gets or sets the client tag.
		/// </summary>
		/// <value>The client tag.</value>
		public string ClientTag {
			get {
				return _ClientTag;
			}
			set {
				_ClientTag = UpdateString ( _ClientTag, value );
			}
		}

		/// <summary>
		/// Set by CreateRegisterMessage. Clone gives the copy its own array, so element edits on
		/// one message do not show in the other.
		/// </summary>
		public string[] ClientRoles {
			get {
				return _ClientRoles;
			}
			set {
				_ClientRoles = UpdateStringArray ( _ClientRoles, value );
			}
		}

		/// <summary>
		/// Gets or sets the client protocol.
		/// </summary>
		/// <value>The client protocol.</value>
		public string ClientProtocol {
			get {
				return _ClientProtocol;
			}
			set {
				_ClientProtocol = UpdateString ( _ClientProtocol, value );
			}
		}

		/// <summary>
		/// Gets or sets the connection ID.
		/// </summary>
		/// <value>The connection ID.</value>
		public string ConnectionId {
			get {
				return _ConnectionId;
			}
			set {
				_ConnectionId = UpdateString ( _ConnectionId, value );
			}
		}

		/// <summary>
		/// Gets or sets the connection tag.
		/// </summary>
		/// <value>The connection tag.</value>
		public string ConnectionTag {
			get {
				return _ConnectionTag;
			}
			set {
				_ConnectionTag = UpdateString ( _ConnectionTag, value );
			}
		}

		/// <summary>
		/// Gets or sets the connection type.
		/// </summary>
		/// <value>The connection type.</value>
		public string ConnectionType {
			get {
				return _ConnectionType;
			}
			set {
				_ConnectionType = UpdateString ( _ConnectionType, value );
			}
		}

		/// <summary>
		/// Gets or sets the zone for the client's layout.
		/// </summary>
		/// <value>The zone.</value>
		public string ConnectionLayoutZone {
			get {
				return _ConnectionLayoutZone;
			}
			set {
				_ConnectionLayoutZone = UpdateString ( _ConnectionLayoutZone, value );
			}
		}

		/// <summary>
		/// Nullable so that "no priority" can be told apart from zero. A null value is left out of
		/// the JSON entirely.
		/// </summary>
		public int? ConnectionLayoutPriority {
			get {
				return _ConnectionLayoutPriority;
			}
			set {
				_ConnectionLayoutPriority = UpdateNullableInt ( _ConnectionLayoutPriority, value );
			}
		}

		/// <summary>
		/// Get or set whether this is a hidden observer.
		/// </summary>
		public bool IsHiddenObserver {
			get {
				return _IsHiddenObserver;
			}
			set {
				_IsHiddenObserver = UpdateBool ( _IsHiddenObserver, value );
			}
		}

		/// <summary>
		/// Gets or sets the shared media ID.
		/// </summary>
		/// <value>The shared media ID.</value>
		public string MediaId {
			get {
				return _MediaId;
			}
			set {
				_MediaId = UpdateString ( _MediaId, value );
			}
		}

		/// <summary>
		/// Gets or sets the shared media token.
		/// </summary>
		/// <value>The shared media token.</value>
		public string Token {
			get {
				return _Token;
			}
			set {
				_Token = UpdateString ( _Token, value );
			}
		}

		/// <summary>
		/// Gets or sets the type.
		/// </summary>
		/// <value>The type.</value>
		public string Type {
			get {
				return _Type;
			}
			set {
				_Type = UpdateString ( _Type, value );
			}
		}

		/// <summary>
		/// Gets or sets the payload.
		/// </summary>
		/// <value>The payload.</value>
		public string Payload {
			get {
				return _Payload;
			}
			set {
				_Payload = UpdateString ( _Payload, value );
			}
		}

		/// <summary>
		/// Gets or sets the ICE servers.
		/// </summary>
		/// <value>The ICE servers.</value>
		public string IceServers {
			get {
				return _IceServers;
			}
			set {
				_IceServers = UpdateString ( _IceServers, value );
			}
		}

		/// <summary>
		/// Gets or sets whether no outbound host candidates are to be used (only ICE server candidates).
		/// </summary>
		public bool NoHostCandidates {
			get {
				return _NoHostCandidates;
			}
			set {
				_NoHostCandidates = UpdateBool ( _NoHostCandidates, value );
			}
		}

		/// <summary>
		/// Gets or sets the remote user ID.
		/// </summary>
		/// <value>The remote user ID.</value>
		public string RemoteUserId {
			get {
				return _RemoteUserId;
			}
			set {
				_RemoteUserId = UpdateString ( _RemoteUserId, value );
			}
		}

		/// <summary>
		/// Gets or sets the remote device ID.
		/// </summary>
		/// <value>The remote device ID.</value>
		public string RemoteDeviceId {
			get {
				return _RemoteDeviceId;
			}
			set {
				_RemoteDeviceId = UpdateString ( _RemoteDeviceId, value );
			}
		}

		/// <summary>
		/// Gets or sets the remote client ID.
		/// </summary>
		/// <value>The remote client ID.</value>
		public string RemoteClientId {
			get {
				return _RemoteClientId;
			}
			set {
				_RemoteClientId = UpdateString ( _RemoteClientId, value );
			}
		}

		/// <summary>
		/// Gets or sets the remote conection ID.
		/// </summary>
		public string RemoteConnectionId {
			get {
				return _RemoteConnectionId;
			}
			set {
				_RemoteConnectionId = UpdateString ( _RemoteConnectionId, value );
			}
		}

		/// <summary>
		/// Gets or sets the remote shared media ID.
		/// </summary>
		/// <value>The remote shared media ID.</value>
		public string RemoteMediaId {
			get {
				return _RemoteMediaId;
			}
			set {
				_RemoteMediaId = UpdateString ( _RemoteMediaId, value );
			}
		}

		/// <summary>
		/// Gets or sets the region.
		/// </summary>
		public string Region {
			get {
				return _Region;
			}
			set {
				_Region = UpdateString ( _Region, value );
			}
		}

		/// <summary>
		/// Gets or sets the API version.
		/// </summary>
		/// <value>The API version.</value>
		public string ApiVersion {
			get {
				return _ApiVersion;
			}
			set {
				_ApiVersion = UpdateString ( _ApiVersion, value );
			}
		}

		/// <summary>
		/// Gets or sets whether to request ice servers.
		/// </summary>
		public bool RequestIceServers {
			get {
				return _RequestIceServers;
			}
			set {
				_RequestIceServers = UpdateBool ( _RequestIceServers, value );
			}
		}

		/// <summary>
		/// Internal, but still serialized and parsed under the "mediaIntents" key.
		/// </summary>
		internal string[] MediaIntents {
			get {
				// The getter never returns null. An unset value reads as an empty array, so
				// PropertiesToJson always writes "mediaIntents", as an empty list when nothing was
				// set.
				if ( _MediaIntents == null ) {
					return new string[] { };
				}
				return _MediaIntents;
			}
			set {
				_MediaIntents = UpdateStringArray ( _MediaIntents, value );
			}
		}

		internal string WebSocketUrl {
			get {
				return _WebSocketUrl;
			}
			set {
				_WebSocketUrl = UpdateString ( _WebSocketUrl, value );
			}
		}

		internal string WebSocketAccessToken {
			get {
				return _WebSocketAccessToken;
			}
			set {
				_WebSocketAccessToken = UpdateString ( _WebSocketAccessToken, value );
			}
		}

		internal bool StreamAudioOverWebSocket {
			get {
				return _StreamAudioOverWebSocket;
			}
			set {
				_StreamAudioOverWebSocket = UpdateBool ( _StreamAudioOverWebSocket, value );
			}
		}

		internal bool StreamVideoOverWebSocket {
			get {
				return _StreamVideoOverWebSocket;
			}
			set {
				_StreamVideoOverWebSocket = UpdateBool ( _StreamVideoOverWebSocket, value );
			}
		}

		/// <summary>
		/// Every public factory goes through this constructor, so outgoing messages are always
		/// stamped with the local Build.Version.
		/// </summary>
		internal Message (string type)
		{
			// Assigned through the properties rather than the fields. On a fresh object the old
			// values are null, so the cache is untouched.
			Type = type;
			// FromJson also uses this constructor. A parsed message that has no "apiVersion" key
			// therefore reports the local version, not null.
			ApiVersion = Build.Version;
		}

		/// <summary>
		/// Used only by Clone, so a copy keeps the source's ApiVersion instead of taking
		/// Build.Version.
		/// </summary>
		private Message ()
		{
		}

		/// <summary>
		/// Makes a new message from the listed properties only. TransactionId, ApiServiceId,
		/// ClientProtocol, NoHostCandidates, ClientReports, ChannelReports,
		/// PreferredWebSocketMediaServerId and the recording IDs are not copied and stay at their
		/// defaults. The copy starts with an empty cache.
		/// </summary>
		public Message Clone ()
		{
			// A null role list stays null in the copy rather than becoming an empty array.
			string[] clonedClientRoles = null;
			var clientRoles = ClientRoles;
			if ( clientRoles != null ) {
				// Element-by-element copy, so later edits to either array do not reach the other
				// message. The strings themselves are immutable, so sharing them is harmless.
				clonedClientRoles = new string [ clientRoles.Length ];
				for ( var i = 0; i < clonedClientRoles.Length; i++ ) {
					clonedClientRoles [ i ] = clientRoles [ i ];
				}
			}

			// MediaIntents is read through its getter here. A source with no intents gives the
			// copy an empty array instead of null, and both serialize to "mediaIntents": [].
			return new Message {
				ApiVersion = ApiVersion,
				ApplicationId = ApplicationId,
				ChannelId = ChannelId,
				ClientId = ClientId,
				ClientTag = ClientTag,
				ClientRoles = clonedClientRoles,
				ConnectionId = ConnectionId,
				ConnectionTag = ConnectionTag,
				ConnectionType = ConnectionType,
				ConnectionLayoutZone = ConnectionLayoutZone,
				ConnectionLayoutPriority = ConnectionLayoutPriority,
				ConnectorId = ConnectorId,
				DeviceAlias = DeviceAlias,
				DeviceId = DeviceId,
				IceServers = IceServers,
				IsHiddenObserver = IsHiddenObserver,
				Timestamp = Timestamp,
				MediaServerId = MediaServerId,
				PreferredMediaServerId = PreferredMediaServerId,
				MediaId = MediaId,
				Payload = Payload,
				RemoteClientId = RemoteClientId,
				RemoteConnectionId = RemoteConnectionId,
				RemoteDeviceId = RemoteDeviceId,
				RemoteMediaId = RemoteMediaId,
				RemoteUserId = RemoteUserId,
				RequestIceServers = RequestIceServers,
				Region = Region,
				Token = Token,
				Type = Type,
				UserAlias = UserAlias,
				UserId = UserId,
				MediaIntents = MediaIntents,
				WebSocketUrl = WebSocketUrl,
				WebSocketMediaServerId = WebSocketMediaServerId,
				WebSocketAccessToken = WebSocketAccessToken,
				StreamAudioOverWebSocket = StreamAudioOverWebSocket,
				StreamVideoOverWebSocket = StreamVideoOverWebSocket
			};
		}

		/// <summary>
		/// The event JSON is stored as given, with no extra string encoding. Contrast this with
		/// CreateMessageMessage and CreateErrorMessage.
		/// </summary>
		public static Message CreateEventMessage ( string eventInfoJson ) {
			return new Message ( MessageType.Event ) {
				Payload = eventInfoJson
			};
		}

		public static Message CreateUnregisterMessage () {
			return new Message ( MessageType.Unregister );
		}

		public static Message CreateUnregisterMessage ( ClientReport clientReport, ChannelReport[] channelReports ) {
			var unregisterMessage = new Message ( MessageType.Unregister );
			// A null report leaves ClientReports null, so "clientReports" is omitted. It never
			// becomes a one-element array holding null.
			unregisterMessage.ClientReports = clientReport == null ? null : new ClientReport[] { clientReport };
			// Stored as passed. A null array omits "channelReports" from the JSON.
			unregisterMessage.ChannelReports = channelReports;
			return unregisterMessage;
		}

		public static Message CreateCandidateMessage ( string candidateJson ) {
			return new Message ( MessageType.Candidate ) {
				Payload = candidateJson
			};
		}

		public static Message CreateCloseMessage () {
			return new Message ( MessageType.Close );
		}

		/// <summary>
		/// The protocol travels in Payload as a raw string, not JSON-encoded, and the invitee goes
		/// in RemoteUserId.
		/// </summary>
		public static Message CreateInviteMessage ( string userId, string protocol ) {
			return new Message ( MessageType.Invite ) {
				RemoteUserId = userId,
				Payload = protocol
			};
		}

		public static Message CreateCancelInviteMessage ( string userId, string protocol ) {
			return new Message ( MessageType.CancelInvite ) {
				RemoteUserId = userId,
				Payload = protocol
			};
		}

		/// <summary>
		/// Every argument may be null. Null values are simply left out of the serialized message.
		/// </summary>
		public static Message CreateRegisterMessage ( string applicationId, string userId, string userAlias, string deviceId, string deviceAlias, string clientId, string clientTag, string[] clientRoles, string region, string token ) {
			return new Message ( MessageType.Register ) {
				ApplicationId = applicationId,
				UserId = userId,
				UserAlias = userAlias,
				DeviceId = deviceId,
				DeviceAlias = deviceAlias,
				ClientId = clientId,
				ClientTag = clientTag,
				ClientRoles = clientRoles,
				Region = region,
				Token = token
			};
		}

		public static Message CreateJoinMessage ( string channelId, string token ) {
			return new Message ( MessageType.Join ) {
				ChannelId = channelId,
				Token = token
			};
		}

		public static Message CreateLeaveMessage ( string channelId, ChannelReport channelReport ) {
			var leaveMessage = new Message ( MessageType.Leave );
			leaveMessage.ChannelId = channelId;
			// Same null handling as CreateUnregisterMessage: no report means no "channelReports"
			// key.
			leaveMessage.ChannelReports = channelReport == null ? null : new ChannelReport[] { channelReport };
			return leaveMessage;
		}

		public static Message CreateIceServersMessage () {
			return new Message ( MessageType.IceServers );
		}

		/// <summary>
		/// Internal. The media list may be null, and it then serializes as an empty "mediaIntents"
		/// array.
		/// </summary>
		internal static Message CreateMediaIntentMessage ( bool requestIceServers, string[] media ) {
			return new Message ( MessageType.MediaIntent ) {
				RequestIceServers = requestIceServers,
				MediaIntents = media
			};
		}

		internal static Message CreateMediaIntentResponseMessage ( Message mediaIntentMessage ) {
			// The response echoes every property Clone carries over, such as the IDs, MediaIntents
			// and RequestIceServers. Only the version and type are replaced. mediaIntentMessage
			// must not be null.
			var mediaIntentResponseMessage = mediaIntentMessage.Clone ();
			// Overwrites the requester's version that Clone copied, so the response reports the
			// local build.
			mediaIntentResponseMessage.ApiVersion = Build.Version;
			// Must come after Clone, which copied the request's own type.
			mediaIntentResponseMessage.Type = MessageType.MediaIntentResponse;
			return mediaIntentResponseMessage;
		}

		/// <summary>
		/// connectionInfo must not be null, because ToJson() is called on it directly. The media ID
		/// goes into MediaId.
		/// </summary>
		internal static Message CreateUseWebSocketForSfuUpstreamMessage ( string connectionId, string applicationId, string userId, string deviceId, string clientId, string channelId, bool includeAudio, bool includeVideo, ConnectionInfo connectionInfo, string mediaId ) {
			return new Message ( MessageType.UseWebSocketsForSfuUpstream ) {
				ConnectionId = connectionId,
				ApplicationId = applicationId,
				UserId = userId,
				DeviceId = deviceId,
				ClientId = clientId,
				ChannelId = channelId,
				StreamAudioOverWebSocket = includeAudio,
				StreamVideoOverWebSocket = includeVideo,
				MediaId = mediaId,
				Payload = connectionInfo.ToJson ()
			};
		}

		/// <summary>
		/// remoteConnectionInfo must not be null. Unlike the offer factories, the remote media ID
		/// is placed in MediaId, not RemoteMediaId, so readers of this message type look at
		/// MediaId.
		/// </summary>
		internal static Message CreateUseWebSocketForSfuDownstreamMessage ( string connectionId, string applicationId, string userId, string deviceId, string clientId, string channelId, bool includeAudio, bool includeVideo, ConnectionInfo remoteConnectionInfo, string remoteMediaId ) {
			return new Message ( MessageType.UseWebSocketsForSfuDownstream ) {
				ConnectionId = connectionId,
				ApplicationId = applicationId,
				UserId = userId,
				DeviceId = deviceId,
				ClientId = clientId,
				ChannelId = channelId,
				StreamAudioOverWebSocket = includeAudio,
				StreamVideoOverWebSocket = includeVideo,
				MediaId = remoteMediaId,
				Payload = remoteConnectionInfo.ToJson ()
			};
		}

		internal static Message CreateUseWebSocketServiceMessage ( string applicationId, string userId, string deviceId, string clientId, string channelId ) {
			return new Message ( MessageType.UseWebSocketService ) {
				ApplicationId = applicationId,
				UserId = userId,
				DeviceId = deviceId,
				ClientId = clientId,
				ChannelId = channelId
			};
		}

		/// <summary>
		/// The reply is the request cloned, so the application, user, device, client and channel
		/// IDs come back as sent. useWebsocketServiceMessage must not be null.
		/// </summary>
		internal static Message CreateResponseUseWebSocketServiceMessage ( Message useWebsocketServiceMessage, string region, string webSocketMediaServerUrl, string webSocketAccessToken ) {
			var message = useWebsocketServiceMessage.Clone ();
			message.ApiVersion = Build.Version;
			message.WebSocketUrl = webSocketMediaServerUrl;
			message.WebSocketAccessToken = webSocketAccessToken;
			// A null region keeps whatever region the request carried. It does not clear it.
			if ( region != null ) {
				message.Region = region;
			}
			return message;
		}

		/// <summary>
		/// connectionInfo must not be null. Its JSON text becomes the payload, stored without extra
		/// encoding.
		/// </summary>
		internal static Message CreateWebSocketMediaStreamInfo ( string connectionId, string channelId, string applicationId, string userId, string deviceId, string clientId, ConnectionInfo connectionInfo ) {
			return new Message ( MessageType.WebSocketMediaStreamInfo ) {
				ApplicationId = applicationId,
				DeviceId = deviceId,
				ChannelId = channelId,
				ClientId = clientId,
				ConnectionId = connectionId,
				Payload = connectionInfo.ToJson (),
				UserId = userId
			};
		}

		/// <summary>
		/// Creates an MCU offer message from an offer.
		/// </summary>
		/// <param name="tag">The connection tag.</param>
		/// <param name="offerJson">The offer.</param>
		/// <returns>The message.</returns>
		public static Message CreateMcuOfferMessage ( string tag, string offerJson ) {
			// ConnectionType marks the offer as MCU. The layout fields stay null here, so they are
			// left out of the JSON.
			return new Message ( MessageType.Offer ) {
				ConnectionType = BelneLio.ConnectionType.Mcu,
				ConnectionTag = tag,
				Payload = offerJson
			};
		}

		/// <summary>
		/// layoutPriority may be null, meaning no priority. It is then omitted, not written as
		/// zero.
		/// </summary>
		public static Message CreateMcuOfferMessage ( string layoutZone, int? layoutPriority, string tag, string offerJson ) {
			return new Message ( MessageType.Offer ) {
				ConnectionType = BelneLio.ConnectionType.Mcu,
				ConnectionTag = tag,
				ConnectionLayoutZone = layoutZone,
				ConnectionLayoutPriority = layoutPriority,
				Payload = offerJson
			};
		}

		/// <summary>
		/// Creates an SFU offer message from an offer.
		/// </summary>
		/// <param name="tag">The connection tag.</param>
		/// <param name="offerJson">The offer.</param>
		/// <returns>The message.</returns>
		public static Message CreateSfuOfferMessage ( string tag, string offerJson ) {
			return new Message ( MessageType.Offer ) {
				ConnectionType = BelneLio.ConnectionType.Sfu,
				ConnectionTag = tag,
				Payload = offerJson
			};
		}

		public static Message CreateSfuOfferMessage ( string layoutZone, int? layoutPriority, string tag, string offerJson ) {
			return new Message ( MessageType.Offer ) {
				ConnectionType = BelneLio.ConnectionType.Sfu,
				ConnectionTag = tag,
				ConnectionLayoutZone = layoutZone,
				ConnectionLayoutPriority = layoutPriority,
				Payload = offerJson
			};
		}

		/// <summary>
		/// Creates an SFU offer message from a remote connection.
		/// </summary>
		/// <param name="tag">The connection tag.</param>
		/// <param name="offerJson">The offer.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <param name="remoteConnectionId">The remote connection ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateSfuOfferMessage ( string tag, string offerJson, string remoteUserId, string remoteDeviceId, string remoteClientId, string remoteConnectionId ) {
			// RemoteConnectionId is set only in this overload. The tag-only overloads leave all
			// remote fields null.
			return new Message ( MessageType.Offer ) {
				ConnectionType = BelneLio.ConnectionType.Sfu,
				ConnectionTag = tag,
				Payload = offerJson,
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId,
				RemoteConnectionId = remoteConnectionId
			};
		}

		/// <summary>
		/// Creates an SFU offer message from a remote connection.
		/// </summary>
		/// <param name="tag">The connection tag.</param>
		/// <param name="offerJson">The offer.</param>
		/// <param name="remoteMediaId">The remote media ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateSfuOfferMessage ( string tag, string offerJson, string remoteMediaId ) {
			// Used when the target is identified by media ID alone. The user, device and client
			// remote IDs stay null.
			return new Message ( MessageType.Offer ) {
				ConnectionType = BelneLio.ConnectionType.Sfu,
				ConnectionTag = tag,
				Payload = offerJson,
				RemoteMediaId = remoteMediaId
			};
		}

		/// <summary>
		/// Creates a peer-to-peer offer message.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="offerJson">The offer json.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <returns>The message.</returns>
		public static Message CreatePeerOfferMessage ( string tag, string offerJson, string remoteUserId, string remoteDeviceId, string remoteClientId ) {
			return new Message ( MessageType.Offer ) {
				ConnectionType = BelneLio.ConnectionType.Peer,
				ConnectionTag = tag,
				Payload = offerJson,
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId
			};
		}

		/// <summary>
		/// Creates a peer-to-peer answer message.
		/// </summary>
		/// <param name="tag">The tag.</param>
		/// <param name="answerJson">The answer json.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <returns>The message.</returns>
		public static Message CreatePeerAnswerMessage ( string tag, string answerJson, string remoteUserId, string remoteDeviceId, string remoteClientId ) {
			return new Message ( MessageType.Answer ) {
				ConnectionType = BelneLio.ConnectionType.Peer,
				ConnectionTag = tag,
				Payload = answerJson,
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId
			};
		}

		/// <summary>
		/// Creates a peer-to-peer reject message.
		/// </summary>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <param name="remoteConnectionId">The remote connection ID.</param>
		/// <returns>The message.</returns>
		public static Message CreatePeerRejectMessage ( string remoteUserId, string remoteDeviceId, string remoteClientId, string remoteConnectionId ) {
			// No tag and no payload. The four remote IDs alone identify the connection being
			// rejected.
			return new Message ( MessageType.Reject ) {
				ConnectionType = BelneLio.ConnectionType.Peer,
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId,
				RemoteConnectionId = remoteConnectionId
			};
		}

		/// <summary>
		/// Creates a peer candidate message from a candidate.
		/// </summary>
		/// <param name="candidateJson">The candidate.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <returns>The message.</returns>
		public static Message CreatePeerCandidateMessage ( string candidateJson, string remoteUserId, string remoteDeviceId, string remoteClientId ) {
			// No ConnectionType is set, unlike the peer offer, answer and reject messages, so
			// "connectionType" is absent from the JSON.
			return new Message ( MessageType.Candidate ) {
				Payload = candidateJson,
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId
			};
		}

		/// <summary>
		/// Creates a peer close message.
		/// </summary>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <returns>The message.</returns>
		public static Message CreatePeerCloseMessage ( string remoteUserId, string remoteDeviceId, string remoteClientId ) {
			// Shares MessageType.Close with CreateCloseMessage. Only the remote IDs tell the two
			// apart.
			return new Message ( MessageType.Close ) {
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId
			};
		}

		/// <summary>
		/// Creates a Message message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <returns>The message.</returns>
		public static Message CreateMessageMessage ( string message ) {
			// Each shorter overload passes null down the chain to the four-argument version.
			// Unspecified remote IDs are therefore null and omitted.
			return CreateMessageMessage ( message, null );
		}

		/// <summary>
		/// Creates a Message message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateMessageMessage ( string message, string remoteUserId ) {
			return CreateMessageMessage ( message, remoteUserId, null );
		}

		/// <summary>
		/// Creates an message message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateMessageMessage ( string message, string remoteUserId, string remoteDeviceId ) {
			return CreateMessageMessage ( message, remoteUserId, remoteDeviceId, null );
		}

		/// <summary>
		/// Creates an message message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateMessageMessage ( string message, string remoteUserId, string remoteDeviceId, string remoteClientId ) {
			// The text is JSON-encoded before it is stored, so Payload holds a quoted JSON string
			// literal. PropertiesToJson encodes it once more as a string, and receivers must
			// decode twice.
			return new Message ( MessageType.Message ) {
				Payload = JsonSerializer.SerializeString ( message ),
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId
			};
		}

		/// <summary>
		/// Creates an update message.
		/// </summary>
		/// <param name="configJson">A JSON-encoded updated configuration.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateUpdateMessage ( string configJson, string remoteUserId, string remoteDeviceId, string remoteClientId ) {
			return new Message ( MessageType.Update ) {
				Payload = configJson,
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId
			};
		}

		/// <summary>
		/// Creates an update message.
		/// </summary>
		/// <param name="configJson">A JSON-encoded updated configuration.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <param name="remoteConnectionId">The remote connection ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateUpdateMessage ( string configJson, string remoteUserId, string remoteDeviceId, string remoteClientId, string remoteConnectionId ) {
			return new Message ( MessageType.Update ) {
				Payload = configJson,
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId,
				RemoteConnectionId = remoteConnectionId
			};
		}

		/// <summary>
		/// Creates an update message.
		/// </summary>
		/// <param name="configJson">A JSON-encoded updated configuration.</param>
		/// <returns>The message.</returns>
		public static Message CreateUpdateMessage ( string configJson ) {
			// A broadcast form: all remote IDs are null and omitted, and RemoteConnectionId is
			// never set.
			return CreateUpdateMessage ( configJson, null, null, null );
		}

		public static Message CreateLayoutMessage ( string configJson, string remoteUserId, string remoteDeviceId, string remoteClientId, string remoteConnectionId ) {
			return new Message ( MessageType.Layout ) {
				Payload = configJson,
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId,
				RemoteConnectionId = remoteConnectionId
			};
		}

		/// <summary>
		/// Create an error message.
		/// </summary>
		/// <param name="error">The error type.</param>
		/// <returns>The message.</returns>
		public static Message CreateErrorMessage ( string error ) {
			// Encoded as a JSON string literal so that IsError can decode it with
			// DeserializeString and compare it to the plain error type.
			return new Message ( MessageType.Error ) {
				Payload = JsonSerializer.SerializeString ( error )
			};
		}

		/// <summary>
		/// Create an error message.
		/// </summary>
		/// <param name="error">The error type.</param>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateErrorMessage ( string error, string remoteUserId, string remoteDeviceId, string remoteClientId ) {
			return new Message ( MessageType.Error ) {
				Payload = JsonSerializer.SerializeString ( error ),
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId
			};
		}

		/// <summary>
		/// Creates an key frame request message.
		/// </summary>
		/// <param name="synchronizationSources">An array of synchronization sources.</param>
		/// <returns>The message.</returns>
		public static Message CreateKeyFrameRequestMessage ( long[] synchronizationSources ) {
			// The SSRC values are serialized as a JSON number array into Payload.
			return new Message ( MessageType.KeyFrameRequest ) {
				Payload = JsonSerializer.SerializeLongArray ( synchronizationSources )
			};
		}

		/// <summary>
		/// Creates a bitrate request message.
		/// </summary>
		/// <param name="bitrateRequest">A bitrate request.</param>
		/// <returns>The message.</returns>
		public static Message CreateBitrateRequestMessage ( BitrateRequest bitrateRequest ) {
			// Wraps the single request in a one-element array, so the wire format is always an
			// array, even for one item.
			return CreateBitrateRequestMessage ( new BitrateRequest[] { bitrateRequest } );
		}

		/// <summary>
		/// Creates a bitrate request message.
		/// </summary>
		/// <param name="bitrateRequests">An array of bitrate requests.</param>
		/// <returns>The message.</returns>
		public static Message CreateBitrateRequestMessage ( BitrateRequest[] bitrateRequests ) {
			return new Message ( MessageType.BitrateRequest ) {
				Payload = BitrateRequest.ToJsonArray ( bitrateRequests )
			};
		}

		/// <summary>
		/// Creates a bitrate notification message.
		/// </summary>
		/// <param name="bitrateNotification">The bitrate notification.</param>
		/// <returns>The message.</returns>
		public static Message CreateBitrateNotificationMessage ( BitrateNotification bitrateNotification ) {
			// As with bitrate requests, a single notification is sent as a one-element array.
			return CreateBitrateNotificationMessage ( new BitrateNotification[] { bitrateNotification } );
		}

		/// <summary>
		/// Creates a bitrate notification message.
		/// </summary>
		/// <param name="bitrateNotifications">The bitrate notifications.</param>
		/// <returns>The message.</returns>
		public static Message CreateBitrateNotificationMessage ( BitrateNotification[] bitrateNotifications ) {
			return new Message ( MessageType.BitrateNotification ) {
				Payload = BitrateNotification.ToJsonArray ( bitrateNotifications )
			};
		}

		/// <summary>
		/// Creates a simulcast notification message.
		/// </summary>
		/// <param name="simulcastNotification">The simulcast notification.</param>
		/// <returns>The message.</returns>
		public static Message CreateSimulcastNotificationMessage ( SimulcastNotification simulcastNotification ) {
			// A single notification is likewise sent as a one-element array.
			return CreateSimulcastNotificationMessage ( new SimulcastNotification[] { simulcastNotification } );
		}

		/// <summary>
		/// Creates a simulcast notification message.
		/// </summary>
		/// <param name="simulcastNotifications">The simulcast notifications.</param>
		/// <returns>The message.</returns>
		public static Message CreateSimulcastNotificationMessage ( SimulcastNotification[] simulcastNotifications ) {
			return new Message ( MessageType.SimulcastNotification ) {
				Payload = SimulcastNotification.ToJsonArray ( simulcastNotifications )
			};
		}

		/// <summary>
		/// Creates a RTCP data channel signalling activation message.
		/// </summary>
		/// <param name="supportedMessageTypes">The activation description.</param>
		/// <returns>The message.</returns>
		public static Message CreateRtcpDataChannelSignallingActivationMessage ( RtcpDataChannelSignallingActivation supportedMessageTypes ) {
			return new Message ( MessageType.RtcpDataChannelSignallingActivation ) {
				Payload = RtcpDataChannelSignallingActivation.ToJson ( supportedMessageTypes )
			};
		}

		/// <summary>
		/// Creates a DTMF tones message.
		/// </summary>
		/// <param name="dtmfTones">The DTMF tones.</param>
		/// <returns>The message.</returns>
		public static Message CreateDtmfTonesMessage ( Dtmf.Tone[] dtmfTones ) {
			return new Message ( MessageType.DtmfTones ) {
				Payload = Dtmf.Tone.ToJsonArray ( dtmfTones )
			};
		}

		/// <summary>
		/// Creates a kick message.
		/// </summary>
		/// <param name="channelId">The channel ID.</param>
		/// <param name="clientId">The client ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateKickMessage ( string channelId, string clientId ) {
			// The kicked client's ID goes into RemoteClientId, alongside the channel it is removed
			// from.
			return new Message ( MessageType.Kick ) {
				ChannelId = channelId,
				RemoteClientId = clientId
			};
		}

		/// <summary>
		/// Creates a kick message.
		/// </summary>
		/// <param name="remoteUserId">The remote user ID.</param>
		/// <param name="remoteDeviceId">The remote device ID.</param>
		/// <param name="remoteClientId">The remote client ID.</param>
		/// <param name="remoteConnectionId">The remote connection ID.</param>
		/// <returns>The message.</returns>
		public static Message CreateKickMessage ( string remoteUserId, string remoteDeviceId, string remoteClientId, string remoteConnectionId ) {
			return new Message ( MessageType.Kick ) {
				RemoteUserId = remoteUserId,
				RemoteDeviceId = remoteDeviceId,
				RemoteClientId = remoteClientId,
				RemoteConnectionId = remoteConnectionId
			};
		}

		/// <summary>
		/// Gets the JSON representation of this message.
		/// </summary>
		/// <returns>The JSON representation.</returns>
		public string ToJson () {
			// Built only on first call or after a setter cleared the cache. Repeat calls on an
			// unchanged message return the same string without re-serializing.
			if ( _Json == null ) {
				// Uses forceTimestamp false, so the cached text never includes the timestamp.
				_Json = ToJson ( this );
			}
			return _Json;
		}

		/// <summary>
		/// Every Update* helper returns newValue unchanged. Its only side effect is clearing the
		/// cache when the value differs.
		/// </summary>
		private bool UpdateBool ( bool oldValue, bool newValue ) {
			if ( oldValue != newValue ) {
				_Json = null;
			}
			return newValue;
		}

		private string UpdateString ( string oldValue, string newValue ) {
			// String != compares contents, so assigning an equal but distinct string keeps the
			// cache.
			if ( oldValue != newValue ) {
				_Json = null;
			}
			return newValue;
		}

		private object UpdateObject ( object oldValue, object newValue ) {
			if ( oldValue != newValue ) {
				_Json = null;
			}
			return newValue;
		}

		private long UpdateLong ( long oldValue, long newValue ) {
			if ( oldValue != newValue ) {
				_Json = null;
			}
			return newValue;
		}

		/// <summary>
		/// Checks the null combinations before reading .Value, which would throw on a null operand.
		/// Two nulls are equal, and a null against any number, including zero, counts as a change.
		/// </summary>
		private int? UpdateNullableInt ( int? oldValue, int? newValue ) {
			if ( oldValue == null && newValue == null ) {
				return newValue;
			}
			else if ( oldValue == null && newValue != null ) {
				_Json = null;
			}
			else if ( oldValue != null && newValue == null ) {
				_Json = null;
			}
			else if ( oldValue.Value != newValue.Value ) {
				_Json = null;
			}
			return newValue;
		}

		private double? UpdateNullableDouble ( double? oldValue, double? newValue, int precision ) {
			if ( oldValue == null && newValue == null ) {
				return newValue;
			}
			else if ( oldValue == null && newValue != null ) {
				_Json = null;
			}
			else if ( oldValue != null && newValue == null ) {
				_Json = null;
			}
			else if ( MathAssistant.Abs ( oldValue.Value - newValue.Value ) > MathAssistant.Pow ( 10d, -1 * precision ) ) {
				_Json = null;
			}
			return newValue;
		}

		private string[] UpdateStringArray ( string[] oldValue, string[] newValue ) {
			// A null on either side counts as a change, even when both are null. That only causes
			// a needless re-serialization, never a stale cache.
			if ( oldValue == null || newValue == null ) {
				_Json = null;
			}
			else if ( oldValue.Length != newValue.Length ) {
				_Json = null;
			}
			else {
				// Compares in order, so the same strings in a different order count as a change. A
				// null element on either side also counts, even when both are null.
				for ( var i = 0; i < oldValue.Length; i++ ) {
					if ( oldValue [ i ] == null || newValue [ i ] == null || oldValue [ i ] != newValue [ i ] ) {
						_Json = null;
						break;
					}
				}
			}
			return newValue;
		}

		private ClientReport[] UpdateClientReportArray ( ClientReport[] oldValue, ClientReport[] newValue ) {
			// Same rules as UpdateStringArray, but elements are compared with IsEquivalent instead
			// of string equality.
			if ( oldValue == null || newValue == null ) {
				_Json = null;
			}
			else if ( oldValue.Length != newValue.Length ) {
				_Json = null;
			}
			else {
				for ( var i = 0; i < oldValue.Length; i++ ) {
					// Null elements are checked first, so IsEquivalent is never called with a null
					// receiver or argument.
					if ( oldValue [ i ] == null || newValue [ i ] == null || !oldValue [ i ].IsEquivalent ( newValue [ i ] ) ) {
						_Json = null;
						break;
					}
				}
			}
			return newValue;
		}

		/// <summary>
		/// Mirrors UpdateClientReportArray for channel reports.
		/// </summary>
		private ChannelReport[] UpdateChannelReportArray ( ChannelReport[] oldValue, ChannelReport[] newValue ) {
			if ( oldValue == null || newValue == null ) {
				_Json = null;
			}
			else if ( oldValue.Length != newValue.Length ) {
				_Json = null;
			}
			else {
				for ( var i = 0; i < oldValue.Length; i++ ) {
					if ( oldValue [ i ] == null || newValue [ i ] == null || !oldValue [ i ].IsEquivalent ( newValue [ i ] ) ) {
						_Json = null;
						break;
					}
				}
			}
			return newValue;
		}

		/// <summary>
		/// Converts a message object to a JSON representation.
		/// </summary>
		/// <param name="message">The message object.</param>
		/// <returns>The JSON representation.</returns>
		public static string ToJson ( Message message ) {
			// Static and uncached. Each call serializes afresh, unlike the instance ToJson().
			return ToJson ( message, false );
		}

		/// <summary>
		/// forceTimestamp adds the "timestamp" key. Without it the timestamp is never written, even
		/// when non-zero.
		/// </summary>
		public static string ToJson ( Message message, bool forceTimestamp ) {
			return JsonSerializer.SerializeObject (
				message,
				( m, jsonObject ) => m.PropertiesToJson ( jsonObject, forceTimestamp )
			);
		}

		/// <summary>
		/// Parses a JSON message into a message object.
		/// </summary>
		/// <param name="messageJson">The message JSON.</param>
		/// <returns>The message object.</returns>
		public static Message FromJson ( string messageJson ) {
			// Starts from new Message(null): Type stays null unless a "type" key is present, and
			// ApiVersion holds Build.Version unless an "apiVersion" key overrides it.
			return
				JsonSerializer.DeserializeObject<Message> (
				messageJson,
				() => new Message ( null ),
				( message, name, valueJson ) => message.PropertyFromJson ( name, valueJson ) );
		}

		/// <summary>
		/// Extends this object with additional properties.
		/// </summary>
		/// <param name="jsonObject">The JSON object.</param>
		protected internal virtual void PropertiesToJson ( Dictionary<string, string> jsonObject ) {
			// The virtual one-argument form never includes the timestamp.
			PropertiesToJson ( jsonObject, false );
		}

		/// <summary>
		/// Reference properties are written only when non-null, so a missing key means null after
		/// parsing. Booleans are written only when true, except isHiddenObserver. A subclass
		/// override should call this method so the base keys are kept.
		/// </summary>
		protected internal virtual void PropertiesToJson ( Dictionary<string, string> jsonObject, bool forceTimestamp ) {
			if ( TransactionId != null ) {
				jsonObject [ "transactionId" ] = JsonSerializer.SerializeString ( TransactionId );
			}

			if ( ApiServiceId != null ) {
				jsonObject [ "apiServiceId" ] = JsonSerializer.SerializeString ( ApiServiceId );
			}

			if ( MediaServerId != null ) {
				jsonObject [ "mediaServerId" ] = JsonSerializer.SerializeString ( MediaServerId );
			}

			if ( PreferredMediaServerId != null ) {
				jsonObject [ "preferredMediaServerId" ] = JsonSerializer.SerializeString ( PreferredMediaServerId );
			}

			if ( ConnectorId != null ) {
				jsonObject [ "connectorId" ] = JsonSerializer.SerializeString ( ConnectorId );
			}

			if ( RecordingMonitorId != null ) {
				jsonObject [ "recordingMonitorId" ] = JsonSerializer.SerializeString ( RecordingMonitorId );
			}

			if ( RecordingMoverId != null ) {
				jsonObject [ "recordingMoverId" ] = JsonSerializer.SerializeString ( RecordingMoverId );
			}

			if ( RecordingMuxerId != null ) {
				jsonObject [ "recordingMuxerId" ] = JsonSerializer.SerializeString ( RecordingMuxerId );
			}

			if ( ApplicationId != null ) {
				jsonObject [ "applicationId" ] = JsonSerializer.SerializeString ( ApplicationId );
			}

			if ( ChannelId != null ) {
				jsonObject [ "channelId" ] = JsonSerializer.SerializeString ( ChannelId );
			}

			if ( ClientReports != null ) {
				jsonObject [ "clientReports" ] = ClientReport.ToJsonArray ( ClientReports );
			}

			if ( ChannelReports != null ) {
				jsonObject [ "channelReports" ] = ChannelReport.ToJsonArray ( ChannelReports );
			}

			if ( UserId != null ) {
				jsonObject [ "userId" ] = JsonSerializer.SerializeString ( UserId );
			}

			if ( UserAlias != null ) {
				jsonObject [ "userAlias" ] = JsonSerializer.SerializeString ( UserAlias );
			}

			if ( DeviceId != null ) {
				jsonObject [ "deviceId" ] = JsonSerializer.SerializeString ( DeviceId );
			}

			if ( DeviceAlias != null ) {
				jsonObject [ "deviceAlias" ] = JsonSerializer.SerializeString ( DeviceAlias );
			}

			if ( ClientId != null ) {
				jsonObject [ "clientId" ] = JsonSerializer.SerializeString ( ClientId );
			}

			if ( ClientTag != null ) {
				jsonObject [ "clientTag" ] = JsonSerializer.SerializeString ( ClientTag );
			}

			if ( ClientRoles != null ) {
				jsonObject [ "clientRoles" ] = JsonSerializer.SerializeStringArray ( ClientRoles );
			}

			if ( ClientProtocol != null ) {
				jsonObject [ "clientProtocol" ] = JsonSerializer.SerializeString ( ClientProtocol );
			}

			if ( ConnectionId != null ) {
				jsonObject [ "connectionId" ] = JsonSerializer.SerializeString ( ConnectionId );
			}

			if ( ConnectionTag != null ) {
				jsonObject [ "connectionTag" ] = JsonSerializer.SerializeString ( ConnectionTag );
			}

			if ( ConnectionType != null ) {
				jsonObject [ "connectionType" ] = JsonSerializer.SerializeString ( ConnectionType );
			}

			if ( ConnectionLayoutZone != null ) {
				jsonObject [ "connectionLayoutZone" ] = JsonSerializer.SerializeString ( ConnectionLayoutZone );
			}

			if ( ConnectionLayoutPriority != null ) {
				jsonObject [ "connectionLayoutPriority" ] = JsonSerializer.SerializeInteger ( ConnectionLayoutPriority );
			}

			// Always true, since the getter never returns null, so "mediaIntents" is written on
			// every message.
			if ( MediaIntents != null ) {
				jsonObject [ "mediaIntents" ] = JsonSerializer.SerializeStringArray ( MediaIntents );
			}

			if ( WebSocketUrl != null ) {
				jsonObject [ "webSocketUrl" ] = JsonSerializer.SerializeString ( WebSocketUrl );
			}

			if ( WebSocketMediaServerId != null ) {
				jsonObject [ "webSocketMediaServerId" ] = JsonSerializer.SerializeString ( WebSocketMediaServerId );
			}

			if ( WebSocketAccessToken != null ) {
				jsonObject [ "webSocketAccessToken" ] = JsonSerializer.SerializeString ( WebSocketAccessToken );
			}

			// False is the default after parsing too, so leaving it out loses nothing.
			if ( StreamAudioOverWebSocket != false ) {
				jsonObject [ "streamAudioOverWebSocket" ] = JsonSerializer.SerializeBoolean ( StreamAudioOverWebSocket );
			}

			if ( StreamVideoOverWebSocket != false ) {
				jsonObject [ "streamVideoOverWebSocket" ] = JsonSerializer.SerializeBoolean ( StreamVideoOverWebSocket );
			}

			// Written on every message, false included, so receivers always see the key.
			jsonObject [ "isHiddenObserver" ] = JsonSerializer.SerializeBoolean ( IsHiddenObserver );

			if ( MediaId != null ) {
				jsonObject [ "mediaId" ] = JsonSerializer.SerializeString ( MediaId );
			}

			if ( Token != null ) {
				jsonObject [ "token" ] = JsonSerializer.SerializeString ( Token );
			}

			if ( Type != null ) {
				jsonObject [ "type" ] = JsonSerializer.SerializeString ( Type );
			}

			if ( Payload != null ) {
				// Encoded as a JSON string whatever it holds. An offer or config JSON payload
				// becomes an escaped string inside the message.
				jsonObject [ "payload" ] = JsonSerializer.SerializeString ( Payload );
			}

			if ( RemoteUserId != null ) {
				jsonObject [ "remoteUserId" ] = JsonSerializer.SerializeString ( RemoteUserId );
			}

			if ( RemoteDeviceId != null ) {
				jsonObject [ "remoteDeviceId" ] = JsonSerializer.SerializeString ( RemoteDeviceId );
			}

			if ( RemoteClientId != null ) {
				jsonObject [ "remoteClientId" ] = JsonSerializer.SerializeString ( RemoteClientId );
			}

			if ( RemoteConnectionId != null ) {
				jsonObject [ "remoteConnectionId" ] = JsonSerializer.SerializeString ( RemoteConnectionId );
			}

			if ( RemoteMediaId != null ) {
				jsonObject [ "remoteMediaId" ] = JsonSerializer.SerializeString ( RemoteMediaId );
			}

			if ( Region != null ) {
				jsonObject [ "region" ] = JsonSerializer.SerializeString ( Region );
			}

			if ( RequestIceServers != false ) {
				jsonObject [ "requestIceServers" ] = JsonSerializer.SerializeBoolean ( RequestIceServers );
			}

			if ( IceServers != null ) {
				jsonObject [ "iceServers" ] = JsonSerializer.SerializeString ( IceServers );
			}

			if ( NoHostCandidates != false ) {
				jsonObject [ "noHostCandidates" ] = JsonSerializer.SerializeBoolean ( NoHostCandidates );
			}

			if ( ApiVersion != null ) {
				jsonObject [ "apiVersion" ] = JsonSerializer.SerializeString ( ApiVersion );
			}

			// Only the explicit ToJson(message, true) path sets this. The cached ToJson() never
			// does.
			if ( forceTimestamp ) {
				jsonObject [ "timestamp" ] = JsonSerializer.SerializeLong ( Timestamp );
			}
		}

		/// <summary>
		/// Sets a property of this object from its JSON value.
		/// </summary>
		/// <param name="name">The property name.</param>
		/// <param name="valueJson">The JSON-encoded value.</param>
		protected internal virtual void PropertyFromJson ( string name, string valueJson ) {
			// Keys that match no case are ignored, so extra fields from newer peers do not break
			// parsing. Each assignment goes through a setter, which keeps the cache rules intact.
			switch ( name ) {
				case "transactionId":
					TransactionId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "apiServiceId":
					ApiServiceId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "mediaServerId":
					MediaServerId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "preferredMediaServerId":
					PreferredMediaServerId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "connectorId":
					ConnectorId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "recordingMonitorId":
					RecordingMonitorId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "recordingMoverId":
					RecordingMoverId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "recordingMuxerId":
					RecordingMuxerId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "applicationId":
					ApplicationId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "channelId":
					ChannelId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "clientReports":
					ClientReports = ClientReport.FromJsonArray ( valueJson );
					break;
				case "channelReports":
					ChannelReports = ChannelReport.FromJsonArray ( valueJson );
					break;
				case "userId":
					UserId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "userAlias":
					UserAlias = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "deviceId":
					DeviceId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "deviceAlias":
					DeviceAlias = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "clientId":
					ClientId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "clientTag":
					ClientTag = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "clientRoles":
					ClientRoles = JsonSerializer.DeserializeStringArray ( valueJson );
					break;
				case "clientProtocol":
					ClientProtocol = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "connectionId":
					ConnectionId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "connectionTag":
					ConnectionTag = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "connectionType":
					ConnectionType = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "connectionLayoutZone":
					ConnectionLayoutZone = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "connectionLayoutPriority":
					// A JSON null here gives a null priority, matching a key left out.
					ConnectionLayoutPriority = JsonSerializer.DeserializeInteger ( valueJson );
					break;
				case "noHostCandidates":
					var noHostCandidates = JsonSerializer.DeserializeBoolean ( valueJson );
					// When DeserializeBoolean yields null, the current value is kept. The other
					// boolean keys below read .Value directly and need a true or false.
					if ( noHostCandidates == null ) {
						break;
					}
					NoHostCandidates = noHostCandidates.Value;
					break;
				case "iceServers":
					IceServers = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "isHiddenObserver":
					// Takes .Value, so this key must carry a boolean. Its serialized form always
					// has one, because the key is written for false too.
					IsHiddenObserver = JsonSerializer.DeserializeBoolean ( valueJson ).Value;
					break;
				case "mediaId":
					MediaId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "token":
					Token = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "type":
					Type = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "payload":
					Payload = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "remoteUserId":
					RemoteUserId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "remoteDeviceId":
					RemoteDeviceId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "remoteClientId":
					RemoteClientId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "remoteConnectionId":
					RemoteConnectionId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "remoteMediaId":
					RemoteMediaId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "region":
					Region = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "requestIceServers":
					// Senders write this key only when true. The value is read with .Value, so it
					// must not be null.
					RequestIceServers = JsonSerializer.DeserializeBoolean ( valueJson ).Value;
					break;
				case "mediaIntents":
					MediaIntents = JsonSerializer.DeserializeStringArray ( valueJson );
					break;
				case "webSocketUrl":
					WebSocketUrl = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "webSocketMediaServerId":
					WebSocketMediaServerId = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "webSocketAccessToken":
					WebSocketAccessToken = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "streamAudioOverWebSocket":
					StreamAudioOverWebSocket = JsonSerializer.DeserializeBoolean ( valueJson ).Value;
					break;
				case "streamVideoOverWebSocket":
					StreamVideoOverWebSocket = JsonSerializer.DeserializeBoolean ( valueJson ).Value;
					break;
				case "apiVersion":
					ApiVersion = JsonSerializer.DeserializeString ( valueJson );
					break;
				case "timestamp":
					// Present only in JSON produced with forceTimestamp, and read with .Value, so
					// the key needs a number.
					Timestamp = JsonSerializer.DeserializeLong ( valueJson ).Value;
					break;
			}
		}

		/// <summary>
		/// Converts a set of message objects to JSON.
		/// </summary>
		/// <param name="messages">The message objects.</param>
		/// <returns>The JSON representation.</returns>
		public static string ToJsonArray ( Message[] messages ) {
			// Each element is serialized without the timestamp, as with ToJson(message).
			return JsonSerializer.SerializeObjectArray ( messages, ToJson );
		}

		/// <summary>
		/// Converts a JSON-encoded set of messages to a set of message objects.
		/// </summary>
		/// <param name="messagesJson">The message JSON.</param>
		/// <returns>The message object list.</returns>
		public static Message[] FromJsonArray ( string messagesJson ) {
			var messageList =
				JsonSerializer.DeserializeObjectArray (
					messagesJson,
					messageJson => FromJson ( messageJson ) );
			// A null result from the deserializer stays null instead of becoming an empty array.
			return messageList != null ? messageList.ToArray () : null;
		}

		/// <summary>
		/// True only for error-type messages whose decoded payload equals errorType exactly, with
		/// case counting.
		/// </summary>
		public bool IsError ( string errorType ) {
			// Checked first, so payloads of other types, which are not necessarily JSON string
			// literals, are never decoded here.
			if ( Type != MessageType.Error ) {
				return false;
			}
			// Reverses the SerializeString in CreateErrorMessage. Comparing the raw Payload would
			// include the JSON quotes and never match.
			return JsonSerializer.DeserializeString ( Payload ) == errorType;
		}
	}
}
