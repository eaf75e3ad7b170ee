/*
 * Runs a Bayeux signalling session over HTTP long polling or a WebSocket. Connect sends a
 * handshake that negotiates the transport and ids, then keeps one connect (stream) request
 * outstanding and reissues it after each reply. Ordinary requests such as Service and Disconnect
 * are grouped in a queue keyed by their send settings, and ProcessQueue flushes them once a
 * successful handshake has activated the queue and no batch is open. SendMany numbers each
 * outgoing message, and SendCallback routes replies back by id, applies server advice, hands
 * non-connect stream messages to StreamCallback and performs server subscribe and unsubscribe
 * actions. Channel data goes to handlers registered per tag and channel, or waits in
 * PendingReceives until such a handler is added. State changes run under _StateLock, which can be
 * shared between clients, and entering Disconnected clears the subscribed channels and shuts down
 * both transfers.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.Signalling
{
    internal class Client : ClientBase
    {
        /// <summary>
        /// Holds the failure that ended the session, from a handshake error, a stream error, too
        /// many redirects or an expired retry window. Connect and a completed Disconnect reset it
        /// to null.
        /// </summary>
        public Exception DisconnectException { get; private set; }

        /// <summary>
        /// Guards State and the connect, disconnect, service and queue sequences. It is the lock
        /// passed to the constructor when one is given, so several clients may serialise on the
        /// same object.
        /// </summary>
        private readonly object _StateLock;

        private ClientState _State = ClientState.New;

        /// <summary>
        /// Raised from the State setter while _StateLock is still held, once per actual change.
        /// Handlers run on whichever thread changed the state, often a transfer callback.
        /// </summary>
        public event Action1<Client> OnStateChange;

        public ClientState State
        {
            get { return _State; }
            // Callers often already hold _StateLock, and C# lock is reentrant, so taking it again
            // here does not deadlock. Assigning the current value does nothing and raises no
            // event. Entering Connecting creates a fresh HTTP request transfer for the handshake.
            // Entering Disconnected clears the subscribed-channel set, shuts down and drops both
            // transfers and deactivates the queue, so sends find no transfer until the next
            // Connect.
            private set
            {
                lock (_StateLock)
                {
                    if (value != _State)
                    {
                        if (value == ClientState.Connecting)
                        {
                            this.RequestTransfer = MessageTransferFactory.GetHttpMessageTransfer();
                        }
                        else if (value == ClientState.Disconnected)
                        {
                            // Only the channel set is cleared here; registered receive handlers,
                            // their dynamic properties and pending receives stay as they are.
                            this.ClearSubscribedChannels();

                            // Shutdown errors are swallowed so that the state still changes and
                            // OnStateChange is still raised.
                            try
                            {
                                if (this.RequestTransfer != null)
                                {
                                    this.RequestTransfer.Shutdown();
                                    this.RequestTransfer = null;
                                }

                                if (this.StreamRequestTransfer != null)
                                {
                                    this.StreamRequestTransfer.Shutdown();
                                    this.StreamRequestTransfer = null;
                                }
                            }
                            catch (Exception)
                            {
                            }

                            // Requests queued from now on wait in RequestQueue until a later
                            // successful handshake calls ProcessQueue(true).
                            this.QueueActivated = false;
                        }

                        // The new value is stored before the handler runs, so the handler reads
                        // the new State.
                        _State = value;

                        var onStateChange = this.OnStateChange;

                        if (onStateChange != null)
                        {
                            onStateChange(this);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raised only when the value really changes, and from inside _NetworkStateLock.
        /// </summary>
        [Obsolete("Use OnStreamChanged instead.")]
        public event Action1<NetworkConnectionState> OnStreamChange;

        /// <summary>
        /// Raised on every assignment of ConnectionState, even when the value is unchanged, and
        /// after the lock has been released.
        /// </summary>
        public event Action1<NetworkConnectionState> OnStreamChanged;

        /// <summary>
        /// Guards only ConnectionState and _lastDisconnectedTimestamp. It is always a new object,
        /// never the shared state lock.
        /// </summary>
        private readonly object _NetworkStateLock;

        private NetworkConnectionState _ConnectionState = NetworkConnectionState.New;

        public NetworkConnectionState ConnectionState
        {
            get { return _ConnectionState; }
            private set
            {
                // The value is checked before and again after taking the lock, so concurrent
                // setters of the same value record the timestamp and raise OnStreamChange only
                // once.
                if (value != _ConnectionState)
                {
                    lock (_NetworkStateLock)
                    {
                        if (value != _ConnectionState)
                        {
                            _ConnectionState = value;

                            if (value == NetworkConnectionState.Disconnected)
                            {
                                // Starts the window that CheckCanRetry measures. Only the first
                                // Disconnected after another state records it, so repeated
                                // failures do not move the start of the window.
                                _lastDisconnectedTimestamp = ManagedStopwatch.GetTimestamp();
                            }
                            else if (value == NetworkConnectionState.Connected)
                            {
                                // -1 means no outage is recorded, which CheckCanRetry treats as
                                // always retryable.
                                _lastDisconnectedTimestamp = -1;
                            }

                            var onStreamStateChanged = this.OnStreamChange;

                            if (onStreamStateChanged != null)
                            {
                                onStreamStateChanged(_ConnectionState);
                            }
                        }
                    }
                }

                // _ConnectionState is read again after the lock is released, so with concurrent
                // setters the value passed may come from a later assignment.
                var onStreamChanged = this.OnStreamChanged;

                if (onStreamChanged != null)
                {
                    onStreamChanged(_ConnectionState);
                }
            }
        }

        private readonly object SubscribedChannelsLock = new object();
        /// <summary>
        /// For each tag, the set of channels the server has subscribed this client to. The inner
        /// values are placeholder objects and only the keys matter. Server actions fill and empty
        /// it, and GetSubscribedChannels reads it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> SubscribedChannels =
            new Dictionary<string, Dictionary<string, object>>();

        /// <summary>
        /// One lock for SubscribedOnReceives, SubscribedOnReceivesDynamicProperties and
        /// PendingReceives, so a handler and its properties are added, looked up and removed
        /// together.
        /// </summary>
        private readonly object SubscribedOnReceivesLock = new object();
        /// <summary>
        /// Maps tag to channel to receive handler. Each tag and channel holds one handler, and a
        /// later subscribe replaces it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, Action1<SubscribeReceiveArgs>>> SubscribedOnReceives =
            new Dictionary<string, Dictionary<string, Action1<SubscribeReceiveArgs>>>();
        /// <summary>
        /// Dynamic properties for each tag and channel, keyed by GetSubscriptionKey. ReceiveMessage
        /// hands an empty dictionary to the handler when no entry exists.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, object>> SubscribedOnReceivesDynamicProperties =
            new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Messages for channels that have no handler yet, buffered per channel until
        /// AddSubscribedOnReceive replays them. Nothing else in this class limits or drops them.
        /// </summary>
        private readonly Dictionary<string, List<Message>> PendingReceives =
            new Dictionary<string, List<Message>>();

        /// <summary>
        /// Latest reconnect advice from the server. Retry lets StreamCallback restream after a
        /// failed stream request instead of disconnecting.
        /// </summary>
        private Reconnect LastReconnect = Reconnect.NotSet;

        /// <summary>
        /// Queued requests grouped by the key built in AddToQueue. ProcessQueue swaps in a new
        /// dictionary instead of clearing this one.
        /// </summary>
        private Dictionary<string, List<ClientRequest>> RequestQueue = new Dictionary<string, List<ClientRequest>>();
        /// <summary>
        /// The client's transports in preference order. Each handshake rebuilds it, and the
        /// handshake reply chooses ConnectionType from it.
        /// </summary>
        private ConnectionType[] SupportedConnectionTypes = new ConnectionType[0];

        private readonly object BatchCounterLock = new object();
        /// <summary>
        /// Sent in every handshake. Nothing in this class assigns them, so they stay empty.
        /// </summary>
        private readonly string UserId = string.Empty;
        private readonly string DeviceId = string.Empty;

        /// <summary>
        /// Serialises increments of Counter so that message ids stay unique across threads.
        /// </summary>
        private readonly object CounterLock = new object();

        private string _StreamRequestUrl;

        public string StreamRequestUrl
        {
            get { return _StreamRequestUrl; }
            // A null value throws. Wildcards are replaced once, here; the query parameters are
            // added per request by ProcessRequestUrl.
            set
            {
                if (value == null)
                {
                    throw new Exception("Stream request URL cannot be null.");
                }

                _StreamRequestUrl = HttpTransfer.ReplaceWildcards(value);
            }
        }

        /// <summary>
        /// Client-wide default for whether queued sends block. A per-call setting wins; see
        /// CheckSynchronous.
        /// </summary>
        public bool? Synchronous { get; set; }

        /// <summary>
        /// ClientId, StreamId and AuthToken come from the handshake reply, and SendMany stamps them
        /// on every outgoing message that is not a connect.
        /// </summary>
        public string ClientId { get; private set; }
        public string StreamId { get; private set; }
        public string AuthToken { get; private set; }
        /// <summary>
        /// Added to each request URL as the token query parameter by ProcessRequestUrl.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// The server's hold time for a stream request, taken from the handshake reply, or 25000
        /// when the reply has none.
        /// </summary>
        public int ServerTimeout { get; private set; }

        /// <summary>
        /// The transport in use. It stays LongPolling until a handshake selects otherwise, and
        /// DoLongPolling and TryWebSocket switch it.
        /// </summary>
        private ConnectionType ConnectionType = ConnectionType.LongPolling;

        public int StreamRequestTimeout
        {
            // The server may hold a stream request for ServerTimeout before it answers, so a
            // stream waits that long plus the normal request timeout. For example, a
            // RequestTimeout of 15000 and the default ServerTimeout of 25000 give 40000.
            get { return this.RequestTimeout + this.ServerTimeout; }
        }

        /// <summary>
        /// Timestamp of the last change of ConnectionState to Disconnected, or -1 while no outage
        /// is recorded.
        /// </summary>
        private long _lastDisconnectedTimestamp = -1;

        // The time to wait with a disconnected network state before disconnecting
        // the client. (The network can recover and reconnect before this
        // timeout has been reached.)
        private const long _DISCONNECTED_NETWORK_STATE_TIMEOUT = 15000; // milliseconds

        /// <summary>
        /// The constructor forces this to true on platforms whose source language is not
        /// TypeScript. When it is true, the handshake offers only long polling.
        /// </summary>
        public bool DisableWebSockets { get; set; }

        /// <summary>
        /// Receives data sent on the client's own channel prefix, except server-action messages,
        /// which ReceiveMessage handles itself.
        /// </summary>
        public event Action1<SubscribeReceiveArgs> OnClientChannelReceive;

        public event Action1<ServerSubscribeArgs> OnServerSubscribe;
        public event Action1<ServerUnsubscribeArgs> OnServerUnsubscribe;

        public event Action1<ConnectSuccessArgs> OnConnectSuccess;
        public event Action1<ConnectFailureArgs> OnConnectFailure;

        public event Action1<DisconnectCompleteArgs> OnDisconnectComplete;

        public event Action1<ServiceSuccessArgs> OnServiceSuccess;
        public event Action1<ServiceFailureArgs> OnServiceFailure;

        /// <summary>
        /// Uses requestUrl for both ordinary and stream requests, with a private state lock.
        /// </summary>
        public Client(string requestUrl)
            : this(requestUrl, null)
        {
        }

        /// <summary>
        /// The stream URL equals the request URL. A sharedLock that is not null becomes the state
        /// lock.
        /// </summary>
        public Client(string requestUrl, object sharedLock)
            : this(requestUrl, requestUrl, sharedLock)
        {
        }

        /// <summary>
        /// The private constructor runs first, so the lock, token and defaults exist before the
        /// URLs are set. A null stream URL throws from the StreamRequestUrl setter.
        /// </summary>
        public Client(string requestUrl, string streamRequestUrl, object sharedLock)
            : this(sharedLock)
        {
            this.RequestUrl = requestUrl;
            this.StreamRequestUrl = streamRequestUrl;
        }

        private Client(object sharedLock)
        {
            // Without a shared lock each client gets its own. With one, every client built on it
            // shares a single lock for State and queue work.
            this._StateLock = (sharedLock != null) ? sharedLock : new object();
            this._NetworkStateLock = new object();

            this.Synchronous = false;
            this.Token = GenerateToken();

            // Only TypeScript-sourced builds keep WebSockets enabled by default. The property can
            // still be changed after construction.
            if (VALMEBEX.BelneLio.Platform.Instance.SourceLanguage != VALMEBEX.BelneLio.SourceLanguage.TypeScript)
            {
                this.DisableWebSockets = true;
            }

            // Raises the process-wide connection limit per host, so a held stream request does not
            // hold up ordinary requests to the same server. Platforms where the setter throws are
            // ignored.
            try
            {
                System.Net.ServicePointManager.DefaultConnectionLimit = int.MaxValue;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes the decimal tick count of the current UTC time and returns the 8 characters that
        /// start 12 from its end, leaving out the last 4 digits. For an 18-digit tick string these
        /// are characters 6 to 13. Because 10000 ticks are one millisecond, two calls in the same
        /// millisecond return the same value.
        /// </summary>
        public static string GenerateToken()
        {
            var hexString = DateTime.UtcNow.Ticks.ToString();
            return hexString.Substring(hexString.Length - 12, 8);
        }

        /// <summary>
        /// The tag length prefix keeps pairs apart that would otherwise join into the same string.
        /// Tag "ab" with channel "/c" gives "2|ab/c", while tag "a" with channel "b/c" gives
        /// "1|ab/c". A null tag gets "-1", which no real length can produce.
        /// </summary>
        private static string GetSubscriptionKey(string channel, string tag)
        {
            if (tag == null)
            {
                return $"-1|{channel}";
            }
            else
            {
                return $"{tag.Length.ToString()}|{tag}{channel}";
            }
        }

        /// <summary>
        /// Schedules the next stream request. The delay is never shorter than the server's advised
        /// interval. A positive delay waits on a timer only in low concurrency mode; otherwise the
        /// request goes out at once. receivedMessages is stored and sent as the next request's
        /// Acknowledgement.
        /// </summary>
        private void Restream(bool receivedMessages, int reconnectAfter)
        {
            if (reconnectAfter < this.LastInterval)
            {
                reconnectAfter = this.LastInterval;
            }

            _ReceivedMessages = receivedMessages;

            if (this.ConcurrencyMode == ConcurrencyMode.Low && (reconnectAfter > 0))
            {
                // Each delayed restream replaces _RestreamBackoffTimer, and Disconnect stops
                // whichever timer is stored there.
                _RestreamBackoffTimer = new TimeoutTimer(
                    (object state) => {
                        this.Stream();
                    },
                    null
                );

                _RestreamBackoffTimer.Start(reconnectAfter);
            }
            else
            {
                this.Stream();
            }
        }

        private void Stream()
        {
            // A single connect message, which SendMany recognises as a stream request: it goes on
            // StreamRequestTransfer with the stream timeout and no transfer-level retries.
            var clientRequest = new ClientRequest
            {
                Message = new Message(MetaChannels.Connect)
                {
                    ConnectionType = this.ConnectionType,
                    Acknowledgement = _ReceivedMessages
                },
                Callback = StreamCallback
            };

            // Always asynchronous. The timeout and retry values of 0 are replaced by
            // ProcessTimeout and ProcessMaxRetries.
            this.Send(clientRequest, this.StreamRequestUrl, false, 0, 0);
        }

        private const int MAX_STREAM_FAILURE_RETRY_DELAY_MS = 250;
        private const double STREAM_FAILURE_RETRY_COEFFICIENT = 1.5;

        /// <summary>
        /// Quadratic backoff, 1.5 times attempts squared, capped at 250. The threshold is the
        /// square root of 250 / 1.5, about 12.9, so attempts 0, 1, 3, 4 and 12 give 0, 1, 13, 24
        /// and 216, and 13 or more give 250. Restream then raises any result below LastInterval.
        /// </summary>
        private int CalculateRetryDelay(int attempts)
        {
            if (attempts >= Math.Sqrt(MAX_STREAM_FAILURE_RETRY_DELAY_MS / STREAM_FAILURE_RETRY_COEFFICIENT))
            {
                return MAX_STREAM_FAILURE_RETRY_DELAY_MS;
            }
            else
            {
                return (int)(STREAM_FAILURE_RETRY_COEFFICIENT * Math.Pow(attempts, 2));
            }
        }

        /// <summary>
        /// Handles each stream reply and always ends by restreaming or by disconnecting. Replies
        /// that carry only data messages come from SendCallback's extra-message delivery.
        /// </summary>
        private void StreamCallback(ClientResponse response)
        {
            // Replies that arrive while not Connected are ignored, and no further stream request
            // is made from them.
            if (this.State != ClientState.Connected)
            {
                return;
            }

            int reconnectAfter;

            if (response.Exception != null)
            {
                // Network failures are retried only under Retry advice. The count is read before
                // it is incremented, so the first failure uses attempt 0, and successive failures
                // ask for 0, 1, 6, 13 and 24 before the floor of LastInterval applies.
                if (response.FailureSource == FailureSource.Network
                    && this.LastReconnect == Reconnect.Retry)
                {
                    _log.Info("Temporary network failure in transport.", response.Exception);
                    reconnectAfter = this.CalculateRetryDelay(this.ConsecutiveFailureCount++);
                    this.Restream(false, reconnectAfter);
                }
                else if (response.Messages != null)
                {
                    if (this.LastReconnect == Reconnect.Retry)
                    {
                        this.Restream(false, this.LastInterval);
                    }
                    else
                    {
                        this.DisconnectException = response.Exception;
                        this.State = ClientState.Disconnected;
                    }
                }
                else
                {
                    this.DisconnectException = response.Exception;
                    this.State = ClientState.Disconnected;
                }
            }
            else if (response.Messages.Length == 1
                && response.Messages[0].BayeuxChannel == MetaChannels.Connect)
            {
                this.ConsecutiveFailureCount = 0;
                this.Restream(false, this.LastInterval);
            }
            else
            {
                // Messages are handled in order, and each handler can change reconnectAfter for
                // the ones after it. A failing message is logged and skipped so that the rest
                // still arrive, and the restream then acknowledges the received data.
                reconnectAfter = this.LastInterval;

                foreach (var message in response.Messages)
                {
                    try
                    {
                        reconnectAfter = this.ReceiveMessage(message, reconnectAfter);
                    }
                    catch (Exception e)
                    {
                        _log.Error("Could not receive message.", e);
                    }
                }

                this.Restream(true, reconnectAfter);
            }
        }

        /// <summary>
        /// Delivers one received message and returns the possibly changed reconnect delay.
        /// Client-channel messages either carry a wrapped server action or go to
        /// OnClientChannelReceive. Other messages go to every handler registered for their channel
        /// under any tag, or are buffered until a handler exists. A null message or channel throws,
        /// and callers log and skip that message.
        /// </summary>
        private int ReceiveMessage(Message message, int reconnectAfter)
        {
            if (message == null)
            {
                throw new Exception(
                    "Signalling client could not process received message. Message was null.");
            }

            var channel = message.BayeuxChannel;
            if (channel == null)
            {
                var msg = message._DataJson ?? message.DataJson ?? "";
                throw new Exception(
                    $"Signalling client could not process received message. BayeuxChannel was null. Message: {msg}.");
            }

            if (channel.StartsWith(Reserved.ClientChannelPrefix))
            {
                // A server action arrives as the JSON payload of a client-channel message with
                // this tag, and is decoded into a Message before it is processed.
                if (message.Tag == Extensible.ServerActionsExtensionName)
                {
                    var json = message.DataJson;

                    if (json == null)
                    {
                        throw new Exception(
                            "Signalling client could not process received message. Payload was null.");
                    }

                    reconnectAfter = this.ProcessServerAction(
                        Message.FromJson(json),
                        reconnectAfter);
                }
                else
                {
                    var onClientChannelReceive = this.OnClientChannelReceive;

                    if (onClientChannelReceive != null)
                    {
                        reconnectAfter =
                            this.RaiseClientChannelDelivery(onClientChannelReceive, message, reconnectAfter);
                    }
                }
            }
            else
            {
                // Handlers and their properties are collected into two parallel lists under the
                // lock, so index i in one matches index i in the other.
                var toCallback = new List<Action1<SubscribeReceiveArgs>>();
                var toCallbackProperties = new List<Dictionary<string, object>>();

                lock (this.SubscribedOnReceivesLock)
                {
                    foreach (var tag in this.SubscribedOnReceives.Keys)
                    {
                        var tagsSubscribedOnReceives = this.SubscribedOnReceives[tag];

                        foreach (var subscribedChannel in tagsSubscribedOnReceives.Keys)
                        {
                            // Matches on message.Channel, the same key PendingReceives uses, not
                            // on BayeuxChannel.
                            if (subscribedChannel == message.Channel)
                            {
                                toCallback.Add(tagsSubscribedOnReceives[subscribedChannel]);
                                Dictionary<string, object> dynamicProperties = null;
                                if (!this.SubscribedOnReceivesDynamicProperties.TryGetValue(
                                    GetSubscriptionKey(subscribedChannel, tag), out dynamicProperties))
                                {
                                    dynamicProperties = new Dictionary<string, object>();
                                }

                                toCallbackProperties.Add(dynamicProperties);
                            }
                        }
                    }

                    // With no handler, the message is kept for ProcessPendingReceives and the
                    // delay comes back unchanged.
                    if (toCallback.Count == 0)
                    {
                        List<Message> receives;
                        if (!this.PendingReceives.TryGetValue(message.Channel, out receives))
                        {
                            receives = new List<Message>();
                            this.PendingReceives[message.Channel] = receives;
                        }

                        receives.Add(message);

                        return reconnectAfter;
                    }
                }

                // Handlers run after the lock is released. Each receives the reconnectAfter
                // returned by the previous one.
                for (int i = 0; i < toCallback.Count; ++i)
                {
                    var callback = toCallback[i];

                    Dictionary<string, object> dynamicProperties = null;
                    if (i < toCallbackProperties.Count)
                    {
                        dynamicProperties = toCallbackProperties[i];
                    }

                    reconnectAfter = this.RaiseSubscribeReceive(callback, dynamicProperties, message, reconnectAfter);
                }
            }

            return reconnectAfter;
        }

        public Client Connect()
        {
            return this.Connect(new ConnectArgs());
        }

        /// <summary>
        /// Fails through OnConnectFailure and the connect callback, instead of throwing, when a
        /// connect is already in progress or done. Otherwise it clears the old disconnect reason
        /// and starts a handshake. Returns this for chaining before the handshake completes.
        /// </summary>
        public Client Connect(
            ConnectArgs connectArgs)
        {
            lock (_StateLock)
            {
                if (this.State == ClientState.Connected || this.State == ClientState.Connecting)
                {
                    var exceptionMessage = this.State == ClientState.Connecting
                        ? "Client is already connecting."
                        : "Client is already connected.";

                    var response = this.CreateFailureResponse(connectArgs, exceptionMessage);

                    this.RaiseConnectFailure(
                        connectArgs,
                        response);

                    return this;
                }
                else
                {
                    this.DisconnectException = null;
                    // Entering Connecting creates the HTTP request transfer the handshake is sent
                    // on.
                    this.State = ClientState.Connecting;
                }

                return DoConnect(connectArgs, 0);
            }
        }

        /// <summary>
        /// Sends one handshake and, in its callback, either handshakes again after a redirect,
        /// fails and disconnects, or completes the connection. The whole callback runs under
        /// _StateLock.
        /// </summary>
        private Client DoConnect(
            ConnectArgs connectArgs,
            int redirectCount)
        {
            lock (_StateLock)
            {
                // redirectCount starts at 0, so at most 11 handshakes are sent: the first plus 10
                // redirects.
                if (redirectCount > 10)
                {
                    var exceptionMessage = "Too many redirects.";

                    var response = this.CreateFailureResponse(connectArgs, exceptionMessage);

                    this.DisconnectException = response.Exception;
                    this.State = ClientState.Disconnected;

                    this.RaiseConnectFailure(
                        connectArgs,
                        response);

                    return this;
                }

                // The list order is the client's preference. The negotiation below picks the
                // earliest entry the server also supports.
                var supportedConnectionTypes = new List<ConnectionType>();
                if (!this.DisableWebSockets)
                {
                    supportedConnectionTypes.Add(ConnectionType.WebSocket);
                }

                supportedConnectionTypes.Add(ConnectionType.LongPolling);
                this.SupportedConnectionTypes = supportedConnectionTypes.ToArray();

                // The ids from an earlier session, or null on the first connect, are sent so the
                // server can see them. The handshake is not queued, because the queue only becomes
                // active after it succeeds.
                var clientRequest = new ClientRequest
                {
                    Message = new Message(MetaChannels.Handshake)
                    {
                        ClientId = this.ClientId,
                        StreamId = this.StreamId,
                        AuthToken = this.AuthToken,
                        UserId = this.UserId,
                        DeviceId = this.DeviceId,
                        Version = Client.BayeuxVersion,
                        MinimumVersion = Client.BayeuxMinimumVersion,
                        SupportedConnectionTypes = this.SupportedConnectionTypes,
                        Extensions = connectArgs.Extensions
                    },
                    Callback = (ClientResponse responseArgs) =>
                    {
                        lock (_StateLock)
                        {
                            if (responseArgs.Exception == null)
                            {
                                this.ClientId = responseArgs.Message.ClientId;
                                this.StreamId = responseArgs.Message.StreamId;
                                this.AuthToken = responseArgs.Message.AuthToken;

                                // The server's hold time feeds StreamRequestTimeout for every
                                // later stream request.
                                var serverTimeout = responseArgs.Message.ServerTimeout;
                                if (serverTimeout.HasValue)
                                {
                                    this.ServerTimeout = serverTimeout.Value;
                                }
                                else
                                {
                                    this.ServerTimeout = 25000;
                                }

                                // Picks the lowest index in the client's list among the types the
                                // server returned. With client [WebSocket, LongPolling] and server
                                // [LongPolling, WebSocket], LongPolling first gives 1, then
                                // WebSocket gives 0, so WebSocket is chosen. With no common type
                                // the value stays int.MaxValue and the handshake fails.
                                var selectedConnectionType = int.MaxValue;
                                foreach (var connectionType in responseArgs.Message.SupportedConnectionTypes)
                                {
                                    for (var i = 0; i < this.SupportedConnectionTypes.Length; ++i)
                                    {
                                        if (this.SupportedConnectionTypes[i] == connectionType)
                                        {
                                            if (i >= selectedConnectionType)
                                            {
                                                break;
                                            }

                                            selectedConnectionType = i;
                                            break;
                                        }
                                    }
                                }

                                if (selectedConnectionType < 0
                                    || selectedConnectionType > this.SupportedConnectionTypes.Length)
                                {
                                    responseArgs.FailureSource = FailureSource.Message;
                                    responseArgs.Exception = new Exception(
                                        "Could not negotiate a connection type with the server.");
                                }
                                else
                                {
                                    this.ConnectionType = this.SupportedConnectionTypes[selectedConnectionType];
                                }
                            }

                            // SendCallback fills redirect URLs only for unsuccessful replies, so a
                            // redirect arrives together with an error and is checked before that
                            // error.
                            var redirected = false;
                            if (responseArgs.RedirectUrl != null)
                            {
                                redirected = true;
                                this.RequestUrl = responseArgs.RedirectUrl;
                            }

                            if (responseArgs.StreamRedirectUrl != null)
                            {
                                redirected = true;
                                this.StreamRequestUrl = responseArgs.StreamRedirectUrl;
                            }

                            // Handshakes again against the new URLs, reusing the same connectArgs,
                            // so the caller's callbacks fire only on the final outcome.
                            if (redirected)
                            {
                                if (this.RequestUrl == this.StreamRequestUrl)
                                {
                                    _log.Debug($"Client has been redirected to {this.RequestUrl}.");
                                }
                                else
                                {
                                    _log.Debug($"Client has been redirected to {this.RequestUrl} ({this.StreamRequestUrl})).");
                                }

                                this.DoConnect(
                                    connectArgs,
                                    redirectCount + 1);
                            }
                            else if (responseArgs.Exception != null)
                            {
                                this.DisconnectException = responseArgs.Exception;
                                this.State = ClientState.Disconnected;
                                this.RaiseConnectFailure(connectArgs, responseArgs);
                            }
                            else
                            {
                                // Activating the queue first sends any Service or Disconnect
                                // requests made while connecting. The stream then starts, and only
                                // after that does State become Connected.
                                this.ProcessQueue(true);
                                // The first stream request of a session carries no
                                // acknowledgement.
                                _ReceivedMessages = false;

                                if (this.ConnectionType == ConnectionType.WebSocket
                                    && !this.DisableWebSockets)
                                {
                                    // TryWebSocket returning true means only that opening has
                                    // begun. A later open failure falls back to long polling
                                    // through the transfer's callbacks.
                                    if (!this.TryWebSocket())
                                    {
                                        this.DoLongPolling();
                                    }
                                }
                                else
                                {
                                    this.DoLongPolling();
                                }

                                this.State = ClientState.Connected;

                                this.RaiseConnectSuccess(connectArgs, responseArgs);
                            }
                        }
                    }
                };

                this.Send(
                    clientRequest,
                    connectArgs.RequestUrl,
                    this.CheckSynchronous(connectArgs.Synchronous),
                    connectArgs.RequestTimeout.HasValue ? connectArgs.RequestTimeout.Value : 0,
                    connectArgs.RequestMaxRetries.HasValue ? connectArgs.RequestMaxRetries.Value : 0
                    );
            }

            return this;
        }

        /// <summary>
        /// Starts the long-polling transport, and serves as the fallback when a WebSocket cannot be
        /// set up or never opened. A new HTTP transfer becomes StreamRequestTransfer before the
        /// first stream request.
        /// </summary>
        private void DoLongPolling()
        {
            _log.Debug("Starting long-polling transport...");

            this.ConnectionType = ConnectionType.LongPolling;
            this.StreamRequestTransfer = MessageTransferFactory.GetHttpMessageTransfer();
            this.Stream();
        }

        /// <summary>
        /// Set once a WebSocket has opened in this session and reset by Disconnect. It decides
        /// whether an open failure retries the WebSocket or falls back to long polling. volatile
        /// because transfer callbacks read it on other threads.
        /// </summary>
        private volatile bool _WebSocketOpened;

        /// <summary>
        /// Allows a retry while no outage is recorded or the outage is shorter than
        /// _DISCONNECTED_NETWORK_STATE_TIMEOUT. Past that, it moves the client to Disconnected,
        /// which shuts down the transfers, and returns false. The raw ManagedStopwatch timestamp
        /// difference is compared with the constant directly.
        /// </summary>
        private bool CheckCanRetry()
        {
            var now = ManagedStopwatch.GetTimestamp();
            if (_lastDisconnectedTimestamp > 0
                && now - _lastDisconnectedTimestamp >= _DISCONNECTED_NETWORK_STATE_TIMEOUT)
            {
                _log.Warn(
                    $"Signalling client has not been able to reach server for at least {_DISCONNECTED_NETWORK_STATE_TIMEOUT} ms.");
                this.State = ClientState.Disconnected;
                return false;
            }

            // We will retry.
            return true;
        }

        /// <summary>
        /// Creates a WebSocket transfer on the stream URL and starts opening it. Open success makes
        /// the network state Connected and starts the stream. Open and stream failures retry within
        /// the outage window, or fall back to long polling when the socket never opened. Returns
        /// false only when setup throws, so the caller can fall back at once.
        /// </summary>
        private bool TryWebSocket()
        {
            _log.Debug("Starting WebSocket transport...");

            try
            {
                var webSocketTransfer = MessageTransferFactory
                    .GetWebSocketMessageTransfer(this.ProcessRequestUrl(this.StreamRequestUrl));
                // The handshake uses the ordinary request timeout, while stream reads get the
                // longer stream timeout.
                webSocketTransfer.HandshakeTimeout = this.RequestTimeout;
                webSocketTransfer.Sender = this;
                webSocketTransfer.StreamTimeout = this.StreamRequestTimeout;

                webSocketTransfer.OnRequestCreated = this.InternalOnHttpRequestCreated;
                webSocketTransfer.OnResponseReceived = this.InternalOnHttpResponseReceived;

                // Marking the network Connected clears any recorded outage, which resets the retry
                // window for later failures.
                webSocketTransfer.OnOpenSuccess = (WebSocketOpenSuccessArgs e) =>
                    {
                        this.ConnectionState = NetworkConnectionState.Connected;

                        _WebSocketOpened = true;

                        this.Stream();
                    };

                webSocketTransfer.OnOpenFailure = (WebSocketOpenFailureArgs e) =>
                {
                    // Failures reported after a disconnect has begun are ignored, so a closing
                    // socket does not start a new transport.
                    if (this.State != ClientState.Disconnecting && this.State != ClientState.Disconnected)
                    {
                        if (_WebSocketOpened)
                        {
                            _log.Info("Could not open WebSocket stream, but trying again due to previous success.", e.Exception);

                            // Mark as disconnected as we are in an intermediate reconnecting stage.
                            this.ConnectionState = NetworkConnectionState.Disconnected;

                            // Within the window a failed reopen tries another WebSocket, and only
                            // a setup exception falls back to long polling. Outside the window,
                            // CheckCanRetry has already disconnected the client.
                            if (this.CheckCanRetry())
                            {
                                if (!this.TryWebSocket())
                                {
                                    this.DoLongPolling();
                                }
                            }
                        }
                        else
                        {
                            // A socket that never opened in this session is given up at once in
                            // favour of long polling.
                            _log.Warn("Could not open WebSocket stream.", e.Exception);

                            this.DoLongPolling();
                        }
                    }
                };

                webSocketTransfer.OnStreamFailure = (WebSocketStreamFailureArgs e) =>
                {
                    if (this.State != ClientState.Disconnecting && this.State != ClientState.Disconnected)
                    {
                        // A broken stream reopens the WebSocket while the outage window allows;
                        // otherwise the failure is only logged, since the client is already
                        // Disconnected.
                        if (this.CheckCanRetry())
                        {
                            _log.Warn("Temporary network failure in WebSocket transport. Retrying...", e.Exception);

                            this.TryWebSocket();
                        }
                        else
                        {
                            _log.Warn("Temporary network failure in WebSocket transport.", e.Exception);
                        }
                    }
                };

                // Set before Open, so SendCallback applies WebSocket-specific advice from the
                // first reply on this transport.
                this.ConnectionType = ConnectionType.WebSocket;

                this.StreamRequestTransfer = webSocketTransfer;
                webSocketTransfer.Open(this.CreateHeaders());

                // True means opening was started, not that it succeeded; the outcome arrives
                // through the callbacks above.
                return true;
            }
            catch (Exception e)
            {
                _log.Error("Could not start WebSocket transport.", e);
                return false;
            }
        }

        public Client Disconnect()
        {
            return this.Disconnect(new DisconnectArgs());
        }

        /// <summary>
        /// Reports failure through OnDisconnectComplete when already disconnecting or disconnected.
        /// Otherwise it enters Disconnecting and queues a disconnect message. The queue sends it
        /// only when it is active and no batch is open; until then the request waits and the client
        /// stays Disconnecting.
        /// </summary>
        public Client Disconnect(
            DisconnectArgs disconnectArgs)
        {
            lock (_StateLock)
            {
                if (this.State == ClientState.Disconnecting || this.State == ClientState.Disconnected)
                {
                    var exceptionMessage = this.State == ClientState.Disconnecting
                        ? "Client is already disconnecting."
                        : "Client is already disconnected.";

                    var disconnectResponse = new ClientResponse
                    {
                        DynamicProperties = disconnectArgs.DynamicProperties,
                        Message = new Message(MetaChannels.Handshake)
                        {
                            Extensions = disconnectArgs.Extensions,
                            Timestamp = DateTime.UtcNow,
                            Successful = false,
                            Error = exceptionMessage
                        },
                        FailureSource = FailureSource.Message,
                        Exception = new Exception(exceptionMessage)
                    };

                    this.RaiseDisconnectComplete(disconnectArgs, disconnectResponse);
                    return this;
                }
                else
                {
                    // Entering Disconnecting makes the WebSocket failure callbacks stop retrying.
                    this.State = ClientState.Disconnecting;
                }

                var clientRequest = new ClientRequest
                {
                    Message = new Message(MetaChannels.Disconnect)
                    {
                        Extensions = disconnectArgs.Extensions
                    },
                    Callback = (ClientResponse responseArgs) =>
                    {
                        // A pending delayed restream is stopped first, so it cannot send a connect
                        // after the client has disconnected.
                        var retryTimer = _RestreamBackoffTimer;
                        if (retryTimer != null)
                        {
                            retryTimer.Stop();
                        }

                        // The client ends Disconnected and completion is reported whether or not
                        // the disconnect request itself succeeded; the response's exception is
                        // passed on in the completion args.
                        lock (_StateLock)
                        {
                            _WebSocketOpened = false;
                            this.DisconnectException = null;
                            this.State = ClientState.Disconnected;
                            this.RaiseDisconnectComplete(disconnectArgs, responseArgs);
                        }
                    }
                };

                this.AddToQueue(
                    clientRequest,
                    disconnectArgs.RequestUrl,
                    this.CheckSynchronous(disconnectArgs.Synchronous),
                    disconnectArgs.RequestTimeout.HasValue ? disconnectArgs.RequestTimeout.Value : 0,
                    disconnectArgs.RequestMaxRetries.HasValue ? disconnectArgs.RequestMaxRetries.Value : 0
                    );

                this.ProcessQueue(false);
            }

            return this;
        }

        /// <summary>
        /// Records channels under a tag, creating the tag entry on first use. A channel already
        /// present is left as it is, so repeated subscribes add nothing.
        /// </summary>
        private void AddSubscribedChannels(
            string tag,
            string[] channels)
        {
            lock (this.SubscribedChannelsLock)
            {
                Dictionary<string, object> tagsSubscribedChannels = null;
                if (!this.SubscribedChannels.TryGetValue(tag, out tagsSubscribedChannels))
                {
                    tagsSubscribedChannels = new Dictionary<string, object>();
                    this.SubscribedChannels[tag] = tagsSubscribedChannels;
                }

                foreach (var channel in channels)
                {
                    if (!tagsSubscribedChannels.ContainsKey(channel))
                    {
                        tagsSubscribedChannels[channel] = new object();
                    }
                }
            }
        }

        private void ClearSubscribedChannels()
        {
            lock (this.SubscribedChannelsLock)
            {
                this.SubscribedChannels.Clear();
            }
        }

        /// <summary>
        /// Registers onReceive for each channel under the tag, replacing any earlier handler, and
        /// stores the dynamic properties under the matching subscription key. It then replays
        /// messages that arrived before the handler existed and returns the resulting reconnect
        /// delay.
        /// </summary>
        private int AddSubscribedOnReceive(
            string tag,
            string[] channels,
            Action1<SubscribeReceiveArgs> onReceive,
            Dictionary<string, object> dynamicProperties,
            int reconnectAfter)
        {
            lock (this.SubscribedOnReceivesLock)
            {
                Dictionary<string, Action1<SubscribeReceiveArgs>> tagsSubscribedOnReceives = null;
                if (!this.SubscribedOnReceives.TryGetValue(tag, out tagsSubscribedOnReceives))
                {
                    tagsSubscribedOnReceives = new Dictionary<string, Action1<SubscribeReceiveArgs>>();
                    this.SubscribedOnReceives[tag] = tagsSubscribedOnReceives;
                }

                foreach (var channel in channels)
                {
                    tagsSubscribedOnReceives[channel] = onReceive;
                    this.SubscribedOnReceivesDynamicProperties[GetSubscriptionKey(channel, tag)] = dynamicProperties;
                }

                // Replay happens while the lock is still held. The nested lock in
                // ProcessPendingReceives is the same object and reenters.
                reconnectAfter = this.ProcessPendingReceives(channels, reconnectAfter);
            }

            return reconnectAfter;
        }

        /// <summary>
        /// Removes each channel's buffered messages before delivering them. Because a handler now
        /// exists, ReceiveMessage delivers them rather than buffering them again. A failing message
        /// is logged and the rest continue.
        /// </summary>
        private int ProcessPendingReceives(
            string[] channels,
            int reconnectAfter)
        {
            lock (this.SubscribedOnReceivesLock)
            {
                foreach (var channel in channels)
                {
                    List<Message> receives;
                    if (this.PendingReceives.TryGetValue(channel, out receives))
                    {
                        this.PendingReceives.Remove(channel);
                    }

                    if (receives != null)
                    {
                        foreach (var message in receives)
                        {
                            try
                            {
                                reconnectAfter = this.ReceiveMessage(message, reconnectAfter);
                            }
                            catch (Exception e)
                            {
                                _log.Error("Could not receive message.", e);
                            }
                        }
                    }
                }
            }

            return reconnectAfter;
        }

        /// <summary>
        /// Removes channels from a tag's set and drops the tag once it has no channels left.
        /// Unknown tags or channels are ignored.
        /// </summary>
        private void RemoveSubscribedChannels(
            string tag,
            string[] channels)
        {
            lock (this.SubscribedChannelsLock)
            {
                Dictionary<string, object> tagsSubscribedChannels = null;
                if (this.SubscribedChannels.TryGetValue(tag, out tagsSubscribedChannels))
                {
                    foreach (var channel in channels)
                    {
                        tagsSubscribedChannels.Remove(channel);
                    }

                    if (tagsSubscribedChannels.Count == 0)
                    {
                        this.SubscribedChannels.Remove(tag);
                    }
                }
            }
        }

        /// <summary>
        /// Removes handlers and their dynamic properties for the channels and drops an emptied tag.
        /// Later messages on these channels find no handler and are buffered in PendingReceives.
        /// </summary>
        private void RemoveSubscribedOnReceive(
            string tag,
            string[] channels)
        {
            lock (this.SubscribedOnReceivesLock)
            {
                Dictionary<string, Action1<SubscribeReceiveArgs>> tagsSubscribedOnReceives = null;
                if (this.SubscribedOnReceives.TryGetValue(tag, out tagsSubscribedOnReceives))
                {
                    foreach (var channel in channels)
                    {
                        tagsSubscribedOnReceives.Remove(channel);
                        this.SubscribedOnReceivesDynamicProperties.Remove(GetSubscriptionKey(channel, tag));
                    }

                    if (tagsSubscribedOnReceives.Count == 0)
                    {
                        this.SubscribedOnReceives.Remove(tag);
                    }
                }
            }
        }

        /// <summary>
        /// Queues a message on the serviced form of the channel and reports the reply through the
        /// service success or failure callbacks. An empty channel fails at once. Like other queued
        /// requests, it waits while the queue is inactive or a batch is open.
        /// </summary>
        public virtual Client Service(
            ServiceArgs serviceArgs)
        {
            lock (_StateLock)
            {
                if (string.IsNullOrEmpty(serviceArgs.Channel))
                {
                    this.RaiseServiceFailure(serviceArgs, this.CreateFailureResponse(serviceArgs, "Channel cannot be null."));
                    return this;
                }

                var clientRequest = new ClientRequest
                {
                    Message = new Message(MetaChannels.ConvertChannelToServiced(serviceArgs.Channel))
                    {
                        Validate = false,
                        DataJson = serviceArgs.DataJson,
                        Extensions = serviceArgs.Extensions
                    },
                    Callback = (ClientResponse responseArgs) =>
                    {
                        lock (_StateLock)
                        {
                            if (responseArgs.Exception != null)
                            {
                                this.RaiseServiceFailure(serviceArgs, responseArgs);
                            }
                            else
                            {
                                this.RaiseServiceSuccess(serviceArgs, responseArgs);
                            }
                        }
                    }
                };

                this.AddToQueue(
                    clientRequest,
                    serviceArgs.RequestUrl,
                    this.CheckSynchronous(serviceArgs.Synchronous),
                    serviceArgs.RequestTimeout.HasValue ? serviceArgs.RequestTimeout.Value : 0,
                    serviceArgs.RequestMaxRetries.HasValue ? serviceArgs.RequestMaxRetries.Value : 0
                    );

                this.ProcessQueue(false);
            }

            return this;
        }

        /// <summary>
        /// A per-call value wins, then the client-wide Synchronous, and false when both are null.
        /// </summary>
        internal bool CheckSynchronous(bool? synchronous)
        {
            if (synchronous != null)
            {
                return synchronous.Value;
            }

            if (this.Synchronous != null)
            {
                return this.Synchronous.Value;
            }

            return false;
        }

        /// <summary>
        /// Wraps a single request for SendMany. Used for the handshake and for stream requests,
        /// which bypass the queue.
        /// </summary>
        private void Send(
            ClientRequest request,
            string url,
            bool synchronous,
            int timeout,
            int maxRetries)
        {
            this.SendMany(new ClientRequest[] { request }, url, synchronous, timeout, maxRetries);
        }

        /// <summary>
        /// Sends a group of requests as one transfer call. Each message gets an id from Counter,
        /// and RequestMapping maps the id back to its request for SendCallback. The stream transfer
        /// is used only for a lone connect message. When the chosen transfer is null, as after
        /// Disconnected, nothing is sent and no callback runs.
        /// </summary>
        private void SendMany(
            ClientRequest[] requests,
            string url,
            bool synchronous,
            int timeout,
            int maxRetries)
        {
            var isStream = false;
            if (requests.Length == 1)
            {
                // Only a single connect request counts as a stream request. A connect inside a
                // larger group goes out on the ordinary transfer.
                isStream = requests[0].Message.BayeuxChannel == MetaChannels.Connect;
            }

            var requestMapping = new Dictionary<string, ClientRequest>();
            var messages = new List<Message>();
            foreach (var request in requests)
            {
                // Messages that are not connect messages carry the session ids from the last
                // handshake.
                if (!request.Message.IsConnect())
                {
                    request.Message.ClientId = this.ClientId;
                    request.Message.StreamId = this.StreamId;
                    request.Message.AuthToken = this.AuthToken;
                }

                if (this.DisableBinary)
                {
                    request.Message.DisableBinary = this.DisableBinary;
                }

                lock (this.CounterLock)
                {
                    ++this.Counter;
                    request.Message.Id = this.Counter.ToString();
                }

                messages.Add(request.Message);
                // Ids come from one increasing counter, so two requests never share a key in this
                // mapping.
                requestMapping[request.Message.Id] = request;
            }

            var frameUrl = this.ProcessRequestUrl(url);

            url = this.ProcessRequestUrl(url);
            var requestTransfer = isStream ? this.StreamRequestTransfer : this.RequestTransfer;

            if (requestTransfer != null)
            {
                var requestArgs = new MessageRequestArgs(CreateHeaders())
                {
                    Messages = messages.ToArray(),
                    OnRequestCreated = this.InternalOnRequestCreated,
                    OnCreateHeaders = this.InternalOnCreateHeaders,
                    OnResponseReceived = this.InternalOnResponseReceived,

                    OnHttpRequestCreated = this.InternalOnHttpRequestCreated,
                    OnHttpResponseReceived = this.InternalOnHttpResponseReceived,

                    Sender = this,
                    Timeout = this.ProcessTimeout(timeout, isStream),
                    MaxRetries = this.ProcessMaxRetries(maxRetries, isStream),
                    Url = url
                };

                // The same processed URL is also stored as the dynamic value "frameUrl" on the
                // request args.
                requestArgs.SetDynamicValue("frameUrl", frameUrl);

                var sendState = new ClientSendState
                {
                    Requests = requests,
                    RequestMapping = requestMapping,
                    IsStream = isStream
                };

                this.DoSendMany(synchronous, requestTransfer, requestArgs, sendState);
            }
        }

        /// <summary>
        /// Stream requests always use StreamRequestTimeout. For others, 0 means the client's
        /// RequestTimeout, and any other value is used as given.
        /// </summary>
        private int ProcessTimeout(int timeout, bool isStream)
        {
            if (isStream)
            {
                return this.StreamRequestTimeout;
            }

            if (timeout == 0)
            {
                return this.RequestTimeout;
            }

            return timeout;
        }

        /// <summary>
        /// Stream requests are never retried by the transfer, since StreamCallback decides how to
        /// restream. For others, 0 means the client's RequestMaxRetries.
        /// </summary>
        private int ProcessMaxRetries(int maxRetries, bool isStream)
        {
            if (isStream)
            {
                return 0;
            }

            if (maxRetries == 0)
            {
                return this.RequestMaxRetries;
            }

            return maxRetries;
        }

        /// <summary>
        /// Synchronous sends block on the transfer and run SendCallback on the calling thread.
        /// Asynchronous sends run SendCallback from the transfer's completion callback, so request
        /// callbacks may run on another thread.
        /// </summary>
        private void DoSendMany(
            bool synchronous,
            MessageTransfer requestTransfer,
            MessageRequestArgs requestArgs,
            ClientSendState state)
        {
            if (synchronous)
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"Starting synchronous send for {requestArgs.Messages.Length.ToString()} messages...");
                }

                var responseArgs = requestTransfer.Send(requestArgs);

                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"Finished synchronous send for {requestArgs.Messages.Length.ToString()} messages.");
                }

                this.SendCallback(state, responseArgs);
            }
            else
            {
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose($"Starting asynchronous send on {(RequestTransfer is WebSocketMessageTransfer ? "websocket" : "http")} for {requestArgs.Messages.Length.ToString()} messages...");
                }
                requestTransfer.SendAsync(
                    requestArgs,
                    (MessageResponseArgs responseArgs) =>
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            var requestedMessages = requestArgs.Messages.Length;
                            var receivedMessages = responseArgs.Messages == null ? 0 : responseArgs.Messages.Length;
                            _log.Verbose($"Finished asynchronous send on {(RequestTransfer is WebSocketMessageTransfer ? "websocket" : "http")} for {requestedMessages.ToString()} messages. Received {receivedMessages.ToString()} messages.");
                        }

                        this.SendCallback(state, responseArgs);
                    }
                );
            }
        }

        /// <summary>
        /// Gives every request in the group the same exception and failure source, each with its
        /// own dynamic properties.
        /// </summary>
        private void RaiseSendException(ClientSendState state, Exception exception, FailureSource failureSource)
        {
            foreach (var request in state.Requests)
            {
                request.Callback(
                    new ClientResponse()
                    {
                        DynamicProperties = request.DynamicProperties,
                        Exception = exception,
                        FailureSource = failureSource
                    }
                );
            }
        }

        /// <summary>
        /// Turns one transfer response into request callbacks. A transport exception, a missing
        /// message array or an empty one fails every request in the group. Otherwise each message's
        /// advice is applied and replies are matched to requests by id. Data messages on a stream
        /// are then passed to the stream's callback, and finally any attached server actions are
        /// run.
        /// </summary>
        private void SendCallback(
            ClientSendState state,
            MessageResponseArgs responseArgs)
        {
            if (responseArgs.Exception != null)
            {
                this.RaiseSendException(state, responseArgs.Exception, FailureSource.Network);
                return;
            }
            else if (responseArgs.Messages == null)
            {
                this.RaiseSendException(state, new Exception(this.GetInvalidResponseMessage(responseArgs)), FailureSource.Message);
                return;
            }
            else if (responseArgs.Messages.Length == 0)
            {
                this.RaiseSendException(state, new Exception(this.GetEmptyResponseMessage(responseArgs)), FailureSource.Message);
                return;
            }

            var extraMessages = new List<Message>();
            foreach (var message in responseArgs.Messages)
            {
                var advice = message.Advice;

                if (advice != null)
                {
                    // General advice is applied first, then the part for the current transport, so
                    // transport-specific values win.
                    this.ProcessAdvice(advice);

                    if (this.ConnectionType == ConnectionType.WebSocket && advice.WebSocket != null)
                    {
                        this.ProcessAdvice(advice.WebSocket);
                    }

                    if (this.ConnectionType == ConnectionType.LongPolling && advice.LongPolling != null)
                    {
                        this.ProcessAdvice(advice.LongPolling);
                    }

                    if (this.ConnectionType == ConnectionType.CallbackPolling && advice.CallbackPolling != null)
                    {
                        this.ProcessAdvice(advice.CallbackPolling);
                    }
                }

                // On a stream, every non-connect message is data for subscribers and is collected
                // to be delivered to StreamCallback after the loop.
                if (state.IsStream && message.BayeuxChannel != MetaChannels.Connect)
                {
                    extraMessages.Add(message);
                    continue;
                }

                // A message without an id, or with an unknown id, fails every request in the group
                // and stops processing, even though earlier messages in this response may already
                // have reached their callbacks.
                if (string.IsNullOrEmpty(message.Id))
                {
                    this.RaiseSendException(state, new Exception(message.Error), FailureSource.Message);
                    return;
                }

                ClientRequest request = null;
                if (!state.RequestMapping.TryGetValue(message.Id, out request))
                {
                    _log.Error("Unknown response message id.");
                    this.RaiseSendException(state, new Exception(message.Error), FailureSource.Message);
                    return;
                }

                // Redirect URLs and an exception are set only for unsuccessful replies, which
                // DoConnect relies on to detect redirects.
                request.Callback(
                    new ClientResponse()
                    {
                        DynamicProperties = request.DynamicProperties,
                        Message = message,
                        RedirectUrl = message.Successful ? null : message.RedirectUrl,
                        StreamRedirectUrl = message.Successful ? null : message.StreamRedirectUrl,
                        Exception = message.Successful ? null : new Exception(message.Error),
                        FailureSource = message.Successful ? FailureSource.None : FailureSource.Message
                    }
                );
            }

            // Data messages go to the first request's callback, which for a stream is
            // StreamCallback, as one array without an exception.
            if (extraMessages.Count > 0)
            {
                state.Requests[0].Callback(
                    new ClientResponse()
                    {
                        DynamicProperties = state.Requests[0].DynamicProperties,
                        Messages = extraMessages.ToArray()
                    }
                );
            }

            // Server actions attached to any reply are run after all callbacks. Their returned
            // delay is not used here.
            foreach (var message in responseArgs.Messages)
            {
                var serverActions = message.ServerActions;

                if (serverActions != null)
                {
                    foreach (var serverAction in serverActions)
                    {
                        this.ProcessServerAction(serverAction, this.LastInterval);
                    }
                }
            }
        }

        /// <summary>
        /// Applies a server subscribe or unsubscribe and returns the possibly changed reconnect
        /// delay; other channels are left alone. A subscribe needs OnServerSubscribe to set
        /// OnReceive, otherwise it throws after the channels have already been recorded.
        /// </summary>
        private int ProcessServerAction(
            Message serverAction,
            int reconnectAfter)
        {
            if (serverAction.BayeuxChannel == MetaChannels.Subscribe)
            {
                // Add subscribed chanels first, so callback can unsubscribe if necessary.
                this.AddSubscribedChannels(serverAction.Tag, serverAction.Channels);

                Action1<SubscribeReceiveArgs> onReceive = null;
                // The handler reports the receive callback back through its args; with no
                // OnServerSubscribe handler, onReceive stays null.
                this.RaiseServerSubscribe(serverAction, out onReceive);

                if (onReceive == null)
                {
                    throw new Exception($"The server subscribed the client to [{string.Join(", ", serverAction.Channels)}], but the client did not set ServerSubscribeArgs.OnReceive to handle incoming messages or ServerSubscribeArgs.OnPresence to handle incoming presence notifications.");
                }

                // Registering the handler also replays messages that reached the channel before
                // this subscribe was processed.
                reconnectAfter = this.AddSubscribedOnReceive(
                    serverAction.Tag,
                    serverAction.Channels,
                    onReceive,
                    serverAction.DynamicProperties,
                    reconnectAfter);
            }
            else if (serverAction.BayeuxChannel == MetaChannels.Unsubscribe)
            {
                // Remove subscribed channels first, so callback can subscribe again if necessary.
                this.RemoveSubscribedChannels(serverAction.Tag, serverAction.Channels);
                // The old handlers are still registered while the unsubscribe event runs and are
                // removed right after it.
                this.RaiseServerUnsubscribe(serverAction);
                this.RemoveSubscribedOnReceive(serverAction.Tag, serverAction.Channels);
            }

            return reconnectAfter;
        }

        /// <summary>
        /// Static, so in high concurrency mode all Client instances share one cache, keyed by the
        /// unprocessed URL.
        /// </summary>
        private static readonly Dictionary<string, string> RequestUrlCache = new Dictionary<string, string>();
        private static readonly object RequestUrlCacheLock = new object();

        /// <summary>
        /// Adds the token, the platform code and a cookie-detection flag as query parameters to the
        /// given URL, or to RequestUrl when it is null or empty. In high concurrency mode the
        /// result is cached per input URL and later calls return the cached string.
        /// </summary>
        private string ProcessRequestUrl(string requestUrl)
        {
            if (string.IsNullOrEmpty(requestUrl))
            {
                requestUrl = this.RequestUrl;
            }

            bool locked = false;
            string sharedUrl = null;

            if (this.ConcurrencyMode == ConcurrencyMode.High)
            {
                lock (Client.RequestUrlCacheLock)
                {
                    locked = Client.RequestUrlCache.TryGetValue(requestUrl, out sharedUrl);
                }
            }

            // Not cached, or not in high concurrency mode: the query is built fresh on every call.
            if (!locked)
            {
                sharedUrl = requestUrl;
                sharedUrl = HttpTransfer.AddQueryToUrl(sharedUrl, "token", this.Token);
                sharedUrl = HttpTransfer.AddQueryToUrl(sharedUrl, "src", HttpWebRequestTransfer.GetPlatformCode());
                sharedUrl = HttpTransfer.AddQueryToUrl(sharedUrl, "AspxAutoDetectCookieSupport", "1");

                if (this.ConcurrencyMode == ConcurrencyMode.High)
                {
                    lock (Client.RequestUrlCacheLock)
                    {
                        Client.RequestUrlCache[requestUrl] = sharedUrl;
                    }
                }
            }

            return sharedUrl;
        }

        /// <summary>
        /// Only values present in the advice overwrite the stored ones, so an advice without an
        /// interval keeps the previous LastInterval.
        /// </summary>
        private void ProcessAdvice(BaseAdvice advice)
        {
            if (advice.Interval != null)
            {
                this.LastInterval = advice.Interval.Value;
            }

            if (advice.Reconnect != Reconnect.NotSet)
            {
                this.LastReconnect = advice.Reconnect;
            }
        }

        /// <summary>
        /// Batches nest. While the counter is above zero, ProcessQueue holds every queued request.
        /// </summary>
        public Client StartBatch()
        {
            lock (this.BatchCounterLock)
            {
                this.BatchCounter++;
            }

            return this;
        }

        public bool InBatch()
        {
            lock (this.BatchCounterLock)
            {
                return this.BatchCounter > 0;
            }
        }

        /// <summary>
        /// Flushes the queue when the outermost batch ends. Start, Start, End leaves 1 and sends
        /// nothing; the next End reaches 0 and flushes. An unmatched End is clamped to 0 and also
        /// flushes.
        /// </summary>
        public Client EndBatch()
        {
            bool flush = false;

            lock (this.BatchCounterLock)
            {
                this.BatchCounter--;

                if (this.BatchCounter <= 0)
                {
                    this.BatchCounter = 0;
                    flush = true;
                }
            }

            if (flush)
            {
                this.ProcessQueue(false);
            }

            return this;
        }

        /// <summary>
        /// Files the request under a key that encodes its send settings, so ProcessQueue can send
        /// requests with identical settings in one call. A null url means RequestUrl.
        /// </summary>
        private void AddToQueue(
            ClientRequest request,
            string url,
            bool synchronous,
            int timeout,
            int maxRetries)
        {
            url = url ?? this.RequestUrl;

            // Format is timeout+retries|flag followed by the url. Timeout 5000, 2 retries,
            // synchronous and url u give "5000+2|1u".
            var key = $"{timeout.ToString()}+{maxRetries.ToString()}|{(synchronous ? "1" : "0")}{url}";

            lock (_StateLock)
            {
                if (!this.RequestQueue.ContainsKey(key))
                {
                    this.RequestQueue[key] = new List<ClientRequest>();
                }

                this.RequestQueue[key].Add(request);
            }
        }

        /// <summary>
        /// activate turns the queue on; that happens only after a successful handshake, and
        /// Disconnected turns it off. When inactive or inside a batch it returns without sending.
        /// Otherwise it swaps in an empty queue and sends each group with SendMany, so requests
        /// queued meanwhile wait for the next flush.
        /// </summary>
        private void ProcessQueue(
            bool activate)
        {
            lock (_StateLock)
            {
                if (activate)
                {
                    this.QueueActivated = true;
                }

                if (!this.QueueActivated || this.InBatch())
                {
                    return;
                }

                var oldQueue = this.RequestQueue;
                this.RequestQueue = new Dictionary<string, List<ClientRequest>>();

                foreach (var key in oldQueue.Keys)
                {
                    // The first "|" always follows the two numbers, so a url that itself contains
                    // "|" or "+" still parses. The first character after "|" is the synchronous
                    // flag and the rest is the url.
                    var index1 = key.IndexOf("|", System.StringComparison.InvariantCulture);
                    var parts1 = new string[] { key.Substring(0, index1), key.Substring(index1 + 1) };
                    var index2 = parts1[0].IndexOf("+", System.StringComparison.InvariantCulture);
                    var parts2 = new string[] { parts1[0].Substring(0, index2), parts1[0].Substring(index2 + 1) };
                    var timeout = ParseAssistant.ParseIntegerValue(parts2[0]);
                    var maxRetries = ParseAssistant.ParseIntegerValue(parts2[1]);
                    var synchronous = parts1[1].Substring(0, 1) == "1";
                    var url = parts1[1].Substring(1);
                    var requests = oldQueue[key].ToArray();

                    this.SendMany(requests, url, synchronous, timeout, maxRetries);
                }
            }
        }

        /// <summary>
        /// Builds the failure reply for a call rejected before anything is sent: an unsuccessful
        /// handshake-channel message with the error, the current UTC time and the caller's
        /// extensions.
        /// </summary>
        private ClientResponse CreateFailureResponse(InputArgs requestArgs, string error)
        {
            return new ClientResponse
            {
                DynamicProperties = requestArgs.DynamicProperties,
                Message = new Message(MetaChannels.Handshake)
                {
                    Extensions = requestArgs.Extensions,
                    Timestamp = DateTime.UtcNow,
                    Successful = false,
                    Error = error
                },
                FailureSource = FailureSource.Message,
                Exception = new Exception(error)
            };
        }

        /// <summary>
        /// Runs a user callback so that its exception never escapes into client logic. The
        /// exception goes to RaiseUnhandledException and is logged with source only when that
        /// returns false.
        /// </summary>
        protected void RaiseAction<T>(Action1<T> callback, T args, string source)
        {
            try
            {
                callback(args);
            }
            catch (Exception e)
            {
                if (!this.RaiseUnhandledException(e))
                {
                    Unhandled.LogException(e, source);
                }
            }
        }

        /// <summary>
        /// Same guard for callbacks that return a value. After an exception the result is
        /// default(R).
        /// </summary>
        protected R RaiseFunction<T, R>(Function1<T, R> callback, T args, string source)
        {
            try
            {
                return callback(args);
            }
            catch (Exception e)
            {
                if (!this.RaiseUnhandledException(e))
                {
                    Unhandled.LogException(e, source);
                }

                return default(R);
            }
        }

        /// <summary>
        /// onReceive is always assigned; it stays null when there is no handler, and
        /// ProcessServerAction then throws.
        /// </summary>
        private void RaiseServerSubscribe(Message serverAction, out Action1<SubscribeReceiveArgs> onReceive)
        {
            var onServerSubscribe = this.OnServerSubscribe;

            if (onServerSubscribe != null)
            {
                var args = new ServerSubscribeArgs
                {
                    _Channels = serverAction.Channels,
                    Extensions = serverAction.Extensions,
                    Timestamp = serverAction.Timestamp,
                    Client = this
                };

                this.RaiseAction(onServerSubscribe, args, "Client -> OnServerSubscribe");
                onReceive = args.OnReceive;
            }
            else
            {
                onReceive = null;
            }
        }

        private void RaiseServerUnsubscribe(Message serverAction)
        {
            var onServerUnsubscribe = this.OnServerUnsubscribe;

            if (onServerUnsubscribe != null)
            {
                var args = new ServerUnsubscribeArgs
                {
                    _Channels = serverAction.Channels,
                    Extensions = serverAction.Extensions,
                    Timestamp = serverAction.Timestamp,
                    Client = this
                };

                this.RaiseAction(onServerUnsubscribe, args, "Client -> OnServerUnsubscribe");
            }
        }

        /// <summary>
        /// The handler may change args.ReconnectAfter, and the value it leaves there becomes the
        /// delay for the next stream request.
        /// </summary>
        private int RaiseSubscribeReceive(
            Action1<SubscribeReceiveArgs> onReceive,
            Dictionary<string, object> dynamicProperties,
            Message response,
            int reconnectAfter)
        {
            var args = new SubscribeReceiveArgs(response.BayeuxChannel, response._DataJson, response._DataBytes, this.ConnectionType, reconnectAfter)
            {
                Extensions = response.Extensions,
                Timestamp = GetTimestamp(response),
                Client = this,
                DynamicProperties = dynamicProperties
            };

            if (onReceive != null)
            {
                this.RaiseAction(onReceive, args, "Client -> Subscribe -> OnReceive");
            }

            return args.ReconnectAfter;
        }

        /// <summary>
        /// Same delivery for the client's own channel, without dynamic properties.
        /// </summary>
        private int RaiseClientChannelDelivery(Action1<SubscribeReceiveArgs> onReceive, Message response, int reconnectAfter)
        {
            var args = new SubscribeReceiveArgs(response.BayeuxChannel, response._DataJson, response._DataBytes, this.ConnectionType, reconnectAfter)
            {
                Extensions = response.Extensions,
                Timestamp = GetTimestamp(response),
                Client = this
            };

            if (onReceive != null)
            {
                this.RaiseAction(onReceive, args, "Client -> OnClientChannelReceive");
            }

            return args.ReconnectAfter;
        }

        /// <summary>
        /// Same pattern as client-channel delivery, logged under a device-channel source label.
        /// </summary>
        private int RaiseDeviceChannelDelivery(Action1<SubscribeReceiveArgs> onReceive, Message response, int reconnectAfter)
        {
            var args = new SubscribeReceiveArgs(response.BayeuxChannel, response._DataJson, response._DataBytes, this.ConnectionType, reconnectAfter)
            {
                Extensions = response.Extensions,
                Timestamp = GetTimestamp(response),
                Client = this
            };

            if (onReceive != null)
            {
                this.RaiseAction(onReceive, args, "Client -> OnDeviceChannelReceive");
            }

            return args.ReconnectAfter;
        }

        /// <summary>
        /// Same pattern again, logged under a user-channel source label.
        /// </summary>
        private int RaiseUserChannelDelivery(Action1<SubscribeReceiveArgs> onReceive, Message response, int reconnectAfter)
        {
            var args = new SubscribeReceiveArgs(response.BayeuxChannel, response._DataJson, response._DataBytes, this.ConnectionType, reconnectAfter)
            {
                Extensions = response.Extensions,
                Timestamp = GetTimestamp(response),
                Client = this
            };

            if (onReceive != null)
            {
                this.RaiseAction(onReceive, args, "Client -> OnUserChannelReceive");
            }

            return args.ReconnectAfter;
        }

        /// <summary>
        /// The client-wide event is raised before the per-call callback, and both get the same
        /// args. Extensions and timestamp come from the reply message when there is one.
        /// </summary>
        private void RaiseConnectFailure(ConnectArgs connectArgs, ClientResponse response)
        {
            var args = new ConnectFailureArgs()
            {
                Exception = response.Exception,
                Extensions = GetExtensions(response.Message, connectArgs),
                Timestamp = GetTimestamp(response.Message),
                Client = this,
                DynamicProperties = connectArgs.DynamicProperties
            };

            var onConnectFailure = this.OnConnectFailure;

            if (onConnectFailure != null)
            {
                this.RaiseAction(onConnectFailure, args, "Client -> OnConnectFailure");
            }

            if (connectArgs.OnFailure != null)
            {
                this.RaiseAction(connectArgs.OnFailure, args, "Client -> Connect -> OnFailure");
            }
        }

        /// <summary>
        /// Also reports the transport that was finally chosen.
        /// </summary>
        private void RaiseConnectSuccess(ConnectArgs connectArgs, ClientResponse response)
        {
            var args = new ConnectSuccessArgs()
            {
                Extensions = GetExtensions(response.Message, connectArgs),
                ConnectionType = this.ConnectionType,
                Timestamp = GetTimestamp(response.Message),
                Client = this,
                DynamicProperties = connectArgs.DynamicProperties
            };

            var onConnectSuccess = this.OnConnectSuccess;

            if (onConnectSuccess != null)
            {
                this.RaiseAction(onConnectSuccess, args, "Client -> OnConnectSuccess");
            }

            if (connectArgs.OnSuccess != null)
            {
                this.RaiseAction(connectArgs.OnSuccess, args, "Client -> Connect -> OnSuccess");
            }
        }

        /// <summary>
        /// Used both for a completed disconnect and for a rejected one, with the exception set in
        /// the rejected case.
        /// </summary>
        private void RaiseDisconnectComplete(DisconnectArgs disconnectArgs, ClientResponse response)
        {
            var args = new DisconnectCompleteArgs
            {
                Exception = response.Exception,
                Extensions = GetExtensions(response.Message, disconnectArgs),
                Timestamp = GetTimestamp(response.Message),
                Client = this,
                DynamicProperties = disconnectArgs.DynamicProperties
            };

            var onDisconnectComplete = this.OnDisconnectComplete;

            if (onDisconnectComplete != null)
            {
                this.RaiseAction(onDisconnectComplete, args, "Client -> OnDisconnectComplete");
            }

            if (disconnectArgs.OnComplete != null)
            {
                this.RaiseAction(disconnectArgs.OnComplete, args, "Client -> Disconnect -> OnComplete");
            }
        }

        /// <summary>
        /// The failure args carry the reply's channel and payload when present, falling back to the
        /// requested channel. Source tells network failures from message failures.
        /// </summary>
        private void RaiseServiceFailure(ServiceArgs serviceArgs, ClientResponse response)
        {
            var args = new ServiceFailureArgs(
                GetChannelForService(response.Message, serviceArgs),
                GetDataJsonForService(response.Message),
                GetDataBytesForService(response.Message))
            {
                Exception = response.Exception,
                Extensions = GetExtensions(response.Message, serviceArgs),
                Timestamp = GetTimestamp(response.Message),
                Client = this,
                DynamicProperties = serviceArgs.DynamicProperties,
                Source = response.FailureSource
            };

            var onServiceFailure = this.OnServiceFailure;

            if (onServiceFailure != null)
            {
                this.RaiseAction(onServiceFailure, args, "Client -> OnServiceFailure");
            }

            if (serviceArgs.OnFailure != null)
            {
                this.RaiseAction(serviceArgs.OnFailure, args, "Client -> Service -> OnFailure");
            }
        }

        private void RaiseServiceSuccess(ServiceArgs serviceArgs, ClientResponse response)
        {
            var args = new ServiceSuccessArgs(
                GetChannelForService(response.Message, serviceArgs),
                GetDataJsonForService(response.Message),
                GetDataBytesForService(response.Message))
            {
                Extensions = GetExtensions(response.Message, serviceArgs),
                Timestamp = GetTimestamp(response.Message),
                Client = this,
                DynamicProperties = serviceArgs.DynamicProperties
            };

            var onServiceSuccess = this.OnServiceSuccess;

            if (onServiceSuccess != null)
            {
                this.RaiseAction(onServiceSuccess, args, "Client -> OnServiceSuccess");
            }

            if (serviceArgs.OnSuccess != null)
            {
                this.RaiseAction(serviceArgs.OnSuccess, args, "Client -> Service -> OnSuccess");
            }
        }

        /// <summary>
        /// Uses the reply's channel when it has one, otherwise the channel from the service args.
        /// </summary>
        private static string GetChannelForService(Message response, ServiceArgs serviceArgs)
        {
            if (response == null)
            {
                return serviceArgs._Channel;
            }
            else if (response.Channel == null)
            {
                return serviceArgs._Channel;
            }

            return response.Channel;
        }

        private static string GetDataJsonForService(Message response)
        {
            if (response == null || response.DataJson == null)
            {
                return null;
            }

            return response.DataJson;
        }

        private static byte[] GetDataBytesForService(Message response)
        {
            if (response == null || response.DataBytes == null)
            {
                return null;
            }

            return response.DataBytes;
        }

        /// <summary>
        /// A reply message supplies the extensions; only a missing message falls back to the
        /// caller's.
        /// </summary>
        private static Extensions GetExtensions(Message response, Extensible methodArgs)
        {
            if (response != null)
            {
                return response.Extensions;
            }

            return methodArgs.Extensions;
        }

        /// <summary>
        /// Null when there is no message.
        /// </summary>
        private static DateTime? GetTimestamp(Message response)
        {
            if (response != null)
            {
                return response.Timestamp;
            }

            return null;
        }

        /// <summary>
        /// args.Client is set even when no handler is attached. Handler exceptions follow the same
        /// path as RaiseAction.
        /// </summary>
        protected void RaiseEvent<T>(Action2<Client, T> eventMethod, T args, string eventName)
            where T : ClientArgs
        {
            args.Client = this;

            if (eventMethod != null)
            {
                try
                {
                    eventMethod(this, args);
                }
                catch (Exception e)
                {
                    if (!this.RaiseUnhandledException(e))
                    {
                        Unhandled.LogException(e, $"Client -> {eventName}");
                    }
                }
            }
        }

        /// <summary>
        /// Flattens all tags into one array. A channel subscribed under two tags appears twice.
        /// </summary>
        public string[] GetSubscribedChannels()
        {
            var subscribedChannels = new List<string>();

            lock (this.SubscribedChannelsLock)
            {
                foreach (var tag in this.SubscribedChannels.Keys)
                {
                    var tagChannels = this.SubscribedChannels[tag];

                    foreach (var channel in tagChannels.Keys)
                    {
                        subscribedChannels.Add(channel);
                    }
                }
            }

            return subscribedChannels.ToArray();
        }

        /// <summary>
        /// An unknown tag gives an empty array.
        /// </summary>
        public string[] GetSubscribedChannels(string tag)
        {
            var subscribedChannels = new List<string>();

            Dictionary<string, object> tagChannels = null;
            lock (this.SubscribedChannelsLock)
            {
                if (!this.SubscribedChannels.TryGetValue(tag, out tagChannels))
                {
                    tagChannels = null;
                }
            }

            if (tagChannels != null)
            {
                foreach (var channel in tagChannels.Keys)
                {
                    subscribedChannels.Add(channel);
                }
            }

            return subscribedChannels.ToArray();
        }

        // Client Side Context
        private int Counter;
        /// <summary>
        /// Drives CalculateRetryDelay for stream network failures; a lone successful connect reply
        /// resets it to 0.
        /// </summary>
        private int ConsecutiveFailureCount;
        /// <summary>
        /// Latest interval from server advice, 0 until advice sets it. It is the floor for every
        /// restream delay.
        /// </summary>
        private int LastInterval;

        // Queued State
        private bool QueueActivated;
        /// <summary>
        /// Batch nesting depth, guarded by BatchCounterLock and never below 0 after EndBatch.
        /// </summary>
        private int BatchCounter;

        /// <summary>
        /// Transfer for handshakes and queued requests, created on entering Connecting and shut
        /// down on entering Disconnected.
        /// </summary>
        private MessageTransfer RequestTransfer;
        /// <summary>
        /// Transfer for stream requests, either a WebSocket or an HTTP transfer, set by
        /// TryWebSocket or DoLongPolling.
        /// </summary>
        private MessageTransfer StreamRequestTransfer;
        /// <summary>
        /// The latest delayed-restream timer, stopped by a completed Disconnect.
        /// </summary>
        private TimeoutTimer _RestreamBackoffTimer;

        /// <summary>
        /// Whether the previous stream reply delivered data; sent as Acknowledgement on the next
        /// connect message.
        /// </summary>
        private volatile bool _ReceivedMessages;

        private static readonly ILog _log = Log.GetLogger(typeof(Client));
        /// <summary>
        /// Both versions are sent in every handshake.
        /// </summary>
        private static readonly string BayeuxVersion = "1.0";
        private static readonly string BayeuxMinimumVersion = "1.0";
    }
}
