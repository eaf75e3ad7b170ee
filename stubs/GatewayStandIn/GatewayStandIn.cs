// Stand-in for the gateway and media server (they can't be had here): the gateway's HTTP signalling and the media server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace VALMEBEX.BelneLio.StandIn
{
	/// <summary>
	/// A plain stand-in for the gateway and the media server, listening on http://127.0.0.1:PORT/.
	/// It answers what the SDK's signalling client and gateway <c>Client</c> send: the handshake with the
	/// register message, the long-poll connect, the service messages (join, leave, mediaIntent, offer, candidate,
	/// close, update, message...) and the disconnect with the unregister message. Tokens are checked with the
	/// project's <see cref="Token"/> class and the shared secret. SFU and MCU offers are answered by a
	/// <see cref="MediaServerConnection"/> (a project <see cref="Connection"/>), which logs its state and counts
	/// the frames it receives; an SFU downstream forwards the upstream it names (key frame requests go back to the
	/// publisher); peer messages and text messages are relayed to the clients they are for.
	/// </summary>
	public class GatewayStandIn
	{
		private static ILog _Log = Log.GetLogger(typeof(GatewayStandIn));

		/// <summary>The media server ID the stand-in puts in its answers.</summary>
		public const string MediaServerIdentifier = "standin-media-server";

		private readonly object _Lock = new object();
		private readonly Dictionary<string, StandInClient> _Clients = new Dictionary<string, StandInClient>();
		private readonly Dictionary<string, MediaServerConnection> _OpenConnections = new Dictionary<string, MediaServerConnection>();
		private readonly List<MediaServerConnection> _AllConnections = new List<MediaServerConnection>();
		private readonly Dictionary<MediaServerConnection, long> _LoggedFrames = new Dictionary<MediaServerConnection, long>();

		private HttpListener _Listener;
		private WebSocketMediaServer _WebSocketMediaServer;
		private Thread _ListenThread;
		private Timer _FrameLogTimer;
		private volatile bool _Started;

		/// <summary>The port the stand-in listens on.</summary>
		public int Port { get; private set; }

		/// <summary>The shared secret tokens are verified with.</summary>
		public string SharedSecret { get; private set; }

		/// <summary>The gateway URL to give the clients.</summary>
		public string Url
		{
			get { return String.Format("http://127.0.0.1:{0}/", Port.ToString()); }
		}

		public bool IsStarted
		{
			get { return _Started; }
		}

		/// <summary>How long a long poll is held when there is nothing to push, in milliseconds.</summary>
		public int LongPollTimeout { get; set; }

		/// <summary>How long the media server's candidates wait after its answer, so the client has set the answer first, in milliseconds.</summary>
		public int CandidateDelay { get; set; }

		/// <summary>How long the media server may take to answer an offer, in milliseconds.</summary>
		public int AnswerTimeout { get; set; }

		/// <summary>The registered clients.</summary>
		public StandInClient[] Clients
		{
			get
			{
				lock (_Lock)
				{
					return new List<StandInClient>(_Clients.Values).ToArray();
				}
			}
		}

		/// <summary>Every media server connection opened since the start, closed ones included.</summary>
		public MediaServerConnection[] Connections
		{
			get
			{
				lock (_Lock)
				{
					return _AllConnections.ToArray();
				}
			}
		}

		/// <summary>The WebSocket media server, for connections that use WebSockets for media (null until started).</summary>
		public WebSocketMediaServer WebSocketMediaServer
		{
			get { return _WebSocketMediaServer; }
		}

		/// <summary>Raised when the media server has answered a client's connection.</summary>
		public event Action1<MediaServerConnection> OnConnection;

		public GatewayStandIn()
		{
			LongPollTimeout = 10000;
			CandidateDelay = 250;
			AnswerTimeout = 15000;
		}

		/// <summary>Starts listening on http://127.0.0.1:port/ with the given shared secret.</summary>
		public void Start(int port, string secret)
		{
			if (String.IsNullOrEmpty(secret))
			{
				throw new Exception("Shared secret cannot be null or empty.");
			}
			lock (_Lock)
			{
				if (_Started)
				{
					throw new Exception("Gateway stand-in is already started.");
				}
				Port = port;
				SharedSecret = secret;
				_Listener = new HttpListener();
				_Listener.Prefixes.Add(Url);
				_Listener.Start();
				_WebSocketMediaServer = new WebSocketMediaServer();
				_WebSocketMediaServer.Start();
				_Started = true;
			}
			_ListenThread = new Thread(Listen) { IsBackground = true, Name = "GatewayStandIn" };
			_ListenThread.Start();
			_FrameLogTimer = new Timer(LogFrames, null, 2000, 2000);
			_Log.Info(String.Format("Gateway and media server stand-in listening at {0}.", Url));
		}

		/// <summary>Stops listening, ends every client session and closes every media server connection.</summary>
		public void Stop()
		{
			StandInClient[] clients;
			MediaServerConnection[] connections;
			lock (_Lock)
			{
				if (!_Started)
				{
					return;
				}
				_Started = false;
				clients = new List<StandInClient>(_Clients.Values).ToArray();
				connections = new List<MediaServerConnection>(_OpenConnections.Values).ToArray();
				_Clients.Clear();
			}
			var timer = _FrameLogTimer;
			if (timer != null)
			{
				timer.Dispose();
				_FrameLogTimer = null;
			}
			foreach (var client in clients)
			{
				client.Close();
			}
			foreach (var connection in connections)
			{
				connection.Close();
			}
			_WebSocketMediaServer.Stop();
			try
			{
				_Listener.Stop();
				_Listener.Close();
			}
			catch (Exception ex)
			{
				_Log.Debug("Could not stop the HTTP listener cleanly.", ex);
			}
			LogFrames(null);
			_Log.Info("Gateway and media server stand-in stopped.");
		}

		/// <summary>Finds a media server connection by the client's connection ID.</summary>
		public MediaServerConnection GetConnection(string connectionId)
		{
			lock (_Lock)
			{
				for (var i = _AllConnections.Count - 1; i >= 0; i--)
				{
					if (_AllConnections[i].Id == connectionId)
					{
						return _AllConnections[i];
					}
				}
			}
			return null;
		}

		/// <summary>The audio frames the media server received on a connection (0 for an unknown connection).</summary>
		public long GetAudioFramesReceived(string connectionId)
		{
			var connection = GetConnection(connectionId);
			if (connection == null)
			{
				var webSocketConnection = _WebSocketMediaServer == null ? null : _WebSocketMediaServer.GetConnection(connectionId);
				return webSocketConnection == null ? 0 : webSocketConnection.AudioFramesReceived;
			}
			return connection.AudioFramesReceived;
		}

		/// <summary>The video frames the media server received on a connection (0 for an unknown connection).</summary>
		public long GetVideoFramesReceived(string connectionId)
		{
			var connection = GetConnection(connectionId);
			if (connection == null)
			{
				var webSocketConnection = _WebSocketMediaServer == null ? null : _WebSocketMediaServer.GetConnection(connectionId);
				return webSocketConnection == null ? 0 : webSocketConnection.VideoFramesReceived;
			}
			return connection.VideoFramesReceived;
		}

		#region HTTP

		private void Listen()
		{
			while (_Started)
			{
				HttpListenerContext context;
				try
				{
					context = _Listener.GetContext();
				}
				catch (Exception ex)
				{
					if (_Started)
					{
						_Log.Error("Could not accept an HTTP request.", ex);
					}
					return;
				}
				var thread = new Thread(delegate ()
				{
					ProcessContext(context);
				});
				thread.IsBackground = true;
				thread.Start();
			}
		}

		private void ProcessContext(HttpListenerContext context)
		{
			var response = context.Response;
			try
			{
				if (context.Request.HttpMethod != "POST")
				{
					Write(response, 405, "text/plain", "The gateway stand-in takes POSTed Bayeux messages.");
					return;
				}
				string body;
				using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				{
					body = reader.ReadToEnd();
				}
				BayeuxMessage[] requests = null;
				try
				{
					requests = BayeuxMessage.FromJsonArray(body);
				}
				catch (Exception ex)
				{
					_Log.Warn("Could not parse a request.", ex);
				}
				if (requests == null)
				{
					Write(response, 400, "text/plain", "Expected a JSON array of Bayeux messages.");
					return;
				}
				var replies = new List<BayeuxMessage>();
				var afterReply = new List<Action0>();
				foreach (var request in requests)
				{
					replies.AddRange(ProcessBayeux(request, afterReply));
				}
				Write(response, 200, "application/json", BayeuxMessage.ToJsonArray(replies.ToArray()));
				foreach (var action in afterReply)
				{
					action();
				}
			}
			catch (Exception ex)
			{
				_Log.Error("Could not process a request.", ex);
				try
				{
					Write(response, 500, "text/plain", ex.Message);
				}
				catch (Exception)
				{
				}
			}
		}

		private static void Write(HttpListenerResponse response, int statusCode, string contentType, string text)
		{
			var bytes = Encoding.UTF8.GetBytes(text);
			response.StatusCode = statusCode;
			response.ContentType = contentType;
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.OutputStream.Close();
		}

		#endregion

		#region Bayeux

		private BayeuxMessage[] ProcessBayeux(BayeuxMessage request, List<Action0> afterReply)
		{
			var channel = request.Channel;
			if (channel == BayeuxMessage.HandshakeChannel)
			{
				return new BayeuxMessage[] { ProcessHandshake(request) };
			}
			if (channel == BayeuxMessage.ConnectChannel)
			{
				return ProcessConnect(request);
			}
			if (channel == BayeuxMessage.DisconnectChannel)
			{
				return new BayeuxMessage[] { ProcessDisconnect(request) };
			}
			if (request.IsService)
			{
				return new BayeuxMessage[] { ProcessService(request, afterReply) };
			}
			_Log.Warn(String.Format("Unexpected Bayeux channel {0}.", channel));
			return new BayeuxMessage[] { request.CreateReply(false, "400::Unexpected channel") };
		}

		private BayeuxMessage ProcessHandshake(BayeuxMessage request)
		{
			Message register = null;
			var registerJson = request.GetExtensionJson(BayeuxMessage.MetaExtension);
			if (registerJson != null)
			{
				register = Message.FromJson(registerJson);
			}
			if (register == null || register.Type != MessageType.Register)
			{
				return RefuseHandshake(request, null, "Handshake carries no register message.");
			}

			string reason;
			var token = VerifyToken(register.Token, out reason);
			if (token != null)
			{
				reason = CheckClaims(token, register.ApplicationId, register.UserId, register.DeviceId, register.ClientId);
			}
			if (reason != null)
			{
				return RefuseHandshake(request, register, reason);
			}

			// a client that registers again (after losing its session) replaces its old session
			foreach (var existing in Clients)
			{
				if (existing.Id == register.ClientId && existing.ApplicationId == register.ApplicationId)
				{
					_Log.Info(String.Format("Client {0} registers again: its previous session ends.", existing.Id));
					RemoveClient(existing);
				}
			}

			var client = new StandInClient(Guid.NewGuid().ToString().Replace("-", ""), register, token.ClientRoles);
			lock (_Lock)
			{
				_Clients[client.BayeuxClientId] = client;
			}
			_Log.Info(String.Format("Client {0} (user {1}, device {2}) registered to application {3}.", client.Id, client.UserId, client.DeviceId, client.ApplicationId));

			// the register token's channel claims join their channels at once
			var notifyJoins = new List<Message>();
			var channelClaims = token.ChannelClaims;
			if (channelClaims != null)
			{
				foreach (var channelClaim in channelClaims)
				{
					if (channelClaim != null && !String.IsNullOrEmpty(channelClaim.Id))
					{
						notifyJoins.Add(JoinChannel(client, channelClaim.Id));
					}
				}
			}

			var subscribe = new BayeuxMessage(BayeuxMessage.SubscribeChannel);
			subscribe.Subscription = new string[] { client.PushChannel };

			var reply = request.CreateReply(true, null);
			reply.ClientId = client.BayeuxClientId;
			reply.Version = "1.0";
			reply.SupportedConnectionTypes = new string[] { "long-polling" };
			reply.AdviceJson = CreateAdvice("retry");
			reply.SetExtensionJson(BayeuxMessage.MetaExtension, Message.ToJsonArray(notifyJoins.ToArray()));
			reply.SetExtensionJson(BayeuxMessage.ServerActionsExtension, BayeuxMessage.ToJsonArray(new BayeuxMessage[] { subscribe }));
			reply.SetExtensionJson(BayeuxMessage.TimeoutExtension, JsonSerializer.SerializeInteger(LongPollTimeout));
			return reply;
		}

		private BayeuxMessage RefuseHandshake(BayeuxMessage request, Message register, string reason)
		{
			_Log.Warn(String.Format("Refused to register client {0} (user {1}, device {2}): {3}",
				register == null ? "?" : register.ClientId, register == null ? "?" : register.UserId, register == null ? "?" : register.DeviceId, reason));
			var reply = request.CreateReply(false, "401::" + reason);
			reply.AdviceJson = CreateAdvice("none");
			return reply;
		}

		private BayeuxMessage[] ProcessConnect(BayeuxMessage request)
		{
			var client = FindClient(request.ClientId);
			if (client == null)
			{
				var refused = request.CreateReply(false, "402::Unknown client");
				refused.AdviceJson = CreateAdvice("handshake");
				return new BayeuxMessage[] { refused };
			}

			var pushes = client.WaitForPushes(LongPollTimeout);
			if (pushes.Length == 0)
			{
				// nothing to deliver: the connect reply alone, and the client polls again
				var reply = request.CreateReply(true, null);
				reply.AdviceJson = CreateAdvice(client.IsClosed ? "none" : "retry");
				return new BayeuxMessage[] { reply };
			}

			// pushed messages go without the connect reply: the client takes them and polls again
			var deliveries = new BayeuxMessage[pushes.Length];
			for (var i = 0; i < pushes.Length; i++)
			{
				deliveries[i] = new BayeuxMessage(client.PushChannel);
				deliveries[i].DataJson = pushes[i].ToJson();
			}
			return deliveries;
		}

		private BayeuxMessage ProcessDisconnect(BayeuxMessage request)
		{
			var client = FindClient(request.ClientId);
			if (client != null)
			{
				Message unregister = null;
				var unregisterJson = request.GetExtensionJson(BayeuxMessage.MetaExtension);
				if (unregisterJson != null)
				{
					unregister = Message.FromJson(unregisterJson);
				}
				if (unregister == null || unregister.Type != MessageType.Unregister)
				{
					_Log.Warn(String.Format("Client {0} disconnected without an unregister message.", client.Id));
				}
				else
				{
					client.ClientReports = unregister.ClientReports;
					client.ChannelReports = unregister.ChannelReports;
				}
				RemoveClient(client);
				_Log.Info(String.Format("Client {0} (user {1}, device {2}) unregistered. Client reports: {3}; channel reports: {4}.", client.Id, client.UserId, client.DeviceId,
					client.ClientReports == null ? "none" : ClientReport.ToJsonArray(client.ClientReports), client.ChannelReports == null ? "none" : ChannelReport.ToJsonArray(client.ChannelReports)));
			}
			return request.CreateReply(true, null);
		}

		private BayeuxMessage ProcessService(BayeuxMessage request, List<Action0> afterReply)
		{
			var client = FindClient(request.ClientId);
			if (client == null)
			{
				var refused = request.CreateReply(false, "402::Unknown client");
				refused.AdviceJson = CreateAdvice("handshake");
				return refused;
			}
			var dataJson = request.DataJson;
			var message = dataJson == null ? null : Message.FromJson(dataJson);
			if (message == null)
			{
				return request.CreateReply(false, "400::Service message carries no gateway message");
			}

			Message response;
			try
			{
				response = ProcessMessage(client, message, afterReply);
			}
			catch (Exception ex)
			{
				_Log.Error(String.Format("Could not process '{0}' message of client {1}.", message.Type, client.Id), ex);
				response = Message.CreateErrorMessage(ex.Message);
			}

			var reply = request.CreateReply(true, null);
			if (response != null)
			{
				reply.DataJson = response.ToJson();
			}
			return reply;
		}

		private static string CreateAdvice(string reconnect)
		{
			return "{\"reconnect\":" + JsonSerializer.SerializeString(reconnect) + ",\"interval\":0}";
		}

		#endregion

		#region Tokens

		private Token VerifyToken(string tokenString, out string reason)
		{
			if (String.IsNullOrEmpty(tokenString))
			{
				reason = "Token is missing.";
				return null;
			}
			Token token = null;
			try
			{
				token = Token.Parse(tokenString);
			}
			catch (Exception ex)
			{
				_Log.Debug("Could not parse token.", ex);
			}
			if (token == null)
			{
				reason = "Token could not be parsed.";
				return null;
			}
			bool verified;
			try
			{
				verified = token.Verify(SharedSecret);
			}
			catch (Exception ex)
			{
				_Log.Debug("Could not verify token.", ex);
				verified = false;
			}
			if (!verified)
			{
				reason = "Token signature is not valid for the shared secret, or the token has expired.";
				return null;
			}
			if (token.Type != TokenType.Register && token.Type != TokenType.Join)
			{
				reason = String.Format("Token type '{0}' is neither register nor join.", token.Type);
				return null;
			}
			reason = null;
			return token;
		}

		/// <summary>Checks the identity claims of a token against the client; returns the reason to refuse, or null.</summary>
		private static string CheckClaims(Token token, string applicationId, string userId, string deviceId, string clientId)
		{
			if (token.ApplicationId != applicationId)
			{
				return String.Format("Token application ID '{0}' does not match '{1}'.", token.ApplicationId, applicationId);
			}
			if (token.UserId != null && token.UserId != userId)
			{
				return String.Format("Token user ID '{0}' does not match '{1}'.", token.UserId, userId);
			}
			if (token.DeviceId != null && token.DeviceId != deviceId)
			{
				return String.Format("Token device ID '{0}' does not match '{1}'.", token.DeviceId, deviceId);
			}
			if (token.ClientId != null && token.ClientId != clientId)
			{
				// the SDK client generates its own ID, so a token made before the client existed names another one
				_Log.Debug(String.Format("Token client ID '{0}' differs from client ID '{1}'.", token.ClientId, clientId));
			}
			return null;
		}

		#endregion

		#region Gateway messages

		private Message ProcessMessage(StandInClient client, Message message, List<Action0> afterReply)
		{
			var type = message.Type;
			_Log.Debug(String.Format("Client {0} sent '{1}' (channel {2}, connection {3}).", client.Id, type, message.ChannelId, message.ConnectionId));

			if (type == MessageType.Join)
			{
				return ProcessJoin(client, message);
			}
			if (type == MessageType.Leave)
			{
				return ProcessLeave(client, message);
			}
			if (type == MessageType.MediaIntent)
			{
				var response = message.Clone();
				response.Type = MessageType.MediaIntentResponse;
				response.MediaServerId = MediaServerIdentifier;
				return response;
			}
			if (type == MessageType.UseWebSocketService)
			{
				return Message.CreateResponseUseWebSocketServiceMessage(message, null, _WebSocketMediaServer.Url, _WebSocketMediaServer.AccessToken);
			}
			if (type == MessageType.IceServers)
			{
				var response = message.Clone();
				response.Payload = "[]";
				return response;
			}
			if (type == MessageType.Offer)
			{
				if (message.ConnectionType == ConnectionType.Sfu || message.ConnectionType == ConnectionType.Mcu)
				{
					return ProcessMediaOffer(client, message, afterReply);
				}
				return Relay(client, message);
			}
			if (type == MessageType.Candidate)
			{
				var connection = FindOpenConnection(client, message.ConnectionId);
				if (connection != null)
				{
					var candidate = Candidate.FromJson(message.Payload);
					if (candidate != null)
					{
						connection.AddRemoteCandidate(candidate);
					}
					return null;
				}
				return Relay(client, message);
			}
			if (type == MessageType.Close)
			{
				var connection = FindOpenConnection(client, message.ConnectionId);
				if (connection != null)
				{
					_Log.Info(String.Format("Client {0} closed its {1} connection {2}.", client.Id, connection.Type, connection.Id));
					connection.Close();
					return null;
				}
				return Relay(client, message);
			}
			if (type == MessageType.Answer || type == MessageType.Reject || type == MessageType.Message)
			{
				return Relay(client, message);
			}
			if (type == MessageType.Update)
			{
				if (message.ConnectionId != null && FindOpenConnection(client, message.ConnectionId) != null)
				{
					return null;
				}
				if (message.RemoteClientId != null || message.RemoteConnectionId != null)
				{
					return Relay(client, message);
				}
				ProcessClientUpdate(client, message);
				return null;
			}
			if (type == MessageType.Event || type == MessageType.KeyFrameRequest || type == MessageType.BitrateRequest || type == MessageType.BitrateNotification || type == MessageType.Mute)
			{
				return null;
			}
			if (type == MessageType.Error || type == MessageType.Fail)
			{
				if (message.RemoteClientId != null)
				{
					return Relay(client, message);
				}
				_Log.Warn(String.Format("Client {0} reported '{1}': {2}", client.Id, type, message.Payload));
				return null;
			}
			_Log.Warn(String.Format("The stand-in does not serve '{0}' messages (client {1}).", type, client.Id));
			return null;
		}

		private Message ProcessJoin(StandInClient client, Message message)
		{
			var channelId = message.ChannelId;
			string reason;
			var token = VerifyToken(message.Token, out reason);
			if (token != null)
			{
				reason = CheckClaims(token, client.ApplicationId, client.UserId, client.DeviceId, client.Id);
			}
			if (reason == null)
			{
				reason = String.Format("Token has no claim on channel {0}.", channelId);
				var channelClaims = token.ChannelClaims;
				if (channelClaims != null && channelId != null)
				{
					foreach (var channelClaim in channelClaims)
					{
						if (channelClaim != null && channelClaim.Id == channelId)
						{
							reason = null;
							break;
						}
					}
				}
			}
			if (reason != null)
			{
				_Log.Warn(String.Format("Refused to let client {0} join channel {1}: {2}", client.Id, channelId, reason));
				return Message.CreateErrorMessage(reason);
			}
			return JoinChannel(client, channelId);
		}

		/// <summary>
		/// Adds a client to a channel: the other clients of the channel get a notify-join for it, and it gets a
		/// notify-join with the state of the channel ("remoteClients", "remoteUpstreamConnections").
		/// </summary>
		private Message JoinChannel(StandInClient client, string channelId)
		{
			var others = ClientsIn(channelId, client);
			if (client.AddChannel(channelId))
			{
				_Log.Info(String.Format("Client {0} joined channel {1}.", client.Id, channelId));
				foreach (var other in others)
				{
					var notifyJoin = CreateMessage(MessageType.NotifyJoin, channelId);
					client.SetAsRemote(notifyJoin);
					other.Push(notifyJoin);
				}
			}

			var remoteClients = new List<ClientInfo>();
			foreach (var other in others)
			{
				remoteClients.Add(other.ToClientInfo());
			}
			var remoteUpstreams = new List<ConnectionInfo>();
			foreach (var connection in OpenConnectionsIn(channelId))
			{
				if (connection.Client != client && connection.Type == ConnectionType.Sfu && !connection.IsDownstream)
				{
					remoteUpstreams.Add(connection.ToConnectionInfo());
				}
			}
			var state = new Dictionary<string, string>();
			state["remoteClients"] = ClientInfo.ToJsonArray(remoteClients.ToArray());
			state["remoteUpstreamConnections"] = ConnectionInfo.ToJsonArray(remoteUpstreams.ToArray());

			var response = CreateMessage(MessageType.NotifyJoin, channelId);
			response.ApplicationId = client.ApplicationId;
			response.UserId = client.UserId;
			response.DeviceId = client.DeviceId;
			response.ClientId = client.Id;
			response.Payload = JsonSerializer.SerializeObject<Dictionary<string, string>>(state, delegate (Dictionary<string, string> values, Dictionary<string, string> jsonObject)
			{
				foreach (var value in values)
				{
					jsonObject[value.Key] = value.Value;
				}
			});
			return response;
		}

		private Message ProcessLeave(StandInClient client, Message message)
		{
			LeaveChannel(client, message.ChannelId);
			return null;
		}

		/// <summary>Takes a client out of a channel: its media connections there close, the others get a notify-leave.</summary>
		private void LeaveChannel(StandInClient client, string channelId)
		{
			foreach (var connection in OpenConnectionsIn(channelId))
			{
				if (connection.Client == client)
				{
					connection.Close();
				}
			}
			if (client.RemoveChannel(channelId))
			{
				_Log.Info(String.Format("Client {0} left channel {1}.", client.Id, channelId));
				foreach (var other in ClientsIn(channelId, client))
				{
					var notifyLeave = CreateMessage(MessageType.NotifyLeave, channelId);
					client.SetAsRemote(notifyLeave);
					other.Push(notifyLeave);
				}
			}
		}

		private void RemoveClient(StandInClient client)
		{
			foreach (var channelId in client.ChannelIds)
			{
				LeaveChannel(client, channelId);
			}
			foreach (var connection in OpenConnectionsOf(client))
			{
				connection.Close();
			}
			lock (_Lock)
			{
				_Clients.Remove(client.BayeuxClientId);
			}
			client.Close();
		}

		/// <summary>Answers an SFU or MCU offer with a media server connection of the stand-in.</summary>
		private Message ProcessMediaOffer(StandInClient client, Message message, List<Action0> afterReply)
		{
			if (message.ConnectionId == null)
			{
				return Message.CreateErrorMessage("Offer carries no connection ID.");
			}
			var offer = message.Payload == null ? null : SessionDescription.FromJson(message.Payload);
			if (offer == null || offer.SdpMessage == null)
			{
				return Message.CreateErrorMessage("Offer carries no session description.");
			}

			var previous = FindOpenConnection(client, message.ConnectionId);
			if (previous != null)
			{
				_Log.Info(String.Format("Client {0} renegotiates connection {1}: the media server answers it anew.", client.Id, previous.Id));
				previous.Close();
			}

			MediaServerConnection connection = null;
			connection = new MediaServerConnection(client, message, offer, delegate (Candidate candidate)
			{
				var candidateMessage = CreateMessage(MessageType.Candidate, connection.ChannelId);
				candidateMessage.ConnectionId = connection.Id;
				candidateMessage.MediaServerId = MediaServerIdentifier;
				candidateMessage.Payload = candidate.ToJson();
				client.Push(candidateMessage);
			});
			connection.OnStateChange += ProcessConnectionStateChange;
			lock (_Lock)
			{
				_OpenConnections[connection.Id] = connection;
				_AllConnections.Add(connection);
			}

			SessionDescription answer = null;
			Exception error = null;
			using (var done = new ManualResetEvent(false))
			{
				connection.Answer(offer).Then(delegate (SessionDescription localDescription)
				{
					answer = localDescription;
					done.Set();
				}, delegate (Exception ex)
				{
					error = ex;
					done.Set();
				});
				if (!done.WaitOne(AnswerTimeout))
				{
					error = new Exception("Media server took too long to answer.");
				}
			}
			if (answer == null)
			{
				connection.Close();
				_Log.Error(String.Format("Media server could not answer the {0} offer of client {1}.", message.ConnectionType, client.Id), error);
				return Message.CreateErrorMessage(error == null ? "Media server could not answer." : error.Message);
			}

			_Log.Info(String.Format("Media server answered {0} {1} connection {2} of client {3} in channel {4} (audio: {5}, video: {6}).",
				message.ConnectionType, connection.IsDownstream ? "downstream" : "upstream", connection.Id, client.Id, connection.ChannelId,
				connection.HasAudio.ToString().ToLower(), connection.HasVideo.ToString().ToLower()));

			// a downstream forwards the upstream it names, and its key frame requests go to that upstream's client
			MediaServerConnection upstream = null;
			lock (_Lock)
			{
				if (connection.IsDownstream && message.RemoteConnectionId != null)
				{
					_OpenConnections.TryGetValue(message.RemoteConnectionId, out upstream);
				}
			}
			if (upstream != null && upstream.Type == ConnectionType.Sfu && !upstream.IsDownstream)
			{
				upstream.Forward(connection, true);
				connection.OnKeyFrameRequest += ProcessKeyFrameRequest;
			}

			var response = message.Clone();
			response.Type = MessageType.Answer;
			response.MediaServerId = MediaServerIdentifier;
			response.Payload = answer.ToJson();

			var candidateDelay = CandidateDelay;
			afterReply.Add(delegate
			{
				ThreadPool.QueueUserWorkItem(delegate (object state)
				{
					Thread.Sleep(candidateDelay);
					connection.ProcessAnswerSent();
				});
			});
			if (connection.Type == ConnectionType.Sfu && !connection.IsDownstream)
			{
				afterReply.Add(delegate
				{
					NotifyUpstream(connection, MessageType.NotifyUpstreamOpen);
				});
			}
			var onConnection = OnConnection;
			if (onConnection != null)
			{
				afterReply.Add(delegate
				{
					onConnection(connection);
				});
			}
			return response;
		}

		private void ProcessConnectionStateChange(MediaServerConnection connection)
		{
			var state = connection.State;
			if (state != ConnectionState.Closed && state != ConnectionState.Failed)
			{
				return;
			}
			connection.OnStateChange -= ProcessConnectionStateChange;
			bool removed = false;
			lock (_Lock)
			{
				MediaServerConnection open;
				if (_OpenConnections.TryGetValue(connection.Id, out open) && open == connection)
				{
					_OpenConnections.Remove(connection.Id);
					removed = true;
				}
			}
			_Log.Info(String.Format("Media server connection {0} of client {1} ended {2}: {3} audio and {4} video frames received.",
				connection.Id, connection.Client.Id, state.ToString().ToLower(), connection.AudioFramesReceived.ToString(), connection.VideoFramesReceived.ToString()));
			if (removed && connection.Type == ConnectionType.Sfu && !connection.IsDownstream)
			{
				NotifyUpstream(connection, MessageType.NotifyUpstreamClose);
			}
			// forwarding ends with either side
			if (connection.Upstream != null)
			{
				connection.Upstream.Forward(connection, false);
			}
			foreach (var downstream in Connections)
			{
				if (downstream.Upstream == connection)
				{
					connection.Forward(downstream, false);
				}
			}
		}

		/// <summary>A downstream's receiver asks for a key frame: the upstream's client gets the SDK's key frame request message.</summary>
		private void ProcessKeyFrameRequest(MediaServerConnection downstream)
		{
			var upstream = downstream.Upstream;
			if (upstream == null || upstream.VideoSynchronizationSource == -1)
			{
				return;
			}
			var request = Message.CreateKeyFrameRequestMessage(new long[] { upstream.VideoSynchronizationSource });
			request.ChannelId = upstream.ChannelId;
			request.ConnectionId = upstream.Id;
			request.MediaServerId = MediaServerIdentifier;
			upstream.Client.Push(request);
			_Log.Debug(String.Format("Key frame request of downstream {0} sent to client {1} for upstream {2}.", downstream.Id, upstream.Client.Id, upstream.Id));
		}

		/// <summary>Tells the other clients of the channel about an SFU upstream connection (payload: its connection info).</summary>
		private void NotifyUpstream(MediaServerConnection connection, string type)
		{
			if (connection.ChannelId == null)
			{
				return;
			}
			var payload = ConnectionInfo.ToJson(connection.ToConnectionInfo());
			foreach (var other in ClientsIn(connection.ChannelId, connection.Client))
			{
				var notify = CreateMessage(type, connection.ChannelId);
				connection.Client.SetAsRemote(notify);
				notify.RemoteConnectionId = connection.Id;
				notify.Payload = payload;
				other.Push(notify);
			}
		}

		/// <summary>
		/// Relays a message to the clients it is for (by remote client, else device, else user ID; a message with none
		/// goes to everyone in its channel, or in its application). The receiver reads the sender from the remote
		/// fields, the connection IDs are swapped, and the target fields say whom the message was sent to.
		/// </summary>
		private Message Relay(StandInClient sender, Message message)
		{
			var targets = new List<StandInClient>();
			foreach (var client in Clients)
			{
				if (client == sender || client.ApplicationId != sender.ApplicationId)
				{
					continue;
				}
				if (message.ChannelId != null && !client.IsIn(message.ChannelId))
				{
					continue;
				}
				if (message.RemoteClientId != null)
				{
					if (client.Id != message.RemoteClientId)
					{
						continue;
					}
				}
				else if (message.RemoteDeviceId != null)
				{
					if (client.DeviceId != message.RemoteDeviceId)
					{
						continue;
					}
				}
				else if (message.RemoteUserId != null)
				{
					if (client.UserId != message.RemoteUserId)
					{
						continue;
					}
				}
				else if (message.Type != MessageType.Message && message.Type != MessageType.Update)
				{
					continue;
				}
				targets.Add(client);
			}

			if (targets.Count == 0)
			{
				_Log.Debug(String.Format("No client to relay '{0}' of client {1} to.", message.Type, sender.Id));
				if (message.Type == MessageType.Offer)
				{
					return Message.CreateErrorMessage("No such client to connect to.");
				}
				return null;
			}

			foreach (var target in targets)
			{
				var relayed = message.Clone();
				relayed.ConnectionId = message.RemoteConnectionId;
				relayed.RemoteConnectionId = message.ConnectionId;
				sender.SetAsRemote(relayed);
				relayed.ApplicationId = target.ApplicationId;
				relayed.UserId = message.RemoteUserId != null || message.RemoteDeviceId != null || message.RemoteClientId != null ? target.UserId : null;
				relayed.DeviceId = message.RemoteDeviceId != null || message.RemoteClientId != null ? target.DeviceId : null;
				relayed.ClientId = message.RemoteClientId != null ? target.Id : null;
				target.Push(relayed);
			}
			_Log.Debug(String.Format("Relayed '{0}' of client {1} to {2} client(s).", message.Type, sender.Id, targets.Count.ToString()));
			return null;
		}

		/// <summary>A client's own update (aliases, tag): the clients sharing a channel with it hear of it.</summary>
		private void ProcessClientUpdate(StandInClient client, Message message)
		{
			var channelIds = message.ChannelId != null ? new string[] { message.ChannelId } : client.ChannelIds;
			foreach (var channelId in channelIds)
			{
				foreach (var other in ClientsIn(channelId, client))
				{
					var update = message.Clone();
					update.ChannelId = channelId;
					client.SetAsRemote(update);
					update.UserId = null;
					update.DeviceId = null;
					update.ClientId = null;
					other.Push(update);
				}
			}
		}

		#endregion

		#region Lookups

		private static Message CreateMessage(string type, string channelId)
		{
			var message = Message.FromJson("{\"type\":" + JsonSerializer.SerializeString(type) + "}");
			message.ChannelId = channelId;
			return message;
		}

		private StandInClient FindClient(string bayeuxClientId)
		{
			if (bayeuxClientId == null)
			{
				return null;
			}
			lock (_Lock)
			{
				StandInClient client;
				return _Clients.TryGetValue(bayeuxClientId, out client) ? client : null;
			}
		}

		private List<StandInClient> ClientsIn(string channelId, StandInClient except)
		{
			var clients = new List<StandInClient>();
			foreach (var client in Clients)
			{
				if (client != except && client.IsIn(channelId))
				{
					clients.Add(client);
				}
			}
			return clients;
		}

		private MediaServerConnection FindOpenConnection(StandInClient client, string connectionId)
		{
			if (connectionId == null)
			{
				return null;
			}
			lock (_Lock)
			{
				MediaServerConnection connection;
				if (_OpenConnections.TryGetValue(connectionId, out connection) && connection.Client == client)
				{
					return connection;
				}
				return null;
			}
		}

		private List<MediaServerConnection> OpenConnectionsIn(string channelId)
		{
			lock (_Lock)
			{
				var connections = new List<MediaServerConnection>();
				foreach (var connection in _OpenConnections.Values)
				{
					if (connection.ChannelId == channelId)
					{
						connections.Add(connection);
					}
				}
				return connections;
			}
		}

		private List<MediaServerConnection> OpenConnectionsOf(StandInClient client)
		{
			lock (_Lock)
			{
				var connections = new List<MediaServerConnection>();
				foreach (var connection in _OpenConnections.Values)
				{
					if (connection.Client == client)
					{
						connections.Add(connection);
					}
				}
				return connections;
			}
		}

		#endregion

		/// <summary>Logs the frames each open media server connection has received, when they have changed.</summary>
		private void LogFrames(object state)
		{
			MediaServerConnection[] connections;
			lock (_Lock)
			{
				connections = new List<MediaServerConnection>(_OpenConnections.Values).ToArray();
			}
			foreach (var connection in connections)
			{
				var audio = connection.AudioFramesReceived;
				var video = connection.VideoFramesReceived;
				long logged;
				lock (_Lock)
				{
					if (_LoggedFrames.TryGetValue(connection, out logged) && logged == audio + video)
					{
						continue;
					}
					_LoggedFrames[connection] = audio + video;
				}
				_Log.Info(String.Format("Media server connection {0} of client {1} ({2}) has received {3} audio and {4} video frames.",
					connection.Id, connection.Client.Id, connection.State.ToString().ToLower(), audio.ToString(), video.ToString()));
			}
		}
	}
}
