/*
 * Keeps one client session with a signalling gateway: it registers with a token, joins and leaves
 * channels, pushes alias and tag updates, and sends and receives client-level text messages.
 * Outgoing traffic goes through Send, which stamps the client's identity on each Message and hands
 * it to a SendQueue over the gateway client. Incoming data arrives through the gateway's subscribe
 * callback and goes to Receive and ProcessMessage. Those messages are routed to a Channel,
 * buffered until that channel exists, or handled as update or text messages. One lock object is
 * shared with the gateway client and every Channel, and it guards the state machine, the joining
 * and leaving lists and the early-message buffer. Joins and leaves need the Registered state.
 * Unregistering closes the channels, shuts down the send queue and then disconnects.
 */
namespace VALMEBEX.BelneLio {

    using System;
    using System.Collections.Generic;
    using VALMEBEX.BelneLio.Signalling;
    using MSignalling = VALMEBEX.BelneLio.Signalling;

    public class Client : Dynamic {

        /// <summary>
        /// Shared monitor: the same object goes to the gateway client's constructor and to each
        /// Channel, so state changes in all of them serialize on it. C# locks are reentrant, so
        /// code that already holds it can still assign State, whose setter locks it again.
        /// </summary>
        private readonly object _Lock = new object();
        /// <summary>
        /// Asked for a delay in milliseconds before every registration attempt, including attempts
        /// retried from the backoff timer, and reset once a registration connects.
        /// </summary>
        private readonly RateLimiter _RegistrationRateLimiter = new RateLimiter();
        /// <summary>
        /// Per-channel limiters keyed by channel ID. TryJoin looks one up and otherwise uses a new
        /// RateLimiter. A successful join resets the stored one if there is one.
        /// </summary>
        private readonly ManagedConcurrentDictionary<string, RateLimiter> _JoinRateLimiters = new ManagedConcurrentDictionary<string, RateLimiter>();
        /// <summary>
        /// One pending backoff timer per channel ID. DelayJoin stops the old timer before storing
        /// its replacement, and the State setter stops them all on entering Unregistering.
        /// </summary>
        private readonly ManagedConcurrentDictionary<string, TimeoutTimer> _JoinBackoffTimers = new ManagedConcurrentDictionary<string, TimeoutTimer>();

        private readonly ClientLifecycleObserver _clientLifecycleObserver = new ClientLifecycleObserver();

        /// <summary>
        /// Receives every accepted state transition; its text is logged when the client reaches
        /// Registered or Unregistered.
        /// </summary>
        private readonly ClientStateLedger _stateLedger;
        /// <summary>
        /// Decides which transitions are legal; the State setter acts only when Transition returns
        /// true.
        /// </summary>
        private readonly ClientStateMachine _StateMachine = new ClientStateMachine();
        private readonly MSignalling.Client _GatewayClient;
        private readonly SendQueue _SendQueue;
        /// <summary>
        /// Channel IDs with a join request in flight. A second Join and a Leave of the same channel
        /// are refused while the ID is here. Read and written under _Lock, and cleared when the
        /// gateway disconnects.
        /// </summary>
        private readonly List<string> _Joining = new List<string>();
        /// <summary>
        /// Channel IDs with a leave request in flight. Join and a second Leave are refused for them
        /// until the gateway answers.
        /// </summary>
        private readonly List<string> _Leaving = new List<string>();
        /// <summary>
        /// Channels this client has joined, keyed by channel ID, including channels reported in the
        /// register response.
        /// </summary>
        private readonly ManagedConcurrentDictionary<string, Channel> _Channels;
        /// <summary>
        /// Messages that name a channel before it is in _Channels. DoJoin drains a channel's list
        /// right after adding the channel, so traffic that arrives ahead of the join response is
        /// not lost.
        /// </summary>
        private ManagedConcurrentDictionary<string, List<Message>> _EarlyChannelMessages = new ManagedConcurrentDictionary<string, List<Message>>();
        /// <summary>
        /// Alias and tag fields change through the property setters before registration, through
        /// Update after it, or through a gateway update message.
        /// </summary>
        private string _UserAlias;
        private string _DeviceAlias;
        private string _Tag;
        /// <summary>
        /// Roles and region start from the constructor. A successful register can replace them with
        /// values from the token, and a gateway update can replace the roles.
        /// </summary>
        private string[] _Roles;
        private string _Region;
        /// <summary>
        /// These counters cover only client-level text messages (SendMessage and
        /// ProcessMessageMessage), not channel traffic, and feed Report.
        /// </summary>
        private readonly AtomicLong _MessagesSent = new AtomicLong();
        private readonly AtomicLong _MessagesReceived = new AtomicLong();
        private readonly AtomicLong _MessageBytesSent = new AtomicLong();
        private readonly AtomicLong _MessageBytesReceived = new AtomicLong();
        /// <summary>
        /// Created by TryRegister when a registration attempt is delayed; stopped when the client
        /// enters Unregistering so a delayed attempt does not start later.
        /// </summary>
        private TimeoutTimer _RegistrationBackoffTimer;

        /// <summary>
        /// Builds a new snapshot on every read, combining the client's identity and config with
        /// platform details. Enum values are lower-cased, so an operating-system value Windows
        /// becomes "windows". DoRegister reads it once to fill the connect extensions.
        /// </summary>
        public ClientInfo Info {
            get {
                return new ClientInfo() {
                    ApplicationId = ApplicationId,
                    Architecture = Platform.Instance.Architecture.ToString().ToLower(),
                    CoreCount = Platform.Instance.CoreCount,
                    DeviceAlias = DeviceAlias,
                    DeviceId = DeviceId,
                    ExternalId = ExternalId,
                    Id = Id,
                    MachineName = Platform.Instance.MachineName,
                    OperatingSystem = Platform.Instance.OperatingSystem.ToString().ToLower(),
                    OperatingSystemVersion = Platform.Instance.OperatingSystemVersion,
                    PhysicalMemory = Platform.Instance.PhysicalMemory,
                    PlatformType = Platform.Instance.Type.ToString().ToLower(),
                    PlatformTypeVersion = Platform.Instance.PlatformTypeVersion,
                    PlatformDescription = Platform.Instance.ToString(true),
                    Region = Region,
                    Roles = Roles,
                    SourceLanguage = Platform.Instance.SourceLanguage.ToString().ToLower(),
                    Tag = Tag,
                    UserAlias = UserAlias,
                    UserId = UserId,
                    Version = Build.Version
                };
            }
        }

        /// <summary>
        /// A new object on each read holding only the fields that Update accepts; Roles has to be
        /// passed back unchanged for Update to succeed.
        /// </summary>
        public ClientConfig Config {
            get {
                return new ClientConfig() {
                    UserAlias = UserAlias,
                    DeviceAlias = DeviceAlias,
                    Tag = Tag,
                    Roles = Roles
                };
            }
        }

        /// <summary>
        /// Raised by ProcessUpdateMessage with the client's info from before and after a
        /// gateway-pushed change.
        /// </summary>
        public event Action2<ClientInfo, ClientInfo> OnRemoteUpdate;

        /// <summary>
        /// Set from the ApiVersion of the first message in the register response; null until a
        /// registration succeeds with a non-empty response.
        /// </summary>
        public string GatewayVersion { get; private set; }

        public string GatewayUrl { get; private set; }

        public string ApplicationId { get; private set; }

        public string UserId { get; private set; }

        /// <summary>
        /// Only the exact Registered state blocks the setter, so writes during Registering or
        /// Unregistering still go through. Each write pushes a ClientConfig holding just this field
        /// to every joined channel.
        /// </summary>
        public string UserAlias {
            get {
                return _UserAlias;
            }
            set {
                if (State == ClientState.Registered) {
                    throw new Exception("Please use the 'Update' method to update this property after registration.");
                }
                _UserAlias = value;
                foreach (var channel in Channels) {
                    channel.UpdateClientConfig(new ClientConfig() { UserAlias = value });
                }
            }
        }

        public string DeviceId { get; private set; }

        /// <summary>
        /// Same rules as UserAlias: blocked only in Registered, and it pushes a one-field
        /// ClientConfig to each channel.
        /// </summary>
        public string DeviceAlias {
            get {
                return _DeviceAlias;
            }
            set {
                if (State == ClientState.Registered) {
                    throw new Exception("Please use the 'Update' method to update this property after registration.");
                }
                _DeviceAlias = value;
                foreach (var channel in Channels) {
                    channel.UpdateClientConfig(new ClientConfig() { DeviceAlias = value });
                }
            }
        }

        public string Id { get; private set; }

        /// <summary>
        /// Also receives any client ID passed to the constructor, because Id is always generated.
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Same rules as UserAlias: blocked only in Registered, and it pushes a one-field
        /// ClientConfig to each channel.
        /// </summary>
        public string Tag {
            get {
                return _Tag;
            }
            set {
                if (State == ClientState.Registered) {
                    throw new Exception("Please use the 'Update' method to update this property after registration.");
                }
                _Tag = value;
                foreach (var channel in Channels) {
                    channel.UpdateClientConfig(new ClientConfig() { Tag = value });
                }
            }
        }

        /// <summary>
        /// Read-only to callers. Update refuses role changes; only a successful register with token
        /// roles or a gateway update message sets _Roles.
        /// </summary>
        public string[] Roles {
            get {
                return _Roles;
            }
        }

        public string Region {
            get {
                return _Region;
            }
        }

        /// <summary>
        /// Returns a copy of the channel map's values, so loops in this class can call
        /// RemoveChannel or CloseAll while they iterate.
        /// </summary>
        public Channel[] Channels {
            get {
                var result = new List<Channel>();
                foreach (var channel in _Channels.Values) {
                    result.Add(channel);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Stored on the gateway client itself; the wrapper keeps no copy.
        /// </summary>
        public int RequestTimeout {
            get {
                return _GatewayClient.RequestTimeout;
            }
            set {
                _GatewayClient.RequestTimeout = value;
            }
        }

        /// <summary>
        /// The constructor sets this to 3 on the gateway client.
        /// </summary>
        public int RequestMaxRetries {
            get {
                return _GatewayClient.RequestMaxRetries;
            }
            set {
                _GatewayClient.RequestMaxRetries = value;
            }
        }

        public bool DisableWebSockets {
            get {
                return _GatewayClient.DisableWebSockets;
            }
            set {
                _GatewayClient.DisableWebSockets = value;
            }
        }

        public event Action1<Client> OnStateChange;

        /// <summary>
        /// The getter reads the state machine without taking _Lock.
        /// </summary>
        public ClientState State {
            get {
                return _StateMachine.State;
            }
            // Runs the side effects only when the state machine accepts the move. Entering
            // Unregistering stops the registration timer and every join timer, so no delayed
            // register or join fires afterwards. Unregistering and Unregistered are logged
            // together with the gateway's disconnect exception. OnStateChange is raised while
            // _Lock is still held. A refused move to a different state is logged at debug level;
            // assigning the current state again does nothing.
            private set {
                lock (_Lock) {
                    if (_StateMachine.Transition(value)) {
                        if (value == ClientState.Unregistering) {
                            var timer = _RegistrationBackoffTimer;
                            if (timer != null) {
                                timer.Stop();
                            }
                            foreach (var timer2 in _JoinBackoffTimers.Values) {
                                if (timer2 != null) {
                                    timer2.Stop();
                                }
                            }
                        }
                        _stateLedger.RecordClientState(value);
                        if (_Log.IsInfoEnabled) {
                            _Log.Info(String.Format("Setting client {0} state to {1}.", Id, State.ToString().ToLower()), (value == ClientState.Unregistering || value == ClientState.Unregistered) ? UnregisterException : null);
                            if (value == ClientState.Registered || value == ClientState.Unregistered) {
                                _Log.Info("Significant Client events: " + _stateLedger.ToString());
                            }
                        }
                        var onStateChange = OnStateChange;
                        if (onStateChange != null) {
                            onStateChange(this);
                        }
                    } else if (State != value) {
                        LogInvalidStateTransition(value);
                    }
                }
            }
        }

        /// <summary>
        /// Writes only when debug logging is on, naming the current and the refused state.
        /// </summary>
        private void LogInvalidStateTransition(ClientState state) {
            if (_Log.IsDebugEnabled) {
                _Log.Debug(String.Format("Client {0} state is currently {1}. Cannot transition to {2}.", Id, State.ToString().ToLower(), state.ToString().ToLower()));
            }
        }

        /// <summary>
        /// Taken directly from the gateway client's disconnect exception; also attached to the
        /// Unregistering and Unregistered log lines.
        /// </summary>
        public Exception UnregisterException {
            get {
                return _GatewayClient.DisconnectException;
            }
        }

        /// <summary>
        /// Relayed unchanged from the gateway client's event of the same name.
        /// </summary>
        public event Action1<HttpRequestCreatedArgs> OnHttpRequestCreated;
        
        public event Action1<HttpResponseReceivedArgs> OnHttpResponseReceived;

        /// <summary>
        /// Each shorter constructor passes null for the missing arguments, so the user, device and
        /// client IDs are generated and roles and region start unset.
        /// </summary>
        public Client(string gatewayUrl, string applicationId)
            : this(gatewayUrl, applicationId, null, null, null, null) {
        }

        public Client(string gatewayUrl, string applicationId, string userId)
            : this(gatewayUrl, applicationId, userId, null, null, null, null) {
        }

        public Client(string gatewayUrl, string applicationId, string userId, string deviceId)
            : this(gatewayUrl, applicationId, userId, deviceId, null, null, null) {
        }

        public Client(string gatewayUrl, string applicationId, string userId, string deviceId, string clientId)
            : this(gatewayUrl, applicationId, userId, deviceId, clientId, null, null) {
        }

        public Client(string gatewayUrl, string applicationId, string userId, string deviceId, string clientId, string[] roles)
            : this(gatewayUrl, applicationId, userId, deviceId, clientId, roles, null) {

        }

        /// <summary>
        /// Both the gateway URL and the application ID must be non-empty or an Exception is thrown.
        /// Every Client gets a fresh gateway client that shares _Lock, has binary disabled and
        /// allows 3 request retries. The send queue and the event subscriptions are wired to that
        /// gateway client. The subscriptions are removed again when the gateway reports
        /// Disconnected.
        /// </summary>
        public Client(string gatewayUrl, string applicationId, string userId, string deviceId, string clientId, string[] roles, string region) {

            if (String.IsNullOrEmpty(gatewayUrl)) {
                throw new Exception("Gateway URL cannot be null or empty.");
            }

            if (String.IsNullOrEmpty(applicationId)) {
                throw new Exception("Application ID cannot be null or empty.");
            }

            GatewayUrl = gatewayUrl;
            ApplicationId = applicationId;

            // Nulling clientId makes the Id assignment below always generate a value; a supplied
            // ID survives only as ExternalId.
            if (clientId != null) {
                ExternalId = clientId;
                clientId = null;
                _Log.Warn(String.Format("Client IDs are automatically generated. The provided client ID '{0}' will be moved to the ExternalId property and replaced with a generated ID.", ExternalId));
            }

            // A missing ID becomes a GUID with its dashes removed, so the 36-character form
            // becomes 32 hexadecimal characters.
            UserId = userId ?? Guid.NewGuid().ToString().Replace("-", "");
            DeviceId = deviceId ?? Guid.NewGuid().ToString().Replace("-", "");
            Id = clientId ?? Guid.NewGuid().ToString().Replace("-", "");

            // The ledger takes Id, so it can only be built after Id is assigned.
            _stateLedger = new ClientStateLedger(Id, ExternalId);

            _Roles = roles;
            _Region = region;

            _Channels = new ManagedConcurrentDictionary<string, Channel>();

            // Passing _Lock makes the gateway client's callbacks and this class's code contend on
            // one monitor.
            _GatewayClient = new MSignalling.Client(GatewayUrl, _Lock) {
                DisableBinary = true,
                RequestMaxRetries = 3
            };

            _SendQueue = new SendQueue(new SignallingSendQueueTransport(_GatewayClient));

            // These handlers tie gateway events to this client; _GatewayClient_OnStateChange
            // removes every one of them on Disconnected.
            _GatewayClient.OnServerSubscribe += _GatewayClient_OnServerSubscribe;
            _GatewayClient.OnStateChange += _GatewayClient_OnStateChange;

            _GatewayClient.OnHttpRequestCreated += _GatewayClient_OnHttpRequestCreated;
            _GatewayClient.OnHttpResponseReceived += _GatewayClient_OnHttpResponseReceived;
            _GatewayClient.OnStreamChanged += ProcessGatewayClientOnStreamChanged;
        }

        /// <summary>
        /// Compares two role arrays in order with ordinal string equality. Two nulls are equal, but
        /// null and an empty array are not. {"a","b"} against {"b","a"} returns false because
        /// position matters.
        /// </summary>
        private bool RolesAreEquivalent(string[] roles1, string[] roles2) {
            if (roles1 == null && roles2 == null) {
                return true;
            }

            if (roles1 == null || roles2 == null) {
                return false;
            }

            if (roles1.Length != roles2.Length) {
                return false;
            }

            for (int i = 0; i < roles1.Length; ++i) {
                if (roles1[i] != roles2[i]) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any exception thrown synchronously by DoUpdate, such as the roles check failing, becomes
        /// a rejection of the returned future instead of escaping to the caller.
        /// </summary>
        public Future<object> Update(ClientConfig clientConfig) {
            var promise = new Promise<object>();
            try {
                DoUpdate(clientConfig, promise);
            } catch (Exception ex) {
                promise.Reject(ex);
            }
            return promise;
        }

        /// <summary>
        /// Roles in the config must equal the current roles element by element, or the call throws.
        /// If alias, device alias and tag all match the current values, it resolves at once without
        /// sending. Otherwise the whole config is sent, and local fields change only after a
        /// non-error reply. A null field counts as a change: UserAlias null against "a" sends the
        /// update and then stores null.
        /// </summary>
        private void DoUpdate(ClientConfig config, Promise<object> promise) {
            if (!RolesAreEquivalent(config.Roles, Roles)) {
                throw new Exception("For security reasons, roles cannot be updated from the SDK. Roles can only be updated with the REST API.");
            }
            bool somethingChanged = false;
            if (config.UserAlias != UserAlias) {
                somethingChanged = true;
            }
            if (config.DeviceAlias != DeviceAlias) {
                somethingChanged = true;
            }
            if (config.Tag != Tag) {
                somethingChanged = true;
            }
            if (somethingChanged) {
                // An Error reply rejects with its raw payload as the message. A null reply falls
                // into the success branch.
                Send(Message.CreateUpdateMessage(config.ToJson())).Then((Action1<Message>)delegate (Message message) {
                    if (message != null && message.Type == MessageType.Error) {
                        promise.Reject(new Exception(message.Payload));
                    } else {

                        _UserAlias = config.UserAlias;
                        _DeviceAlias = config.DeviceAlias;
                        _Tag = config.Tag;

                        // Channels receive the full config here, unlike the one-field configs the
                        // property setters push.
                        foreach (var channel in Channels) {
                            channel.UpdateClientConfig(config);
                        }

                        promise.Resolve(null);
                    }
                }, (Action1<Exception>)delegate (Exception ex) {
                    promise.Reject(ex);
                });
            } else {
                promise.Resolve(null);
            }
        }

        /// <summary>
        /// Each server-side subscription gets a receive handler that parses its JSON data into a
        /// Message and hands it to Receive, which is where all inbound client and channel traffic
        /// enters.
        /// </summary>
        private void _GatewayClient_OnServerSubscribe(ServerSubscribeArgs args) {
            args.OnReceive = delegate (SubscribeReceiveArgs e) {
                Receive(Message.FromJson(e.DataJson));
            };
        }

        /// <summary>
        /// Maps gateway states to client states under _Lock. Connected means registration
        /// succeeded, so the client becomes Registered and sends anything queued. Disconnecting
        /// starts closing channel connections on a dispatched thread. Disconnected tears everything
        /// down.
        /// </summary>
        private void _GatewayClient_OnStateChange(MSignalling.Client client) {
            lock (_Lock) {
                if (client.State == MSignalling.ClientState.Connected) {
                    State = ClientState.Registered;
                    _SendQueue.TrySendPending();
                } else if (client.State == MSignalling.ClientState.Disconnecting) {
                    DispatchCloseAll(Channels);
                } else if (client.State == MSignalling.ClientState.Disconnected) {
                    // Passing through Unregistering first runs that state's side effects, which
                    // stop the backoff timers, before the final Unregistered.
                    if (State == ClientState.Registered || State == ClientState.Registering) {
                        State = ClientState.Unregistering;
                    }
                    State = ClientState.Unregistered;
                    DispatchCloseAll(Channels);
                    // In-flight join and leave markers and queued sends are discarded, because
                    // their requests can no longer be answered.
                    _Joining.Clear();
                    _Leaving.Clear();
                    _SendQueue.Clear();
                    // RemoveChannel calls Leave on each channel still in the map and unhooks its
                    // kick handler.
                    foreach (var channel in Channels) {
                        RemoveChannel(channel.Id);
                    }
                    // Unhooking makes this Client stop reacting to the gateway client, which it
                    // still references.
                    var gatewayClient = _GatewayClient;
                    if (gatewayClient != null) {
                        gatewayClient.OnServerSubscribe -= _GatewayClient_OnServerSubscribe;
                        gatewayClient.OnStateChange -= _GatewayClient_OnStateChange;
                        gatewayClient.OnHttpRequestCreated -= _GatewayClient_OnHttpRequestCreated;
                        gatewayClient.OnHttpResponseReceived -= _GatewayClient_OnHttpResponseReceived;
                        gatewayClient.OnStreamChanged -= ProcessGatewayClientOnStreamChanged;
                    }
                }
            }
        }

        private void _GatewayClient_OnHttpRequestCreated(HttpRequestCreatedArgs args) {
            var onHttpRequestCreated = OnHttpRequestCreated;
            if (onHttpRequestCreated != null) {
                onHttpRequestCreated(args);
            }
        }

        private void _GatewayClient_OnHttpResponseReceived(HttpResponseReceivedArgs args) {
            var onHttpResponseReceived = OnHttpResponseReceived;
            if (onHttpResponseReceived != null) {
                onHttpResponseReceived(args);
            }
        }

        [Obsolete("Use OnStreamChanged instead.")]
        public event Action1<NetworkConnectionState> OnStreamChange;

        public event Action1<NetworkConnectionState> OnStreamChanged;

        /// <summary>
        /// Raises the obsolete and the current event with the same state, obsolete first, so both
        /// kinds of subscriber keep working.
        /// </summary>
        private void ProcessGatewayClientOnStreamChanged(NetworkConnectionState state) {
            var onStreamChange = OnStreamChange;
            if (onStreamChange != null) {
                onStreamChange(state);
            }
            var onStreamChanged = OnStreamChanged;
            if (onStreamChanged != null) {
                onStreamChanged(state);
            }
        }

        /// <summary>
        /// The token must parse, and each of its channel claims needs an ID; failing either rejects
        /// without touching state. Registered resolves with null rather than the channel list.
        /// Registering or Unregistering rejects. Any other state, such as New or Unregistered,
        /// moves to Registering. The start timestamp travels with the attempt so the logged
        /// duration includes any backoff.
        /// </summary>
        public Future<Channel[]> Register(string token) {
            var promise = new Promise<Channel[]>();
            var parsedToken = Token.Parse(token);
            if (parsedToken == null) {
                promise.Reject(new Exception("Could not parse token."));
                return promise;
            }
            var tokenChannelClaims = parsedToken.ChannelClaims;
            if (tokenChannelClaims != null) {
                foreach (var tokenChannelClaim in tokenChannelClaims) {
                    if (String.IsNullOrEmpty(tokenChannelClaim.Id)) {
                        promise.Reject(new Exception("Token channel claim is missing ID."));
                        return promise;
                    }
                }
            }
            lock (_Lock) {
                if (State == ClientState.Registered) {
                    promise.Resolve(null);
                    return promise;
                }
                if (State == ClientState.Registering) {
                    promise.Reject(new Exception("Client is already registering."));
                    return promise;
                }
                if (State == ClientState.Unregistering) {
                    promise.Reject(new Exception("Client is currently unregistering."));
                    return promise;
                }
                State = ClientState.Registering;
            }
            _Log.Info(Id, String.Format("Registering to application {0} at {1}.", ApplicationId, GatewayUrl));
            TryRegister(new ClientRegistrationInfo(promise, token, ManagedStopwatch.GetTimestamp()));
            return promise;
        }

        /// <summary>
        /// Takes object so TimeoutTimer can call it back with the same ClientRegistrationInfo after
        /// a delay. State is checked again because the client may have been unregistered while
        /// waiting. A positive delay arms the timer and returns; the later call checks the limiter
        /// again before DoRegister.
        /// </summary>
        private void TryRegister(object info) {
            int backoff = 0;
            var registrationInfo = info as ClientRegistrationInfo;
            lock (_Lock) {
                if (State == ClientState.Unregistering) {
                    registrationInfo.Promise.Reject(new Exception("Client is currently unregistering."));
                    return;
                }
                if (State == ClientState.Unregistered) {
                    registrationInfo.Promise.Reject(new Exception("Client is unregistered."));
                    return;
                }
                backoff = _RegistrationRateLimiter.CheckDelay(ManagedStopwatch.GetTimestamp());
            }
            if (backoff > 0) {
                _Log.Warn(String.Format("Client {0} is delaying registering by {1} ms. Unsuccessful attempts to register occurred recently.", Id, backoff.ToString()));
                _RegistrationBackoffTimer = new TimeoutTimer(TryRegister, info);
                DelayRegistration(backoff);
                return;
            }
            DoRegister(registrationInfo.Promise, registrationInfo.Token, registrationInfo.Timestamp);
        }

        /// <summary>
        /// The timer is started from a dispatched delegate, so TryRegister returns without waiting
        /// on it.
        /// </summary>
        private void DelayRegistration(int backoff) {
            ManagedThread.Dispatch(delegate {
                _RegistrationBackoffTimer.Start(backoff);
            });
        }

        /// <summary>
        /// The register request goes out as the connect call's meta JSON, and its outcome arrives
        /// in the callbacks. Success does not set Registered here; that happens when the gateway
        /// client reports Connected. On success the token is parsed again so its roles and region
        /// replace the constructor values, and channels named in the response are created.
        /// </summary>
        private Future<Channel[]> DoRegister(Promise<Channel[]> promise, string token, long timestamp) {

            _Log.Info(Id, "Local client version is " + Build.Version + ". ");

            var thisClient = this;
            var connectArgs = new MSignalling.ConnectArgs() {
                MetaJson = Message.CreateRegisterMessage(ApplicationId, UserId, UserAlias, DeviceId, DeviceAlias, Id, Tag, Roles, Region, token).ToJson(),
                OnSuccess = delegate (MSignalling.ConnectSuccessArgs e) {
                    // Integer division truncates: if TicksPerMillisecond were 10,000, a difference
                    // of 25,500 ticks would log 2 ms.
                    var elapsed = (ManagedStopwatch.GetTimestamp() - timestamp) / Constants.TicksPerMillisecond;
                    _Log.Info(Id, String.Format("Client {0} took {1}ms to register.", Id, elapsed.ToString()));
                    lock (_Lock) {
                        // A successful connect clears the registration backoff, so the next
                        // registration after a later disconnect is not delayed.
                        _RegistrationRateLimiter.Reset();
                    }
                    try {
                        var parsedToken = Token.Parse(token);
                        if (parsedToken != null) {
                            if (parsedToken.ClientRoles != null) {
                                _Roles = parsedToken.ClientRoles;
                            }
                            // A region in the token takes over from the constructor argument only
                            // when it is non-null; otherwise the old value stays.
                            if (parsedToken.Region != null) {
                                _Region = parsedToken.Region;
                            }
                        }
                    } catch (Exception ex) {
                        _Log.Error("Could not parse register token to extract roles/region.", ex);
                    }
                    if (e.MetaJson != null) {
                        var messages = Message.FromJsonArray(e.MetaJson);
                        if (messages == null) {
                            _Log.Error(Id, "Could not parse messages in register response.");
                        } else {
                            var notifyJoinMessages = new List<Message>();
                            // Only the first message sets GatewayVersion; later messages are
                            // sorted by type only.
                            var firstEntry = false;
                            foreach (var message in messages) {
                                if (!firstEntry) {
                                    firstEntry = true;
                                    GatewayVersion = message.ApiVersion;
                                    _Log.Info(Id, "Gateway version is " + message.ApiVersion + ". ");
                                }
                                if (message.Type == MessageType.NotifyJoin) {
                                    notifyJoinMessages.Add(message);
                                } else {
                                    _Log.Warn(Id, "Unexpected message in register response: " + message.ToJson());
                                }
                            }
                            // NotifyJoin entries name channels joined as part of registration.
                            // Each creates its channel and is processed synchronously, so the
                            // channels are complete when the promise resolves.
                            foreach (var notifyJoinMessage in notifyJoinMessages) {
                                AddChannel(notifyJoinMessage.ChannelId).ProcessMessageSync(notifyJoinMessage);
                            }
                        }
                    }

                    // The lifecycle observer is told before the promise resolves with the current
                    // channel snapshot.
                    _clientLifecycleObserver.OnRegister(thisClient);
                    promise.Resolve(Channels);
                },
                OnFailure = delegate (MSignalling.ConnectFailureArgs e) {
                    _Log.Error(Id, "Could not send register message.", e.Exception);
                    // Two steps, so the Unregistering side effects run; ending in Unregistered
                    // lets Register be called again.
                    State = ClientState.Unregistering;
                    State = ClientState.Unregistered;
                    promise.Reject(e.Exception);
                }
            };

            // Each platform field becomes a connect extension only when it is non-null or nonzero;
            // a CoreCount of 0, for example, is left out. PlatformDescription goes under the key
            // "platformSDPDescription".
            var clientInfo = Info;
            if (clientInfo.Architecture != null) {
                connectArgs.SetExtensionValueJson("architecture", JsonSerializer.SerializeString(clientInfo.Architecture));
            }
            if (clientInfo.CoreCount != 0) {
                connectArgs.SetExtensionValueJson("coreCount", JsonSerializer.SerializeInteger(clientInfo.CoreCount));
            }
            if (clientInfo.MachineName != null) {
                connectArgs.SetExtensionValueJson("machineName", JsonSerializer.SerializeString(clientInfo.MachineName));
            }
            if (clientInfo.OperatingSystem != null) {
                connectArgs.SetExtensionValueJson("operatingSystem", JsonSerializer.SerializeString(clientInfo.OperatingSystem));
            }
            if (clientInfo.OperatingSystemVersion != null) {
                connectArgs.SetExtensionValueJson("operatingSystemVersion", JsonSerializer.SerializeString(clientInfo.OperatingSystemVersion));
            }
            if (clientInfo.PhysicalMemory != 0) {
                connectArgs.SetExtensionValueJson("physicalMemory", JsonSerializer.SerializeLong(clientInfo.PhysicalMemory));
            }
            if (clientInfo.SourceLanguage != null) {
                connectArgs.SetExtensionValueJson("sourceLanguage", JsonSerializer.SerializeString(clientInfo.SourceLanguage));
            }
            if (clientInfo.PlatformType != null) {
                connectArgs.SetExtensionValueJson("platformType", JsonSerializer.SerializeString(clientInfo.PlatformType));
            }
            if (clientInfo.PlatformTypeVersion != null) {
                connectArgs.SetExtensionValueJson("platformTypeVersion", JsonSerializer.SerializeString(clientInfo.PlatformTypeVersion));
            }
            if (clientInfo.PlatformDescription != null) {
                connectArgs.SetExtensionValueJson("platformSDPDescription", JsonSerializer.SerializeString(clientInfo.PlatformDescription));
            }

            _Log.Debug(Id, "Sending register request.");
            // Connect returns at once; the promise settles from OnSuccess or OnFailure.
            _GatewayClient.Connect(connectArgs);

            return promise;
        }

        /// <summary>
        /// The timestamp is taken here so the logged unregister time covers closing, queue shutdown
        /// and disconnect.
        /// </summary>
        public Future<object> Unregister() {
            var promise = new Promise<object>();
            DoUnregister(promise, ManagedStopwatch.GetTimestamp());
            return promise;
        }

        /// <summary>
        /// Unregistering or Registering rejects, and Unregistered or New resolves at once. Any
        /// other state moves to Unregistering, which stops backoff timers. The later steps start
        /// while _Lock is held, but they continue from future callbacks.
        /// </summary>
        private Future<object> DoUnregister(Promise<object> promise, long timestamp) {
            lock (_Lock) {
                if (State == ClientState.Unregistering) {
                    promise.Reject(new Exception("Client is already unregistering."));
                    return promise;
                }
                if (State == ClientState.Registering) {
                    promise.Reject(new Exception("Client is currently registering."));
                    return promise;
                }
                if (State == ClientState.Unregistered || State == ClientState.New) {
                    promise.Resolve(null);
                    return promise;
                }
                State = ClientState.Unregistering;
                _Log.Info(Id, String.Format("Unregistering from application {0}.", ApplicationId));
                // Reports are read before CloseAll runs, because DoCloseAll empties _Channels and
                // later reads would find no channels.
                var channelReports = new List<ChannelReport>();
                foreach (var channel in Channels) {
                    channelReports.Add(channel.Report);
                }
                DoUnregister(promise, timestamp, channelReports.ToArray());
            }
            return promise;
        }

        /// <summary>
        /// Disconnecting goes ahead whether closing succeeds or fails; a failure is only logged as
        /// a warning.
        /// </summary>
        private void DoUnregister(Promise<object> promise, long timestamp, ChannelReport[] channelReports) {
            CloseAll().Then(delegate (object o) {
                DoDisconnect(promise, timestamp, channelReports);
            }, delegate (Exception ex) {
                _Log.Warn("An exception was encountered while closing connections before unregistering.", ex);
                DoDisconnect(promise, timestamp, channelReports);
            });
        }

        /// <summary>
        /// The gateway disconnect starts only from the Then of the send queue's Shutdown future, so
        /// it follows that future's resolution.
        /// </summary>
        private void DoDisconnect(Promise<object> promise, long timestamp, ChannelReport[] channelReports) {
            _SendQueue.Shutdown().Then(delegate (object _) {
                DisconnectGatewayClient(promise, timestamp, channelReports);
            });
        }

        /// <summary>
        /// The unregister message carries this client's counters and the channel reports gathered
        /// earlier. OnComplete resolves the promise even when the gateway reports an exception,
        /// which is only logged. The move to Unregistered comes from the gateway's Disconnected
        /// state change.
        /// </summary>
        private void DisconnectGatewayClient(Promise<object> promise, long timestamp, ChannelReport[] channelReports) {
            _Log.Debug(Id, "Sending unregister request.");
            _GatewayClient.Disconnect(new MSignalling.DisconnectArgs() {
                MetaJson = Message.CreateUnregisterMessage(Report, channelReports).ToJson(),
                OnComplete = delegate (MSignalling.DisconnectCompleteArgs e) {
                    var elapsed = (ManagedStopwatch.GetTimestamp() - timestamp) / Constants.TicksPerMillisecond;
                    _Log.Info(Id, String.Format("Client {0} took {1}ms to unregister.", Id, elapsed.ToString()));
                    if (e.Exception != null) {
                        _Log.Error(Id, "Could not send unregister message.", e.Exception);
                    }
                    promise.Resolve(null);
                }
            });
        }

        /// <summary>
        /// The channel ID is taken from the token's channel claim.
        /// </summary>
        public Future<Channel> Join(string token) {
            return Join(null, token);
        }

        /// <summary>
        /// A channel ID given here must equal the token claim's ID. VerifyChannelJoin runs before
        /// the duplicate check, so joining a channel already in _Channels resolves with that
        /// channel. A second join of a channel that is still joining is rejected. Once the ID is in
        /// _Joining, TryJoin either sends or schedules the request.
        /// </summary>
        public Future<Channel> Join(string channelId, string token) {
            var promise = new Promise<Channel>();

            string message;
            ChannelClaim channelClaim;
            if (!ValidateJoinToken(token, out channelClaim, out message)) {
                promise.Reject(new Exception(message));
                return promise;
            }
            if (channelId != null && channelId != channelClaim.Id) {
                promise.Reject(new Exception("Token channel claim ID does not match channel ID."));
                return promise;
            }
            channelId = channelClaim.Id;

            var channelJoinInfo = new ChannelJoinInfo(promise, channelId, token, ManagedStopwatch.GetTimestamp());
            lock (_Lock) {
                if (!VerifyChannelJoin(channelJoinInfo)) {
                    return promise;
                }
                if (_Joining.Contains(channelId)) {
                    promise.Reject(new Exception("Client is already joining."));
                    return promise;
                }
                _Joining.Add(channelId);
            }
            _Log.Info(Id, String.Format("Joining channel {0}.", channelId));
            TryJoin(channelJoinInfo);
            return promise;
        }

        /// <summary>
        /// Unlike Register, which checks the token's list of claims, a join token must carry the
        /// single ChannelClaim with a non-empty ID. Both out values are assigned on every path.
        /// </summary>
        private bool ValidateJoinToken(string token, out ChannelClaim channelClaim, out string message) {
            var parsedToken = Token.Parse(token);
            if (parsedToken == null) {
                channelClaim = null;
                message = "Could not parse token.";
                return false;
            }
            channelClaim = parsedToken.ChannelClaim;
            if (channelClaim == null) {
                message = "Token is missing channel claim.";
                return false;
            }
            if (String.IsNullOrEmpty(channelClaim.Id)) {
                message = "Token channel claim is missing ID.";
                return false;
            }
            message = null;
            return true;
        }

        /// <summary>
        /// Takes object so TimeoutTimer can call it back with the same ChannelJoinInfo.
        /// VerifyChannelJoin runs again because state or membership may have changed during the
        /// delay; when it returns false it has already settled the promise.
        /// </summary>
        private void TryJoin(object info) {
            int backoff = 0;
            var joinInfo = info as ChannelJoinInfo;
            lock (_Lock) {
                if (!VerifyChannelJoin(joinInfo)) {
                    return;
                }
                RateLimiter rateLimiter = null;
                if (!_JoinRateLimiters.TryGetValue(joinInfo.ChannelId, out rateLimiter)) {
                    rateLimiter = new RateLimiter();
                }
                backoff = rateLimiter.CheckDelay(ManagedStopwatch.GetTimestamp());
            }
            if (backoff > 0) {
                _Log.Warn(String.Format("Client {0} is delaying joining channel {1} by {2} ms. Unsuccessful attempts to join on this channel occurred recently.", Id, joinInfo.ChannelId, backoff.ToString()));
                DelayJoin(joinInfo, backoff);
                return;
            }
            DoJoin(joinInfo.Promise, joinInfo.ChannelId, joinInfo.Token, joinInfo.Timestamp);
        }

        /// <summary>
        /// Runs on a dispatched thread. Any earlier timer for the channel is stopped before its
        /// replacement is stored, and storing it lets the Unregistering transition stop it.
        /// </summary>
        private void DelayJoin(ChannelJoinInfo info, int backoff) {
            ManagedThread.Dispatch(delegate {
                TimeoutTimer timer = null;
                if (_JoinBackoffTimers.TryGetValue(info.ChannelId, out timer)) {
                    if (timer != null) {
                        timer.Stop();
                    }
                }
                timer = new TimeoutTimer(TryJoin, info);
                _JoinBackoffTimers.AddOrUpdate(info.ChannelId, timer);
                timer.Start(backoff);
            });
        }

        /// <summary>
        /// Callers hold _Lock. Returning false always settles the promise: it rejects for a
        /// non-registered state or an in-progress leave, and it resolves with the existing channel
        /// when already joined. If the channel vanishes between ContainsKey and TryGetValue,
        /// checking goes on to the leaving check.
        /// </summary>
        private bool VerifyChannelJoin(ChannelJoinInfo info) {
            var promise = info.Promise;
            var channelId = info.ChannelId;
            if (State == ClientState.Registering) {
                promise.Reject(new Exception("Client is registering."));
                return false;
            }
            if (State == ClientState.Unregistering) {
                promise.Reject(new Exception("Client is unregistering."));
                return false;
            }
            if (State == ClientState.New || State == ClientState.Unregistered) {
                promise.Reject(new Exception("Client is not registered."));
                return false;
            }
            if (_Channels.ContainsKey(channelId)) {
                Channel channel = null;
                if (_Channels.TryGetValue(channelId, out channel)) {
                    promise.Resolve(channel);
                    return false;
                }
            }
            if (_Leaving.Contains(channelId)) {
                promise.Reject(new Exception("Client is currently leaving."));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends the join through the send queue. An Error reply removes the join marker and
        /// rejects, adding the payload decoded as a JSON string when present. Any other reply
        /// creates or reuses the channel, clears the marker, resets that channel's limiter if one
        /// is stored, and handles a NotifyJoin reply synchronously before buffered messages. A send
        /// failure also clears the marker.
        /// </summary>
        private Future<Channel> DoJoin(Promise<Channel> promise, string channelId, string token, long timestamp) {
            _Log.Debug(Id, "Sending join request.");
            Send(Message.CreateJoinMessage(channelId, token)).Then(delegate (Message response) {

                var elapsed = (ManagedStopwatch.GetTimestamp() - timestamp) / Constants.TicksPerMillisecond;
                _Log.Info(Id, String.Format("Client {0} took {1}ms to join {2}.", Id, elapsed.ToString(), channelId));

                if (response != null && response.Type == MessageType.Error) {
                    lock (_Lock) {
                        _Joining.Remove(channelId);
                    }
                    string payload = null;
                    if (response.Payload != null) {
                        payload = JsonSerializer.DeserializeString(response.Payload);
                    }
                    if (payload == null) {
                        promise.Reject(new Exception("Gateway declined join request."));
                    } else {
                        promise.Reject(new Exception("Gateway declined join request. " + payload));
                    }
                } else {

                    // AddChannel uses GetOrAdd, so a channel already created from the register
                    // response is reused rather than replaced.
                    var channel = AddChannel(channelId);

                    lock (_Lock) {
                        _Joining.Remove(channelId);
                        RateLimiter rateLimiter = null;
                        if (_JoinRateLimiters.TryGetValue(channelId, out rateLimiter)) {
                            rateLimiter.Reset();
                        }
                    }

                    if (response != null) {
                        if (response.Type == MessageType.NotifyJoin) {
                            channel.ProcessMessageSync(response);
                        } else {
                            _Log.Warn(Id, "Unexpected message in join response: " + response.ToJson());
                        }
                    }

                    // The channel was added before this TryRemove takes the lock.
                    // ProcessChannelMessage checks for the channel and buffers in one locked step.
                    // So a message that missed the channel is already in this list, and a later
                    // one goes straight to the channel.
                    List<Message> earlyChannelMessages = null;
                    lock (_Lock) {
                        _EarlyChannelMessages.TryRemove(channelId, out earlyChannelMessages);
                    }
                    if (earlyChannelMessages != null) {
                        foreach (var message in earlyChannelMessages) {
                            channel.ProcessMessageAsync(message);
                        }
                    }

                    promise.Resolve(channel);
                }
            }, delegate (Exception ex) {
                _Log.Error(Id, "Could not send join message.", ex);
                lock (_Lock) {
                    _Joining.Remove(channelId);
                }
                promise.Reject(ex);
            });
            return promise;
        }

        /// <summary>
        /// The timestamp taken here covers the whole leave for the duration log.
        /// </summary>
        public Future<Channel> Leave(string channelId) {
            var promise = new Promise<Channel>();
            DoLeave(promise, channelId, ManagedStopwatch.GetTimestamp());
            return promise;
        }

        /// <summary>
        /// Unregistering, unregistered or registering states reject. A channel that is not joined
        /// resolves with null after notifying the lifecycle observer. A channel already leaving or
        /// still joining is rejected. Otherwise the ID is marked as leaving before the request is
        /// sent outside the lock.
        /// </summary>
        private Future<Channel> DoLeave(Promise<Channel> promise, string channelId, long timestamp) {
            _Log.Info(Id, String.Format("Leaving channel {0}.", channelId));
            Channel channel = null;
            lock (_Lock) {
                if (State == ClientState.Unregistering) {
                    promise.Reject(new Exception("Client is unregistering."));
                    return promise;
                }
                if (State == ClientState.New || State == ClientState.Unregistered) {
                    promise.Reject(new Exception("Client is not registered."));
                    return promise;
                }
                if (State == ClientState.Registering) {
                    promise.Reject(new Exception("Client is registering."));
                    return promise;
                }
                if (!_Channels.TryGetValue(channelId, out channel)) {
                    _clientLifecycleObserver.OnLeave(this);
                    promise.Resolve(null);
                    return promise;
                }
                if (_Leaving.Contains(channelId)) {
                    promise.Reject(new Exception("Client is already leaving."));
                    return promise;
                }
                if (_Joining.Contains(channelId)) {
                    promise.Reject(new Exception("Client is currently joining."));
                    return promise;
                }
                _Leaving.Add(channelId);
            }
            DoLeaveChannel(promise, channelId, channel, timestamp);
            return promise;
        }

        /// <summary>
        /// The leave message carries the channel's report. An Error reply clears the leaving marker
        /// and rejects. Otherwise the channel is removed and its connections are closed. A non-null
        /// reply is logged as unexpected, and the promise resolves with null rather than the
        /// channel.
        /// </summary>
        private void DoLeaveChannel(Promise<Channel> promise, string channelId, Channel channel, long timestamp) {
            _Log.Debug(Id, "Sending leave request.");
            Send(Message.CreateLeaveMessage(channelId, channel.Report)).Then(delegate (Message response) {

                var elapsed = (ManagedStopwatch.GetTimestamp() - timestamp) / Constants.TicksPerMillisecond;
                _Log.Info(Id, String.Format("Client {0} took {1}ms to leave {2}.", Id, elapsed.ToString(), channelId));

                if (response != null && response.Type == MessageType.Error) {
                    lock (_Lock) {
                        _Leaving.Remove(channelId);
                    }
                    string payload = null;
                    if (response.Payload != null) {
                        payload = JsonSerializer.DeserializeString(response.Payload);
                    }
                    if (payload == null) {
                        promise.Reject(new Exception("Gateway declined leave request."));
                    } else {
                        promise.Reject(new Exception("Gateway declined leave request. " + payload));
                    }
                } else {

                    // The channel leaves the map before the leaving marker is cleared, so in
                    // between a Join sees "currently leaving" instead of a half-removed channel.
                    RemoveChannel(channelId);

                    lock (_Lock) {
                        _Leaving.Remove(channelId);
                    }
                    if (channel != null) {
                        channel.CloseAll();
                    }
                    if (response != null) {
                        _Log.Warn(Id, "Unexpected message in leave response: " + response.ToJson());
                    }

                    promise.Resolve(null);
                }
            }, delegate (Exception ex) {
                _Log.Error(Id, "Could not send leave message.", ex);
                lock (_Lock) {
                    _Leaving.Remove(channelId);
                }
                promise.Reject(ex);
            });
        }

        /// <summary>
        /// Closes the connections of every channel in the current snapshot and empties the channel
        /// map; the returned future combines all the close futures.
        /// </summary>
        public Future<object> CloseAll() {
            return DoCloseAll(Channels);
        }

        /// <summary>
        /// Used from the gateway state handler, which holds _Lock; closing is moved to a dispatched
        /// thread instead of running inside that callback.
        /// </summary>
        private void DispatchCloseAll(Channel[] channels) {
            ManagedThread.Dispatch(delegate {
                DoCloseAll(channels);
            });
        }

        /// <summary>
        /// The kick handler is removed before each channel closes, so kick events from these
        /// channels no longer reach ProcessKick. Channels are closed but not told to Leave, unlike
        /// RemoveChannel. With no channels, an empty array goes to Promise.All.
        /// </summary>
        private Future<object> DoCloseAll(Channel[] channels) {

            _Log.Debug(Id, "Closing all connections.");

            var promises = new List<Future<object>>();
            foreach (var channel in channels) {
                channel.OnKickChannel -= ProcessKick;
                promises.Add(channel.CloseAll());
            }
            _Channels.Clear();

            return Promise<object>.All<object>(promises.ToArray());
        }

        /// <summary>
        /// Returns the stored channel for the ID or creates, hooks up and stores a new one.
        /// </summary>
        private Channel AddChannel(string channelId) {
            return _Channels.GetOrAdd(channelId, CreateChannel);
        }

        /// <summary>
        /// Each channel gets the shared lock, its own connection factory and the client's current
        /// identity and config values. It also gets Send, so channel messages are stamped and
        /// queued the same way as the client's own.
        /// </summary>
        private Channel CreateChannel(string channelId) {
            var result = new Channel(_Lock, new VALMEBEX.BelneLio.ConnectionFactory(), ApplicationId, UserId, UserAlias, DeviceId, DeviceAlias, Id, Tag, Roles, channelId, Send);
            AttachChannelEvents(result);
            return result;
        }

        private void AttachChannelEvents(Channel channel) {
            channel.OnKickChannel += ProcessKick;
        }

        /// <summary>
        /// A kicked channel has its connections closed, then RemoveChannel calls Leave on it and
        /// unhooks this handler.
        /// </summary>
        private void ProcessKick(Channel channel) {
            channel.CloseAll();
            RemoveChannel(channel.Id);
        }

        /// <summary>
        /// Does nothing when the ID is not in the map; otherwise it calls Leave on the removed
        /// channel and unhooks the kick handler.
        /// </summary>
        private void RemoveChannel(string channelId) {
            Channel channel = null;
            if (_Channels.TryRemove(channelId, out channel)) {
                channel.Leave();
                channel.OnKickChannel -= ProcessKick;
            }
        }

        /// <summary>
        /// Stamps application, user, device and client IDs onto every outgoing message, including
        /// messages sent by channels. Event messages are logged at verbose level so frequent
        /// traffic stays out of debug output. Any exception becomes a rejected future, so callers'
        /// error callbacks run instead of the exception reaching them.
        /// </summary>
        private Future<Message> Send(Message message) {
            try {
                message.ApplicationId = ApplicationId;
                message.UserId = UserId;
                message.DeviceId = DeviceId;
                message.ClientId = Id;
                if (_Log.IsDebugEnabled) {
                    var logMessage = "";
                    if (message.Payload == null) {
                        logMessage = String.Format("Sending {0} message.", message.Type);
                    } else {
                        logMessage = String.Format("Sending {0} message: {1}", message.Type, message.Payload);
                    }
                    bool verbose = false;
                    if (message.Type == MessageType.Event) {
                        verbose = true;
                    }
                    if (verbose) {
                        _Log.Verbose(Id, logMessage);
                    } else {
                        _Log.Debug(Id, logMessage);
                    }
                }
                return _SendQueue.Send(message);
            } catch (Exception ex) {
                var promise = new Promise<Message>();
                promise.Reject(ex);
                return promise;
            }
        }

        /// <summary>
        /// Runs inside the gateway's receive callback. Processing exceptions, including the one for
        /// a null message, are logged and not rethrown.
        /// </summary>
        private void Receive(Message message) {
            try {
                if (_Log.IsDebugEnabled) {
                    var logMessage = "";
                    if (message.Payload == null) {
                        logMessage = String.Format("Receiving {0} message for channel {1}.", message.Type, message.ChannelId);
                    } else {
                        logMessage = String.Format("Receiving {0} message for channel {1}: {2}", message.Type, message.ChannelId, message.Payload);
                    }
                    _Log.Debug(Id, logMessage);
                }
                ProcessMessage(message);
            } catch (Exception ex) {
                _Log.Error(Id, "Could not process message.", ex);
            }
        }

        /// <summary>
        /// Any message with a channel ID goes to channel handling whatever its type. Otherwise only
        /// Update and Message types are handled, and anything else is logged as unexpected.
        /// </summary>
        private void ProcessMessage(Message message) {
            if (message == null) {
                throw new Exception("Message is null.");
            }
            if (message.ChannelId != null) {
                ProcessChannelMessage(message);
                return;
            }
            if (message.Type == MessageType.Update) {
                ProcessUpdateMessage(message);
                return;
            }
            if (message.Type == MessageType.Message) {
                ProcessMessageMessage(message);
                return;
            }
            _Log.Error(Id, "Unexpected message: " + message.ToJson());
        }

        /// <summary>
        /// Fields missing from the pushed config keep their current values. For example, a payload
        /// with only Tag "b" while UserAlias is "a" gives new info with alias "a" and tag "b".
        /// Unlike Update, roles may change here. Region is copied from the old value. Channels
        /// receive the config exactly as received, and OnRemoteUpdate fires last.
        /// </summary>
        private void ProcessUpdateMessage(Message message) {
            var newClientConfig = ClientConfig.FromJson(message.Payload);
            var oldInfo = new ClientInfo(UserId, UserAlias, DeviceId, DeviceAlias, Id, Tag, Roles, null) { Region = Region };
            var newInfo = new ClientInfo(UserId, newClientConfig.UserAlias != null ? newClientConfig.UserAlias : UserAlias, DeviceId, newClientConfig.DeviceAlias != null ? newClientConfig.DeviceAlias : DeviceAlias, Id, newClientConfig.Tag != null ? newClientConfig.Tag : Tag, newClientConfig.Roles != null ? newClientConfig.Roles : Roles, null) { Region = Region };
            _UserAlias = newInfo.UserAlias;
            _DeviceAlias = newInfo.DeviceAlias;
            _Tag = newInfo.Tag;
            _Roles = newInfo.Roles;
            _Region = newInfo.Region;
            foreach (var channel in Channels) {
                channel.UpdateClientConfig(newClientConfig);
            }
            var onRemoteUpdate = OnRemoteUpdate;
            if (onRemoteUpdate != null) {
                onRemoteUpdate(oldInfo, newInfo);
            }
        }

        /// <summary>
        /// The lookup and any buffering happen together under _Lock; this pairs with the drain in
        /// DoJoin. Delivery to a known channel happens after the lock is released, through the
        /// channel's asynchronous path.
        /// </summary>
        private void ProcessChannelMessage(Message message) {
            Channel channel = null;
            var channelId = message.ChannelId;
            lock (_Lock) {
                if (!_Channels.TryGetValue(channelId, out channel)) {
                    _EarlyChannelMessages.GetOrAdd(channelId, delegate (string key) {
                        return new List<Message>();
                    }).Add(message);
                }
            }
            if (channel != null) {
                channel.ProcessMessageAsync(message);
            }
        }

        /// <summary>
        /// Raised when an incoming text message names this client ID, with the sender's info and
        /// the decoded text.
        /// </summary>
        public event Action2<ClientInfo, string> OnMessage;

        /// <summary>
        /// Raised when the message names a device ID but no client ID.
        /// </summary>
        public event Action2<ClientInfo, string> OnDeviceMessage;

        /// <summary>
        /// Raised when the message names only a user ID.
        /// </summary>
        public event Action2<ClientInfo, string> OnUserMessage;

        /// <summary>
        /// Raised when the message names no client, device or user ID, meaning it was addressed to
        /// the application.
        /// </summary>
        public event Action2<ClientInfo, string> OnApplicationMessage;

        /// <summary>
        /// Counts calls to SendMessage, including sends that later failed.
        /// </summary>
        public long MessagesSent {
            get {
                return _MessagesSent.Value;
            }
        }

        /// <summary>
        /// Counts text messages handled by ProcessMessageMessage.
        /// </summary>
        public long MessagesReceived {
            get {
                return _MessagesReceived.Value;
            }
        }

        /// <summary>
        /// Running total of UTF-8 bytes of text messages sent.
        /// </summary>
        public long MessageBytesSent {
            get {
                return _MessageBytesSent.Value;
            }
        }

        /// <summary>
        /// Running total of UTF-8 bytes of text messages received.
        /// </summary>
        public long MessageBytesReceived {
            get {
                return _MessageBytesReceived.Value;
            }
        }

        /// <summary>
        /// A snapshot of the counters, sent in the unregister message alongside the channel
        /// reports.
        /// </summary>
        internal ClientReport Report {
            get {
                return new ClientReport() {
                    Id = Id,
                    MessagesSent = MessagesSent,
                    MessagesReceived = MessagesReceived,
                    MessageBytesSent = MessageBytesSent,
                    MessageBytesReceived = MessageBytesReceived
                };
            }
        }

        /// <summary>
        /// A null message is rejected immediately and does not touch the counters.
        /// </summary>
        public Future<object> SendMessage(string message) {
            if (message == null) {
                return PromiseBase<object>.RejectNow(new Exception("Message cannot be null."));
            }
            var promise = new Promise<object>();
            DoSendMessage(message, promise);
            return promise;
        }

        /// <summary>
        /// Counters go up before sending, so a failed send is still counted. Bytes are the UTF-8
        /// length, so "héllo" adds 6, not 5. The promise resolves with null once the send future
        /// resolves, without looking at the reply.
        /// </summary>
        private void DoSendMessage(string message, Promise<object> promise) {
            _MessagesSent.Increment();
            _MessageBytesSent.Add(Utf8.Encode(message).Length);
            Send(Message.CreateMessageMessage(message)).Then(delegate (Message msg) {
                promise.Resolve(null);
            }, delegate (Exception ex) {
                promise.Reject(ex);
            });
        }

        /// <summary>
        /// Sender details come from the message's Remote* and related fields. The payload is
        /// decoded as a JSON string before counting. The most specific target set on the message
        /// picks the event: ClientId first, then DeviceId, then UserId, then the application. A
        /// message with both DeviceId and UserId but no ClientId goes to OnDeviceMessage.
        /// </summary>
        private void ProcessMessageMessage(Message message) {
            var clientInfo = new ClientInfo(message.RemoteUserId, message.UserAlias, message.RemoteDeviceId, message.DeviceAlias, message.RemoteClientId, message.ClientTag, message.ClientRoles, message.ClientProtocol);
            var str = JsonSerializer.DeserializeString(message.Payload);
            _MessagesReceived.Increment();
            _MessageBytesReceived.Add(Utf8.Encode(str).Length);
            if (message.ClientId != null) {
                var onMessage = OnMessage;
                if (onMessage != null) {
                    onMessage(clientInfo, str);
                }
            } else if (message.DeviceId != null) {
                var onDeviceMessage = OnDeviceMessage;
                if (onDeviceMessage != null) {
                    onDeviceMessage(clientInfo, str);
                }
            } else if (message.UserId != null) {
                var onUserMessage = OnUserMessage;
                if (onUserMessage != null) {
                    onUserMessage(clientInfo, str);
                }
            } else {
                var onApplicationMessage = OnApplicationMessage;
                if (onApplicationMessage != null) {
                    onApplicationMessage(clientInfo, str);
                }
            }
        }

        /// <summary>
        /// A single logger shared by all Client instances.
        /// </summary>
        private static ILog _Log = BelneLio.Log.GetLogger(typeof(Client));
    }
}
