using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using VALMEBEX.BelneLio.Sdp;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a connection.
    /// </summary>
    public abstract class ConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel> : Dynamic, IConnection<TConnection, TStream, TAudioStream, TVideoStream, TDataStream>
        where TConnection : ConnectionBase<TConnection, TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel>
        where TStream : StreamBase
        where TAudioStream : TStream, IAudioStream
        where TVideoStream : TStream, IVideoStream
        where TDataStream : TStream, IDataStream<TDataChannel>
        where TDataChannel : IDataChannel<TDataChannel>
    {
        #region Fields

        /// <summary>
        /// The bundle policy.
        /// </summary>
        private BundlePolicy _BundlePolicy = BundlePolicy.MaxBundle;

        /// <summary>
        /// A flag that controls which video retention policy is in place.
        /// </summary>
        private VideoRetentionPolicy _VideoRetentionPolicy = VideoRetentionPolicy.DynamicRetention;

        /// <summary>
        /// Each of the three futures is settled at most once. RaiseConnected and RaiseTerminated
        /// check for Pending before settling.
        /// </summary>
        private readonly Promise<object> _Connected = new Promise<object>();

        private readonly Promise<object> _Closed = new Promise<object>();

        private readonly Promise<object> _Failed = new Promise<object>();

        private readonly IceServerCollection _IceServers = new IceServerCollection();
        private bool _UseTrickleIce = true;

        private TrickleIcePolicy _TrickleIcePolicy = TrickleIcePolicy.FullTrickle;

        /// <summary>
        /// This cache is guarded by locking the list itself, not ConnectionLock. It is drained by
        /// RaiseCachedCandidates.
        /// </summary>
        private readonly List<RemoteCandidatePromise> EarlyRemoteCandidatePromises = new List<RemoteCandidatePromise>();

        /// <summary>
        /// The lock shared by the connection.
        /// </summary>
        protected internal object ConnectionLock;

        #endregion

        private LogContext _logContext;
        /// <summary>
        /// The log context is built on first use, with only the connection ID filled in.
        /// </summary>
        protected internal LogContext LogContext
        {
            get
            {
                if(this._logContext == null)
                {
                    this._logContext = new LogContext { ConnectionId = this.Id };
                }
                return this._logContext;
            }
        }

        /// <summary>
        /// The context is cloned so that later changes by the caller do not leak in. Null resets it
        /// to an empty context. The connection ID is always reapplied.
        /// </summary>
        internal void UpdateLogContext(LogContext context)
        {
            if (context != null)
            {
                this._logContext = context.Clone();
            }
            else
            {
                this._logContext = new LogContext();
            }
            this._logContext.ConnectionId = this.Id;
        }

        /// <summary>
        /// Gets the connection instance.
        /// </summary>
        protected abstract TConnection Instance { get; }

        /// <summary>
        /// Gets the connection ID.
        /// </summary>
        public string Id { get => this._Id; }
        private readonly string _Id;

        /// <summary>
        /// The protocol used for this media connection.
        /// </summary>
        public MediaProtocol MediaProtocol { get; set; }

        /// <summary>
        /// Gets the canonical name.
        /// </summary>
        [Obsolete("Use MediaStream.LocalCanonicalName instead.")]
        public string CanonicalName => GetConnectionWideCanonicalName();

        /// <summary>
        /// This returns the local canonical name of the first audio or video stream in Streams
        /// order. It falls back to the connection ID when there is none, for example on a data-only
        /// connection.
        /// </summary>
        protected internal string GetConnectionWideCanonicalName()
        {
            foreach (TStream stream in Streams)
            {
                if (stream.Type == StreamType.Audio)
                {
                    return (stream as MediaStreamBase).LocalCanonicalName;
                }

                if (stream.Type == StreamType.Video)
                {
                    return (stream as MediaStreamBase).LocalCanonicalName;
                }
            }

            return this.Id;
        }

        /// <summary>
        /// Gets or sets the external ID. The external ID is used for transaction simplicty, as it automatically flows throughout all
        /// communication, with the application code only needing to specify it once. For situations where multiple RTC sessions
        /// are managed by a single server, the External ID can be used as an additional primary key for data storage purposes.
        /// For security-centric applications, please note that the external ID is transmitted over the network and and is not encrypted.
        /// </summary>
        public string ExternalId
        {
            get => this._ExternalId;
            // Handlers receive the connection ID and the previous value, not the new value.
            // Handler exceptions are logged and not rethrown. Only a log context that already
            // exists picks up the new external ID.
            set
            {
                var prevValue = this._ExternalId;

                if (prevValue != value)
                {
                    this._ExternalId = value;

                    var onExternalIdChange = OnExternalIdChange;
                    if (onExternalIdChange != null)
                    {
                        try
                        {
                            onExternalIdChange(this.Id, prevValue);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(this.LogContext, string.Format("Exception occurred while raising external ID change to the application code for connection {0}.", this.Id), ex);
                        }
                    }

                    var ctx = this._logContext;
                    if(ctx != null)
                    {
                        ctx.ExternalConnectionId = value;
                        this._logContext = ctx;
                    }
                }
            }
        }
        private string _ExternalId;

        /// <summary>
        /// Event raised when the external ID changes.
        /// </summary>
        public event Action2<string, string> OnExternalIdChange;

        /// <summary>
        /// Gets or sets the tie-breaker value. A statistically unique value used to help resolved any potential resource contention.
        /// </summary>
        public string TieBreaker { get; set; }

        /// <summary>
        /// Gets or sets the bundle policy. The bundle policy controls how all streams should be bundled together within the connection.
        /// If maximum bundling is specified, then all streams will use a single underlying transport from the underlying network. If
        /// balanced bundling is specified, then all audio streams will share one transport and all video streams will share another.
        /// If no bundling is specified, then streams within the connection will not share any network resources.
        /// </summary>
        public BundlePolicy BundlePolicy
        {
            get => this._BundlePolicy;
            set
            {
                // Balanced is rejected before the field changes, so a failed set leaves the
                // previous policy in place. UpdateBundlePolicy runs while ConnectionLock is held.
                lock (this.ConnectionLock)
                {
                    if (value == BundlePolicy.Balanced)
                    {
                        throw new Exception("Balanced stream bundling is currently not supported.");
                    }

                    this._BundlePolicy = value;

                    this.UpdateBundlePolicy(value);
                }
            }
        }

        /// <summary>
        /// This is a hook that does nothing by default. It is called under ConnectionLock each time
        /// BundlePolicy is set.
        /// </summary>
        protected internal virtual void UpdateBundlePolicy(BundlePolicy policy)
        {

        }

        /// <summary>
        /// Gets or sets legacy timeout mode support, which resolves a bug with this mode was disabled sending legacy timeout RTCP packets.
        /// </summary>
        public bool LegacyTimeout { get; set; }

        /// <summary>
        /// Gets or sets the ICE connection timeout, in milliseconds. The ICE connection timeout defines how long an ICE connection can be
        /// disconnected before it is considered timed out. If all remote streams are muted or send no RTP, then this value is used. If one
        /// or more remote streams are sending RTP, then this value if transmitted to the remote party for usage as the muted stream timeout.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Gets or sets the dead stream timeout, in milliseconds. Remote streams that do not send RTP within this time frame will be
        /// closed and reported to the application.
        /// </summary>
        public int DeadStreamTimeout { get; set; }

        /// <summary>
        /// Gets or sets the ICE gather policy. The ICE gather policy controls which IP addresses can be offered to the remote party for
        /// communication purposes during the offer/answer exchange.
        /// </summary>
        public IceGatherPolicy IceGatherPolicy { get; set; }

        /// <summary>
        /// Gets or sets the video retention policy. The video retention policy controls how remote video tracks are handled vis-a-vis a
        /// local MediaStream.
        /// </summary>
        public VideoRetentionPolicy VideoRetentionPolicy
        {
            get => this._VideoRetentionPolicy;
            set => this._VideoRetentionPolicy = value;
        }

        /// <summary>
        /// Gets or sets the video enabled update connection policy. The video enabled update connection policy controls what action to take when a session description
        /// (either local or remote) is about to be updated and video properties have changed on the target session description.
        /// Return value of 1 - Close the Connection and create a new one and start transmitting video.
        ///                  2 - Use Renegotiation via re-offer
        ///                  3 - Do nothing (by default)
        ///      Please note that option 1 is only meaningful for offer-answer exchange started by the local party. When offer-answer exchange is
        ///      started by the remote party new local SDP answer will be crafted with the video enabled flag equal to the current state of the
        ///      local video enabled settings and policies.
        ///      For default do nothing the old behavior will be applied.
        ///
        /// </summary>
        public Function1<int, int> VideoEnabledUpdateConnectionPolicy  { get; set; }
        /// <summary>
        /// Gets or sets the state to indicate whether the underlying media stream or the consumer data channel has been connected.
        /// </summary>
        public Future<object> Connected => _Connected;

        /// <summary>
        /// Gets or sets the state to indicate whether the underlying media stream or the consumer data channel has been closed.
        /// </summary>
        public Future<object> Closed => _Closed;

        /// <summary>
        /// Gets or sets the state to indicate whether the underlying media stream or the consumer data channel has failed.
        /// </summary>
        public Future<object> Failed => _Failed;

        public Error Error { get; set; }

        /// <summary>
        /// Gets the state flag indicating the connection is being torn-down.
        /// </summary>
        public bool IsTerminating => State == ConnectionState.Closing || State == ConnectionState.Failing;

        /// <summary>
        /// Gets the state flag indicating the connection is closed.
        /// </summary>
        public bool IsTerminated => State == ConnectionState.Closed || State == ConnectionState.Failed;

        /// <summary>
        /// Gets the state flag indicating the connection is closed.
        /// </summary>
        public bool IsTerminatingOrTerminated => IsTerminating || IsTerminated;

        #region Helper methods

        private void LogInvalidStateTransition(ConnectionState state)
        {
            // Invalid transitions are not logged for WebSockets connections.
            if (MediaProtocol != MediaProtocol.WebSockets)
            {
                Log.Debug(LogContext, string.Format("Connection {0} state is currently {1}. Cannot transition to {2}.", Id, State.ToString().ToLower(), state.ToString().ToLower()));
            }
        }

        #endregion

        #region State

        private readonly ConnectionStateMachine _StateMachine;

        /// <summary>
        /// Gets or sets the state for the connection.
        /// </summary>
        public virtual ConnectionState State => _StateMachine.State;

        internal bool SetState(ConnectionState state)
        {
            // set the state
            return SetState(state, (Error)null);
        }

        /// <summary>
        /// An error may be passed only for Failing or Failed. Failing also needs either this error
        /// or one already stored in Error. The method returns false when the state machine refuses
        /// the move. A repeat of the current state, or Closing after Closed or Failed, returns
        /// false without the invalid-transition log.
        /// </summary>
        internal virtual bool SetState(ConnectionState state, Error error)
        {
            bool isConnecting = false;

            lock (ConnectionLock)
            {
                if (state == ConnectionState.Failing && error == null && Error == null)
                {
                    throw new Exception("Transitioning to the failing state requires an error.");
                }
                if (state != ConnectionState.Failing && state != ConnectionState.Failed && error != null)
                {
                    throw new Exception("An error can only be specified when transitioning to the failing or failed state.");
                }

                if (!_StateMachine.Transition(state))
                {
                    // if this is a valid state change request, just return true because we're already in the right state
                    if (state == State || (state == ConnectionState.Closing && (State == ConnectionState.Closed || State == ConnectionState.Failed)))
                    {
                        return false;
                    }

                    LogInvalidStateTransition(state);
                    return false;
                }

                // Error is stored before any event is raised, so failure handlers and
                // RaiseTerminated can read it. A move to Failed with no error keeps the earlier
                // Error.
                if (error != null)
                {
                    this.Error = error;
                }

                var description = Id;
                var externalId = ExternalId;
                if (externalId != null)
                {
                    description = string.Format("{0} (external ID {1})", description, externalId);
                }

                // This is captured under the lock so that the replay after the lock uses the state
                // this call actually set.
                isConnecting = State == ConnectionState.Connecting;

                if (State == ConnectionState.Connecting)
                {
                    // log the time taken to transition to CONNECTING: offer/answer signalling time
                    Log.Debug(LogContext, string.Format("Connection {0} took {1}ms to initialize (offer/answer signalling).", Id, _StateMachine.LastStateMillis));
                }
                else if (State == ConnectionState.Connected)
                {
                    // log the time taken to transition to CONNECTED: connectivity checks time
                    Log.Debug(LogContext, string.Format("Connection {0} took {1}ms to connect (connectivity checks and secure key exchange).", Id, _StateMachine.LastStateMillis));
                }

                var extra = (String)null;
                if(error != null)
                {
                    extra = error.GetDescription();
                }

                if (extra == null)
                {
                    Log.Info(LogContext, string.Format("Setting connection {0} state to {1}.", description, State.ToString().ToLower()));
                }
                else
                {
                    Log.Info(LogContext, string.Format("Setting connection {0} state to {1}. Error: {2}", description, State.ToString().ToLower(), extra));
                }

                // raise the state change event
                RaiseStateChange();

                // process the state change
                ProcessStateChange();
            }

            // Cached candidates are replayed only after ConnectionLock is released, and only for
            // the transition into Connecting.
            if (isConnecting)
            {
                // raise cached candidates
                RaiseCachedCandidates();
            }

            return true;
        }

        /// <summary>
        /// The Connected, Closed and Failed futures are settled through ManagedThread.Dispatch
        /// instead of inline. OnStateChange, by contrast, runs synchronously while ConnectionLock
        /// is held. Handler exceptions are logged and not rethrown.
        /// </summary>
        private void RaiseStateChange()
        {
            // raise the event for the connection state change
            switch (State)
            {
                case ConnectionState.Connected:
                    ManagedThread.Dispatch(() =>
                    {
                        RaiseConnected();
                    });
                    break;
                case ConnectionState.Closed:
                    ManagedThread.Dispatch(() =>
                    {
                        RaiseTerminated(false);
                    });
                    break;
                case ConnectionState.Failed:
                    ManagedThread.Dispatch(() =>
                    {
                        RaiseTerminated(true);
                    });
                    break;
            }

            var onStateChange = OnStateChange;
            if (onStateChange != null)
            {
                try
                {
                    onStateChange(this.Instance);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising state change to the application code for connection {0}.", Id), ex);
                }
            }
        }

        private void RaiseConnected()
        {
            if (_Connected.State == FutureState.Pending)
            {
                _Connected.Resolve(null);
            }
        }

        /// <summary>
        /// Each future is settled only while still pending, so a Connected future that already
        /// resolved stays resolved after a later close or failure. On failure, Connected and Closed
        /// are rejected with Error.Exception and Failed resolves. On close, Connected and Failed
        /// are rejected and Closed resolves.
        /// </summary>
        private void RaiseTerminated(bool failed)
        {
            if (failed)
            {
                if (_Connected.State == FutureState.Pending)
                {
                    _Connected.Reject(this.Error.Exception);
                }
                if (_Closed.State == FutureState.Pending)
                {
                    _Closed.Reject(this.Error.Exception);
                }
                if (_Failed.State == FutureState.Pending)
                {
                    _Failed.Resolve(null);
                }
            }
            else
            {
                if (_Connected.State == FutureState.Pending)
                {
                    _Connected.Reject(new Exception("Connection closed."));
                }
                if (_Failed.State == FutureState.Pending)
                {
                    _Failed.Reject(new Exception("Connection closed."));
                }
                if (_Closed.State == FutureState.Pending)
                {
                    _Closed.Resolve(null);
                }
            }
        }


        /// <summary>
        /// Process a state change.
        /// </summary>
        protected virtual void ProcessStateChange()
        {
            // Every stream is moved to the stream state that mirrors the connection state. New has
            // no counterpart, so streams are left untouched for it.
            TStream[] streams = Streams;
            if (streams != null)
            {
                foreach (var stream in streams)
                {
                    if (State == ConnectionState.Initializing)
                    {
                        stream.SetState(StreamState.Initializing);
                    }
                    else if (State == ConnectionState.Connecting)
                    {
                        stream.SetState(StreamState.Connecting);
                    }
                    else if (State == ConnectionState.Connected)
                    {
                        stream.SetState(StreamState.Connected);
                    }
                    else if (State == ConnectionState.Closing)
                    {
                        stream.SetState(StreamState.Closing);
                    }
                    else if (State == ConnectionState.Closed)
                    {
                        stream.SetState(StreamState.Closed);
                    }
                    else if (State == ConnectionState.Failing)
                    {
                        stream.SetState(StreamState.Failing);
                    }
                    else if (State == ConnectionState.Failed)
                    {
                        stream.SetState(StreamState.Failed);
                    }
                }
            }
        }

        /// <summary>
        /// The cache is copied and cleared under its own lock, so each early candidate is replayed
        /// exactly once. The replay itself runs outside that lock. Remote candidates are replayed
        /// before the cached local candidates are sent.
        /// </summary>
        internal void RaiseCachedCandidates()
        {
            RemoteCandidatePromise[] cachedRemoteCandidatePromises;
            lock (EarlyRemoteCandidatePromises)
            {
                cachedRemoteCandidatePromises = EarlyRemoteCandidatePromises.ToArray();
                EarlyRemoteCandidatePromises.Clear();
            }
            foreach (var remoteCandidatePromise in cachedRemoteCandidatePromises)
            {
                AddRemoteCandidatePromise(remoteCandidatePromise);
            }

            DoSendCachedLocalCandidates();
        }

        /// <summary>
        /// Sends the local candidates cached before the connection started connecting.
        /// </summary>
        protected abstract void DoSendCachedLocalCandidates();

        /// <summary>
        /// Event raised when the connection state changes.
        /// </summary>
        public event Action1<TConnection> OnIceConnectionStateChange;

        /// <summary>
        /// Event raised when the gathering state changes.
        /// </summary>
        public event Action1<TConnection> OnGatheringStateChange;

        /// <summary>
        /// Event raised when a new local description is available.
        /// </summary>
        public event Action2<TConnection, SessionDescription> OnLocalDescription;

        /// <summary>
        /// Event raised when a new remote description is available.
        /// </summary>
        public event Action2<TConnection, SessionDescription> OnRemoteDescription;

        /// <summary>
        /// Event raised when a new local candidate is available.
        /// </summary>
        public event Action2<TConnection, Candidate> OnLocalCandidate;

        /// <summary>
        /// Event raised when a new remote candidate is available.
        /// </summary>
        public event Action2<TConnection, Candidate> OnRemoteCandidate;

        /// <summary>
        /// Event raised when the state changes.
        /// </summary>
        public virtual event Action1<TConnection> OnStateChange;

        /// <summary>
        /// Event raised when a new round-trip time is available, usually in response to a new RTCP receiver report.
        /// </summary>
        public event Action1<int> OnRoundTripTime;

        protected void RaiseGatheringStateChange(TConnection connection)
        {
            var onGatheringStateChange = OnGatheringStateChange;
            if (onGatheringStateChange != null)
            {
                try
                {
                    onGatheringStateChange(connection);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising gathering state change to the application code for connection {0}.", Id), ex);
                }
            }
        }

        protected void RaiseIceConnectionStateChange(TConnection connection)
        {
            var onIceConnectionStateChange = OnIceConnectionStateChange;
            if (onIceConnectionStateChange != null)
            {
                try
                {
                    onIceConnectionStateChange(connection);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising ICE connection state change to the application code for connection {0}.", Id), ex);
                }
            }
        }

        private void RaiseLocalDescription(SessionDescription localDescription)
        {
            var onLocalDescription = OnLocalDescription;
            if (onLocalDescription != null)
            {
                try
                {
                    onLocalDescription(this.Instance, localDescription);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising local description to the application code for connection {0}.", Id), ex);
                }
            }
        }

        private void RaiseRemoteDescription(SessionDescription remoteDescription)
        {
            var onRemoteDescription = OnRemoteDescription;
            if (onRemoteDescription != null)
            {
                try
                {
                    onRemoteDescription(this.Instance, remoteDescription);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising remote description to the application code for connection {0}.", Id), ex);
                }
            }
        }

        /// <summary>
        /// Candidates already marked Dispatched are not raised to the application again. They are
        /// still logged.
        /// </summary>
        protected virtual void RaiseLocalCandidate(Candidate localCandidate)
        {
            var onLocalCandidate = OnLocalCandidate;
            if (onLocalCandidate != null && !localCandidate.Dispatched)
            {
                try
                {
                    onLocalCandidate(this.Instance, localCandidate);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising local candidate to the application code for connection {0}.", Id), ex);
                }
            }

            if (localCandidate.RelayProtocol == ProtocolType.Tcp)
            {
                Log.Info(LogContext, string.Format("Local candidate for stream {0} (over TCP) for connection {2}:\n{1}", localCandidate.SdpMediaIndex, localCandidate.SdpCandidateAttribute, Id));
            }
            else if (localCandidate.RelayProtocol == ProtocolType.Tls)
            {
                Log.Info(LogContext, string.Format("Local candidate for stream {0} (over TLS) for connection {2}:\n{1}", localCandidate.SdpMediaIndex, localCandidate.SdpCandidateAttribute, Id));
            }
            else if (localCandidate.RelayProtocol == ProtocolType.Udp)
            {
                Log.Info(LogContext, string.Format("Local candidate for stream {0} (over UDP) for connection {2}:\n{1}", localCandidate.SdpMediaIndex, localCandidate.SdpCandidateAttribute, Id));
            }
            else
            {
                Log.Info(LogContext, string.Format("Local candidate for stream {0} for connection {2}:\n{1}", localCandidate.SdpMediaIndex, localCandidate.SdpCandidateAttribute, Id));
            }
        }

        private void RaiseRemoteCandidate(Candidate remoteCandidate)
        {
            var onRemoteCandidate = OnRemoteCandidate;
            if (onRemoteCandidate != null)
            {
                try
                {
                    onRemoteCandidate(this.Instance, remoteCandidate);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising remote candidate to the application code for connection {0}.", Id), ex);
                }
            }

            Log.Info(LogContext, string.Format("Remote candidate for stream {0} for connection {2}:\n{1}", remoteCandidate.SdpMediaIndex, remoteCandidate.SdpCandidateAttribute, Id));
        }

        protected void RaiseRoundTripTime(int roundTripTime)
        {
            var onRoundTripTime = OnRoundTripTime;
            if (onRoundTripTime != null)
            {
                try
                {
                    onRoundTripTime(roundTripTime);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("Exception occurred while raising round trip time to the application code for connection {0}.", Id), ex);
                }
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the connection class.
        /// </summary>
        public ConnectionBase(object sharedLock, string connectionId)
            : base()
        {
            // A null ID gets a generated one. Any other value, including an empty string, is used
            // as given.
            if (connectionId == null)
            {
                _Id = Utility.GenerateId();
            }
            else
            {
                _Id = connectionId;
            }

            // Every lock on ConnectionLock uses this object, so a null here makes those locks
            // throw. Connections that are given the same object serialize against each other.
            this.ConnectionLock = sharedLock;

            this.LegacyTimeout = true;

            this.TieBreaker = Utility.GenerateId();

            // 30 * 1000 ms is a 30 second ICE timeout, and below it 15 * 1000 ms is a 15 second
            // dead stream timeout.
            this.Timeout = 30 * 1000;

            this.DeadStreamTimeout = 15 * 1000;

            this.IceGatherPolicy = IceGatherPolicy.All;

            // Setting the policy through the property also sets UseTrickleIce to match.
            this.TrickleIcePolicy = TrickleIcePolicy.FullTrickle;

            // create the state machine
            _StateMachine = new ConnectionStateMachine();

            // Subscribing in the constructor makes this the first OnStateChange handler, ahead of
            // any added by the application.
            this.OnStateChange += ConnectionBaseOnStateChange;
        }

        /// <summary>
        /// When the state reaches Connected, the setup roles of the current local and remote
        /// descriptions are cached. UpdateRemoteDescriptionDtlsRole relies on these cached roles.
        /// The handler removes itself once the connection is Closed or Failed.
        /// </summary>
        private void ConnectionBaseOnStateChange(TConnection p)
        {
            if (State == ConnectionState.Connected)
            {
                // Store dtlsSetup from DTLS to cache to reverse the roles if ActPass needs to
                SaveDtlsSRole(LocalDescription, true);
                SaveDtlsSRole(RemoteDescription, false);

            }
            else if (State == ConnectionState.Closed || State == ConnectionState.Failed)
            {
                // remove the event now that it is closed
                this.OnStateChange -= ConnectionBaseOnStateChange;
            }
        }

        #region Ice servers

        /// <summary>
        /// Gets or sets an array of ICE servers to use for ICE gathering.
        /// </summary>
        public IceServer[] IceServers
        {
            get => _IceServers.Values;
            set => _IceServers.Replace(value);
        }

        /// <summary>
        /// Gets or sets an ICE server to use for ICE gathering.
        /// </summary>
        public IceServer IceServer
        {
            get => _IceServers.Value;
            set => _IceServers.Value = value;
        }

        /// <summary>
        /// Add an ICE server.
        /// </summary>
        /// <param name="iceServer">an ICE server.</param>
        public void AddIceServer(IceServer iceServer)
        {
            _IceServers.Add(iceServer);
        }

        /// <summary>
        /// Remove an ICE server.
        /// </summary>
        /// <param name="iceServer">an ICE server.</param>
        public void RemoveIceServer(IceServer iceServer)
        {
            _IceServers.Remove(iceServer);
        }

        /// <summary>
        /// Add an array of ICE servers.
        /// </summary>
        /// <param name="iceServers">an array of ICE servers.</param>
        public void AddIceServers(IceServer[] iceServers)
        {
            _IceServers.AddMany(iceServers);
        }

        /// <summary>
        /// Remove an array of ICE servers.
        /// </summary>
        /// <param name="iceServers">an array of ICE servers.</param>
        public void RemoveIceServers(IceServer[] iceServers)
        {
            _IceServers.RemoveMany(iceServers);
        }

        #endregion

        #region Session descriptions
        protected internal void RegisterStreamWithSessionDescriptionManager(TStream stream)
        {
            SessionDescriptionManager.AddStream(stream);
        }

        protected internal void UnregisterStreamWithSessionDescriptionManager(TStream stream)
        {
            SessionDescriptionManager.RemoveStream(stream);
        }

        internal abstract SessionDescriptionManagerBase<TStream, TAudioStream, TVideoStream, TDataStream, TDataChannel> SessionDescriptionManager { get; set; }
        #endregion

        #region Streams

        /// <summary>
        /// Gets the streams.
        /// </summary>
        public abstract TStream[] Streams { get; }

        /// <summary>
        /// Gets the audio streams.
        /// </summary>
        public abstract TAudioStream[] AudioStreams { get; }

        /// <summary>
        /// Gets the video streams.
        /// </summary>
        public abstract TVideoStream[] VideoStreams { get; }

        /// <summary>
        /// Gets the data streams.
        /// </summary>
        public abstract TDataStream[] DataStreams { get; }

        /// <summary>
        /// Gets a media matching the specified connection.
        /// </summary>
        public TStream Stream
        {
            // Returns the first stream, or the default value when Streams is null or empty. The
            // audio, video and data accessors below follow the same rule.
            get
            {
                var streams = Streams;
                if (streams == null || streams.Length == 0)
                {
                    return default(TStream);
                }
                return streams[0];
            }
        }

        /// <summary>
        /// These are true only when the matching accessor finds at least one stream of that kind.
        /// </summary>
        public bool HasAudio => this.AudioStream != null;

        public bool HasVideo => this.VideoStream != null;

        public bool HasData => this.DataStream != null;

        public TAudioStream AudioStream
        {
            get
            {
                var audioStreams = this.AudioStreams;
                if(audioStreams == null || audioStreams.Length == 0)
                {
                    return default(TAudioStream);
                }
                return audioStreams[0];
            }
        }

        public TVideoStream VideoStream
        {
            get
            {
                var videoStreams = this.VideoStreams;
                if (videoStreams == null || videoStreams.Length == 0)
                {
                    return default(TVideoStream);
                }
                return videoStreams[0];
            }
        }

        public TDataStream DataStream
        {
            get
            {
                var dataStreams = this.DataStreams;
                if (dataStreams == null || dataStreams.Length == 0)
                {
                    return default(TDataStream);
                }
                return dataStreams[0];
            }
        }

        #endregion

        #region ICE state

        public abstract IceConnectionState IceConnectionState { get; protected set; }

        public abstract IceGatheringState GatheringState { get; protected set; }

        #endregion

        #region WebRTC

        /// <summary>
        /// Information about the WebRTC peer at the far end of this connection, as parsed from the name of the WebRTC offer.
        /// </summary>
        internal WebRtcPeerInfo RemotePeerInfo
        {
            get => _remotePeerInfo;
            set => _remotePeerInfo = value;
        }

        private WebRtcPeerInfo _remotePeerInfo;

        /// <summary>
        /// Indicates whether at least one track in at least one stream supports trickle ICE.
        ///
        /// This value is undefined until an SDP offer is received.
        /// </summary>
        internal bool UseTrickleIce
        {
            get => _UseTrickleIce;
            set => _UseTrickleIce = value;
        }

        /// <summary>
        /// Gets or sets the trickle ICE policy. The trickle ice policy controls how trickle ice will be used for streaming. Having Full trickle is optimal.
        /// When other side doesn't support Full trickle then application can specify HalfTrickle or NotSupported options.
        /// </summary>
        public TrickleIcePolicy TrickleIcePolicy
        {
            // FullTrickle turns trickle ICE on, and the other policies turn it off. Under
            // HalfTrickle, DoProcessDescription later turns it back on when the peer's SDP
            // supports trickle ICE.
            get => _TrickleIcePolicy;
            set
            {
                _TrickleIcePolicy = value;

                if (value == TrickleIcePolicy.FullTrickle)
                {
                    UseTrickleIce = true;
                }
                else if (value == TrickleIcePolicy.NotSupported)
                {
                    UseTrickleIce = false;
                }
                else if (value == TrickleIcePolicy.HalfTrickle)
                {
                    UseTrickleIce = false;
                }
            }
        }

        /// <summary>
        /// Generates a request to create an SDP offer.
        ///
        /// Attempting to invoke this method while a connection is in the terminating or terminated state results in undefined behaviour.
        /// </summary>
        /// <returns>a future SDP offer.</returns>
        public Future<SessionDescription> CreateOffer()
        {
            // allocate the promise
            var asyncPromise = new Promise<SessionDescription>();

            CreateOfferWrapper(asyncPromise);

            return asyncPromise;
        }

        /// <summary>
        /// Synchronous exceptions from DoCreateOffer become rejections. The outcome is passed on
        /// through ResolveAsync and RejectAsync instead of settling the caller's promise inline.
        /// </summary>
        private void CreateOfferWrapper(Promise<SessionDescription> asyncPromise)
        {
            try
            {
                // create the promise
                var promise = new Promise<SessionDescription>();

                DoCreateOffer(promise);

                promise.Then((sd) =>
                {
                    asyncPromise.ResolveAsync(sd);
                }, (ex) =>
                {
                    asyncPromise.RejectAsync(ex);
                });
            }
            catch (Exception ex)
            {
                asyncPromise.RejectAsync(ex);
            }
        }

        protected abstract bool DoCreateOffer(Promise<SessionDescription> promise);

        /// <summary>
        /// Generates a request to create an SDP answer.
        ///
        /// Attempting to invoke this method while a connection is in the terminating or terminated state results in undefined behaviour.
        /// </summary>
        /// <returns>a future SDP answer.</returns>
        public Future<SessionDescription> CreateAnswer()
        {
            // allocate the promise
            var asyncPromise = new Promise<SessionDescription>();

            CreateAnswerWrapper(asyncPromise);

            return asyncPromise;
        }

        /// <summary>
        /// The state argument must be a LongHolder that carries the answer creation time in
        /// milliseconds.
        /// </summary>
        private void CreateAnswerLogger(long waitTime, object state)
        {
            LongHolder holder = state as LongHolder;
            Log.Info(this._logContext, "SDP Answer created in " + holder.Value + " ms. Main ThreadPool wait time: " + waitTime + " ms.");
        }

        /// <summary>
        /// Same pattern as offers: throws from DoCreateAnswer and failures of the inner promise
        /// both reject the returned future.
        /// </summary>
        private void CreateAnswerWrapper(Promise<SessionDescription> asyncPromise)
        {
            try
            {
                // create the promise
                var promise = new Promise<SessionDescription>();

                DoCreateAnswer(promise);

                promise.Then((sessionDescription) =>
                {
                    if (Log.IsDebugEnabled)
                    {
                        asyncPromise.ResolveAsync(sessionDescription);
                    }
                    else
                    {
                        asyncPromise.ResolveAsync(sessionDescription);
                    }
                }, (ex) =>
                {
                    asyncPromise.RejectAsync(ex);
                });
            }
            catch (Exception ex)
            {
                asyncPromise.RejectAsync(ex);
            }
        }

        protected abstract void DoCreateAnswer(Promise<SessionDescription> promise);

        /// <summary>
        /// Notifies the connection that remote candidates are ready to be added.
        ///
        /// Attempting to invoke this method while a connection is in the terminating or terminated state results in undefined behaviour.
        /// </summary>
        public Future<Candidate> AddRemoteCandidate(Candidate remoteCandidate)
        {
            // allocate the promise
            var remoteCandidatePromise = new RemoteCandidatePromise(remoteCandidate);

            // Candidates that arrive before the state reaches Connecting are held back, and
            // RaiseCachedCandidates replays them once SetState enters Connecting. When the
            // connection is terminating or terminated, the promise is returned without the
            // candidate being added.
            if (State == ConnectionState.New || State == ConnectionState.Initializing)
            {
                lock (EarlyRemoteCandidatePromises)
                {
                    // The state is checked again under the list lock because another thread may
                    // have moved to Connecting between the first check and the lock. Without this
                    // check, a candidate could be cached after the cache was already drained.
                    if (State == ConnectionState.New || State == ConnectionState.Initializing)
                    {
                        // we haven't called create offer/answer and set local offer/answer
                        EarlyRemoteCandidatePromises.Add(remoteCandidatePromise);
                        return remoteCandidatePromise;
                    }
                }

                // means, meanwhile others called create offer/answer and set local offer/answer
                // add this remote candidates promise
                AddRemoteCandidatePromise(remoteCandidatePromise);
            }
            else if (!IsTerminatingOrTerminated)
            {
                // if there's nothing in progress, we just add this into the remote candidates promise
                AddRemoteCandidatePromise(remoteCandidatePromise);
            }

            return remoteCandidatePromise;
        }

        /// <summary>
        /// This is a hook that does nothing by default. It runs before each remote candidate is
        /// raised and added.
        /// </summary>
        internal virtual void UpdateRemoteCandidateIndex(Candidate candidate)
        {
        }

        /// <summary>
        /// The index is updated before OnRemoteCandidate, so handlers see the updated index. Any
        /// exception here rejects the candidate's promise instead of reaching the caller.
        /// </summary>
        private void AddRemoteCandidatePromise(RemoteCandidatePromise remoteCandidatePromise)
        {
            try
            {
                Candidate remoteCandidate = remoteCandidatePromise.RemoteCandidate;

                UpdateRemoteCandidateIndex(remoteCandidate);

                RaiseRemoteCandidate(remoteCandidatePromise.RemoteCandidate);

                DoAddRemoteCandidate(remoteCandidatePromise, remoteCandidatePromise.RemoteCandidate);
            }
            catch (Exception ex)
            {
                remoteCandidatePromise.Reject(ex);
            }
        }

        protected abstract void DoAddRemoteCandidate(Promise<Candidate> promise, Candidate remoteCandidate);

        /// <summary>
        /// Gets the local description.
        ///
        /// Attempting to invoke this method after a connection leaves the new state results in undefined behaviour.
        /// </summary>
        public abstract SessionDescription LocalDescription { get; }

        /// <summary>
        /// Notifies the connection that a local description is ready.
        ///
        /// Attempting to invoke this method while a connection is in the terminating or terminated state results in undefined behaviour.
        /// </summary>
        /// <param name="localDescription">The promised session description.</param>
        /// <returns>null or an error.</returns>
        public Future<SessionDescription> SetLocalDescription(SessionDescription localDescription)
        {
            // create the promise
            var promise = new Promise<SessionDescription>();

            try
            {
                SetLocalDescriptionInternal(promise, localDescription);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            return promise;
        }

        /// <summary>
        /// The manager update and OnLocalDescription run before the terminal-state check. Handlers
        /// can therefore see a description that is then rejected because the connection is closing
        /// or closed.
        /// </summary>
        private void SetLocalDescriptionInternal(Promise<SessionDescription> promise, SessionDescription localDescription)
        {
            // validate the candidates within the media descriptions
            SessionDescriptionManager.UpdateLocalDescription(localDescription);

            RaiseLocalDescription(localDescription);

            // process down the chain
            Future<SessionDescription> cf = null;

            // The terminal-state check and the hand-off to the implementation share ConnectionLock
            // with SetState. A close cannot slip in between them.
            lock (ConnectionLock)
            {
                if (IsTerminatingOrTerminated)
                {
                    throw new Exception(string.Format("Cannot set local description: connection is {0}.", State.ToString()));
                }

                cf = DoSetLocalDescriptionInternal(localDescription);
            }

            // This continuation runs after the lock is released, and any exception in it rejects
            // the returned promise instead of escaping.
            cf.Then((ld) =>
            {
                try
                {
                    Log.Info(LogContext, string.Format("Local session description ({0}) for connection {2}:\n{1}",
                        ld.Type.ToString().ToLower(), ld.SdpMessage.ToString().Replace("\r\n", "\n"), Id));

                    // check for simulcast
                    var sessionMessage = ld.SdpMessage;
                    if (sessionMessage != null)
                    {
                        foreach (var mediaDescription in sessionMessage.MediaDescriptions)
                        {
                            // A local description that asks to receive simulcast is rejected only
                            // after the implementation has accepted it. Error is set, but the
                            // state is left as is.
                            var simulcastAttribute = mediaDescription.GetSimulcastAttribute();
                            if (simulcastAttribute != null && simulcastAttribute.ReceiveDescription != null)
                            {
                                var innerException = new Exception("Receiving simulcast streams is not supported.");
                                Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, innerException);
                                throw innerException;
                            }
                        }
                    }

                    promise.Resolve(ld);
                }
                catch (Exception ex)
                {
                    promise.Reject(ex);
                }
            }, (ex) =>
            {
                promise.Reject(ex);
            });
        }

        protected abstract void DoSetLocalDescription(Promise<SessionDescription> promise, SessionDescription localDescription);

        private Future<SessionDescription> DoSetLocalDescriptionInternal(SessionDescription localDescription)
        {
            var promise = new Promise<SessionDescription>();

            DoSetLocalDescription(promise, localDescription);

            return promise;
        }

        /// <summary>
        /// Gets the remote description.
        ///
        /// Attempting to invoke this method after a connection leaves the new state results in undefined behaviour.
        /// </summary>
        public abstract SessionDescription RemoteDescription { get; }

        /// <summary>
        /// Notifies the connection that a remote description is ready.
        ///
        /// Attempting to invoke this method while a connection is in the terminating or terminated state results in undefined behaviour.
        /// </summary>
        /// <param name="remoteDescription">The promised session description.</param>
        /// <returns>null or an error.</returns>
        public Future<SessionDescription> SetRemoteDescription(SessionDescription remoteDescription)
        {
            // create the promise
            var promise = new Promise<SessionDescription>();

            try
            {
                SetRemoteDescriptionInternal(promise, remoteDescription);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            return promise;
        }

        /// <summary>
        /// Remote descriptions that send simulcast are rejected, whether they use a simulcast
        /// attribute or an SSRC group. Rejection happens before the DTLS rewrite, the event or any
        /// state check, and sets Error without changing the connection state.
        /// </summary>
        private void SetRemoteDescriptionInternal(Promise<SessionDescription> promise, SessionDescription remoteDescription)
        {
            // check for unsupported simulcast
            var sessionMessage = remoteDescription.SdpMessage;
            if (sessionMessage != null)
            {
                foreach (var mediaDescription in sessionMessage.MediaDescriptions)
                {
                    var simulcastAttribute = mediaDescription.GetSimulcastAttribute();
                    if (simulcastAttribute != null && simulcastAttribute.SendDescription != null)
                    {
                        var innerException = new Exception("Receiving simulcast streams is not supported.");
                        Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, innerException);
                        throw innerException;
                    }
                    // The SIM SSRC group is the SSRC-based way of signalling simulcast, so it is
                    // rejected the same way as the simulcast attribute.
                    if (mediaDescription.GetSsrcGroupSsrcs("SIM") != null)
                    {
                        var innerException = new Exception("Receiving simulcast streams is not supported.");
                        Error = new Error(ErrorCode.ConnectionSimulcastNotSupported, innerException);
                        throw innerException;
                    }
                }
            }

            // This runs before RaiseRemoteDescription and before DoSetRemoteDescription, so
            // handlers and the implementation both see the rewritten setup role.
            UpdateRemoteDescriptionDtlsRole(remoteDescription);

            RaiseRemoteDescription(remoteDescription);

            // process down the chain
            Future<SessionDescription> cf = null;

            lock (ConnectionLock)
            {
                // The check runs under ConnectionLock and before RemotePeerInfo is parsed, so a
                // rejected description never replaces the peer info.
                VerifySessionIdAndVersion(remoteDescription);

                // parse the peer info out of the offer
                var sessionMessage2 = remoteDescription.SdpMessage;
                if (sessionMessage2 != null && sessionMessage2.Origin != null && sessionMessage2.Origin.Username != null)
                {
                    var username = sessionMessage2.Origin.Username;
                    RemotePeerInfo = WebRtcPeerInfo.Parse(username);
                }

                if (IsTerminatingOrTerminated)
                {
                    throw new Exception(string.Format("Cannot set remote description: connection is {0}.", State.ToString()));
                }

                cf = DoSetRemoteDescriptionInternal(remoteDescription);
            }

            cf.Then((rd) =>
            {
                Log.Info(LogContext, string.Format("Remote session description ({0}) for connection {2}:\n{1}",
                    rd.Type.ToString().ToLower(), rd.SdpMessage.ToString().Replace("\r\n", "\n"), Id));
                promise.Resolve(rd);
            }, (ex) =>
            {
                promise.Reject(ex);
            });
        }

        /// <summary>
        /// The session-level setup takes precedence over the first media section's setup. An empty
        /// string is returned when neither exists, and an empty string never equals actpass.
        /// </summary>
        private String DtlsRole(SessionDescription sessionDescription)
        {
            var roleInSdp = "";
            var sessionMessage = sessionDescription.SdpMessage;
            if (sessionMessage != null)
            {
                var setupAttribute = sessionMessage.GetSessionLevelSetupAttribute();

                if (setupAttribute == null)
                {
                    var mediaDescriptions = sessionMessage.MediaDescriptions;
                    if (mediaDescriptions.Length > 0)
                    {
                        var mediaDescription = mediaDescriptions[0];
                        setupAttribute = mediaDescription.SetupAttribute;
                    }
                }

                if (setupAttribute != null)
                {
                    roleInSdp = setupAttribute.Setup;
                }
            }

            return roleInSdp;
        }

        /// <summary>
        /// Only the first media section's setup is cached, and it is copied into a new attribute.
        /// Nothing is cached when the description, its SDP or its media sections are missing.
        /// </summary>
        private void SaveDtlsSRole(SessionDescription sessionDescription, bool isLocalDescription)
        {
            if (sessionDescription == null || sessionDescription.SdpMessage == null)
            {
                return;
            }

            var mediaDescriptions = sessionDescription.SdpMessage.MediaDescriptions;

            if (mediaDescriptions.Length >= 1)
            {
                var mediaDescription = mediaDescriptions[0];

                var setupAttribute = mediaDescription.SetupAttribute;

                if (setupAttribute != null)
                {
                    var newSetupAttribute = new SetupAttribute(setupAttribute.Setup);

                    if (isLocalDescription)
                    {
                        _LocalDTLSRole = newSetupAttribute;
                    }
                    else
                    {
                        _RemoteDTLSRole = newSetupAttribute;
                    }
                }
            }
        }

        private SetupAttribute _LocalDTLSRole;
        private SetupAttribute _RemoteDTLSRole;

        /// <summary>
        /// Rewrites the DTLS setup role of a remote answer that says actpass. This only happens
        /// after both roles were cached when the connection reached Connected. If the cached remote
        /// role was a concrete value, it is reused. If the cached remote role was also actpass, the
        /// remote side is given the opposite of the cached local role. Example: cached local
        /// passive, cached remote actpass, new answer actpass gives remote active. Any other cached
        /// local role gives remote passive. Offers are never rewritten.
        /// </summary>
        private void UpdateRemoteDescriptionDtlsRole(SessionDescription remoteDescription)
        {
            if (remoteDescription == null || remoteDescription.SdpMessage == null)
            {
                return;
            }

            // handle ActPass dtls role in the SDP
            // if needs to change role then change both the session level SetupAttribute and mediadescription level SetupAttribute attrbiutes
            if (remoteDescription.IsOffer == false && _LocalDTLSRole != null && _RemoteDTLSRole != null &&
                DtlsRole(remoteDescription) == Setup.ActPass)
            {
                var setupAttribute = _RemoteDTLSRole.Setup;

                if (setupAttribute == Setup.ActPass)
                {
                    if (_LocalDTLSRole.Setup == Setup.Passive)
                    {
                        setupAttribute = Setup.Active;
                    }
                    else
                    {
                        setupAttribute = Setup.Passive;
                    }
                }

                var remoteSessionMessage = remoteDescription.SdpMessage;

                // The session-level setup and every media section's setup are both overwritten, so
                // the result holds no leftover actpass at either level.
                remoteSessionMessage.UpdateSetupValue(setupAttribute);

                var mediaDescriptions = remoteSessionMessage.MediaDescriptions;

                foreach (var mediaDescription in mediaDescriptions)
                {
                    var newSetupAttribute = new SetupAttribute(setupAttribute);

                    mediaDescription.SetupAttribute = newSetupAttribute;
                }
            }
        }

        /// <summary>
        /// The first remote description is accepted without checks. Each later one must keep the
        /// same session ID and carry a strictly higher version. Example: with current ID 5 and
        /// version 2, an incoming version 2 or 1 throws, and version 3 passes.
        /// </summary>
        private void VerifySessionIdAndVersion(SessionDescription remoteDescription)
        {
            if (RemoteDescription != null)
            {
                long expectedSessionId = RemoteDescription.SessionId;
                long actualSessionId = remoteDescription.SessionId;
                long expectedSessionVersion = RemoteDescription.SessionVersion;
                long actualSessionVersion = remoteDescription.SessionVersion;

                if (expectedSessionId != actualSessionId)
                {
                    throw new Exception(string.Format("Received new remote description with session id {0} and session version {1}, but current remote description has id {2} and version {3}. Cannot set remote description.",
                        actualSessionId.ToString(), actualSessionVersion.ToString(), expectedSessionId.ToString(), expectedSessionVersion.ToString()));
                }
                else if (expectedSessionVersion >= actualSessionVersion)
                {
                    throw new Exception(string.Format("Received new remote description with session id {0} and session version {1}, but current remote description has id {2} and version {3}. Cannot set remote description.",
                        actualSessionId.ToString(), actualSessionVersion.ToString(), expectedSessionId.ToString(), expectedSessionVersion.ToString()));
                }
            }
        }

        private Future<SessionDescription> DoSetRemoteDescriptionInternal(SessionDescription remoteDescription)
        {
            var promise = new Promise<SessionDescription>();

            DoSetRemoteDescription(promise, remoteDescription);

            return promise;
        }

        protected abstract void DoSetRemoteDescription(Promise<SessionDescription> promise, SessionDescription remoteDescription);

        /// <summary>
        /// Gets or sets the signalling state for offer/answer exchange.
        /// </summary>
        public virtual SignallingState SignallingState
        {
            // The event fires only when the value actually changes, and it runs while
            // ConnectionLock is held.
            get => _SignallingState;
            protected set
            {
                lock (ConnectionLock)
                {
                    if (_SignallingState != value)
                    {
                        _SignallingState = value;

                        var onSignallingStateChange = OnSignallingStateChange;
                        if (onSignallingStateChange != null)
                        {
                            try
                            {
                                onSignallingStateChange(this.Instance);
                            }
                            catch (Exception ex)
                            {
                                Log.Error(LogContext, string.Format("Exception occurred while raising signalling state change to the application code for connection {0}.", Id), ex);
                            }
                        }
                    }
                }
            }
        }
        private SignallingState _SignallingState = SignallingState.New;

        /// <summary>
        /// Event raised when the signalling state changes.
        /// </summary>
        public virtual event Action1<TConnection> OnSignallingStateChange;

        /// <summary>
        /// The whole description processing runs while ConnectionLock is held.
        /// </summary>
        protected Error ProcessDescription(SessionDescription description, bool isLocalDescription)
        {
            lock (ConnectionLock)
            {
                return DoProcessDescription(description, isLocalDescription);
            }
        }

        protected virtual Error DoProcessDescription(SessionDescription description, bool isLocalDescription)
        {
            // A manager error is returned before the trickle decision, so a rejected description
            // never changes UseTrickleIce.
            var error = SessionDescriptionManager.ProcessDescription(description, isLocalDescription);
            if (error != null)
            {
                return error;
            }

            // Under HalfTrickle, every remote description decides UseTrickleIce again from its own
            // SDP.
            if (isLocalDescription == false && TrickleIcePolicy == TrickleIcePolicy.HalfTrickle)
            {
                if (description.SdpMessage.SupportsTrickleIce)
                {
                    Log.Debug(LogContext, string.Format("Peer supports Trickle-Ice. Trickle Ice will be enabled in all subsequent communications with the peer for the lifetime of connection {0}.", Id));
                    UseTrickleIce = true;
                }
                else
                {
                    UseTrickleIce = false;
                }
            }

            return null;
        }
        #endregion

        #region Opening / closing
        internal abstract void AddToWebSocketConnection(WssServiceOpenArgs openArgs);

        internal abstract void UpdateWebSocketConnection(ConnectionConfig config, Promise<object> promise);

        /// <summary>
        /// The close implementation is expected to drive SetState toward Closing and Closed, which
        /// settles the Closed future.
        /// </summary>
        public abstract bool Close();
        #endregion

        #region Stats

        public abstract Future<ConnectionStats> GetStats();

        #endregion
    }
}
