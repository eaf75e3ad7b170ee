/*
 * Base for one socket that gathers ICE candidates. It sends TURN Allocate and STUN Binding
 * requests as retrying transactions registered in a shared TransactionManager under this manager's
 * Id, and stores the candidates that result, dropping duplicates by their string key. A state
 * machine, guarded by a lock the constructor receives, moves from Gathering to Complete once no
 * transaction under the Id is active. Stop moves to Closing and asks open relayed candidates to
 * shut down; when all report Closed or Failed, Finalise closes the socket and sets Closed. Closed
 * and Failed are terminal, and subclasses supply the actual socket I/O.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Stun;
using VALMEBEX.BelneLio.Stun.Turn;

namespace VALMEBEX.BelneLio.Ice
{
    abstract class SocketManager
    {
        /// <summary>
        /// Counts requests sent per server IP address, incremented by ServerAllocate and ServerBind
        /// and cleared in Finalise. The update builds a new holder instead of mutating the old one:
        /// the first request to an address stores 1, the second replaces it with 2.
        /// </summary>
        protected internal ManagedConcurrentDictionary<string, IntegerHolder> NumberOfStunRequests = new ManagedConcurrentDictionary<string, IntegerHolder>();

		/// <summary>
		/// Backing field for State. Writing it directly skips the lock, the terminal-state checks,
		/// the cleanup and OnStateChange that the State setter applies.
		/// </summary>
		public IceGatheringState _State = IceGatheringState.New;

		/// <summary>
		/// Keyed by the candidate's ToString() value, which is how RaiseLocalCandidate and
		/// RegisterLocalPeerReflexiveCandidate detect duplicates.
		/// </summary>
		public Dictionary<String, Candidate> LocalCandidates = new Dictionary<String, Candidate>();

        /// <summary>
        /// Keyed by the TURN server's ToString() value; Stop and VerifyAllRelayedCandidatesStopped
        /// walk it to decide when closing can finish.
        /// </summary>
        protected Dictionary<string, LocalRelayedCandidate> LocalRelayedCandidates = new Dictionary<string, LocalRelayedCandidate>();


        LogContext _logContext;
        /// <summary>
        /// Created on first read and tagged with this manager's Id; the lazy creation is not done
        /// under Lock.
        /// </summary>
        protected internal LogContext LogContext
        {
            get
            {
                if (_logContext == null)
                {
                    _logContext = new LogContext
					{
						SocketManagerId = this.Id
					};
                }
                return _logContext;
            }
        }

        /// <summary>
        /// Keeps context.Clone() rather than the caller's instance, or a fresh context when null,
        /// and in both cases stamps this manager's Id onto it.
        /// </summary>
        internal void UpdateLogContext(LogContext context)
        {
            if (context != null)
            {
                _logContext = context.Clone();
            }
            else
            {
                _logContext = new LogContext();
            }
            _logContext.SocketManagerId = this.Id;
        }

        public String Id { get; private set; }
        public int LocalPreference { get; set; }

        internal abstract String LocalIpAddress { get; }
        internal abstract int LocalPort { get; }
        internal abstract long AdapterSpeed { get; }

        public abstract bool Start(GatherOptions options);
        
        protected GatherOptions GatherOptions { get; set; }

        internal IceServer Server { get; set; }

        internal Action3<Stun.Message, Candidate, TransportAddress> OnStunRequest { get; set; }
        /// <summary>
        /// Builds a TURN Allocate request for a UDP relay with no even-port reservation and the
        /// given username, adding realm and nonce only when non-empty. It then schedules the
        /// request as a retrying transaction whose SendMessageArgs carry the relay password, the
        /// raiseStun flag and the response callback.
        /// </summary>
        protected void ServerAllocate(string username,
            string password, string ipAddress, int port,
            bool raiseStun,
            string nonce, string realm,
            Action1<ScheduledItem> sendMessage, Action1<SendRequestSuccessArgs> onResponse,
            Action1<ScheduledItem> onTimeout)
        {
            NumberOfStunRequests.AddOrUpdate(ipAddress, new IntegerHolder(1), (ip, val) =>
            {
                return new IntegerHolder(val.Value + 1);
            });

            var request = new AllocateRequest();
            request.SetRequestedTransport(new RequestedTransportAttribute(RequestedTransportAttribute.UdpProtocol));
            request.SetEvenPort(new EvenPortAttribute(false));
            request.SetUsername(new UsernameAttribute(username));

            var supportsRealm = false;
            if (!String.IsNullOrEmpty(realm))
            {
                supportsRealm = true;
                request.SetRealm(new RealmAttribute(realm));
            }

            var supportsNonce = false;
            if (!String.IsNullOrEmpty(nonce))
            {
                supportsNonce = true;
                request.SetNonce(new NonceAttribute(nonce));
            }

            // Message integrity needs both realm and nonce, because the long-term key is derived
            // from username, realm and password; with either one missing the request goes out
            // without it.
            if (supportsRealm && supportsNonce) 
            {
                // 'To enable 3rd party control of authentication with Stun's long-term credential mechanism, relay client implementations should add the optional MESSAGE-
                // INTEGRITY attribute to an Allocate request even before
                // receiving a challenge error response.
                request.SetMessageIntegrity(new MessageIntegrityAttribute(Stun.Utility.CreateLongTermKey(username, realm, password)));
            }

            // An IPv6 server address makes the request ask for an IPv6 relayed address; otherwise
            // no address family attribute is set.
            if (LocalNetwork.GetAddressType(ipAddress) == AddressType.IPv6)
            {
                request.SetRequestedAddressFamily(new RequestedAddressFamilyAttribute((int)Stun.AddressFamily.IPv6));
            }

            TransportAddress address = new TransportAddress(ipAddress, port);

            var sendArgs = new SendMessageArgs(request, address)
            {
                RelayPassword = password,
                RaiseServerReflexiveCandidates = raiseStun,
                OnResponse = onResponse
            };

            // we use a base time of 0 for allocate requests because we want them to fire immediately (assuming our socket supports outbound communication)
            var item = new ScheduledItem(sendMessage, 0, 100, GatherOptions.StunRequestTimeout, ScheduledItem.Unset)
            {
                State = sendArgs,
                IntervalBackoffMultiplier = 2f,
                TimeoutCallback = onTimeout,
                RecordDetailedInvocationTimes = true // record detailed invocation times
            };
            // Registering under Id lets TransactionManager.Remove(Id) cancel every outstanding
            // request at once, and lets IsGathering see whether any remain.
            TransactionManager.AddTransaction(item, Id);
        }
        /// <summary>
        /// Same per-IP counting and scheduling as ServerAllocate, but for a plain Binding request
        /// carrying at most a nonce, without detailed invocation times and without relay password
        /// or raise flag.
        /// </summary>
        protected void ServerBind(TransportAddress address,
            string nonce, 
            Action1<ScheduledItem> sendMessage, Action1<SendRequestSuccessArgs> onResponse,
            Action1<ScheduledItem> onTimeout)
        {
            var ipAddress = address.IPAddress;
            NumberOfStunRequests.AddOrUpdate(ipAddress, new IntegerHolder(1), (ip, val) =>
            {
                return new IntegerHolder(val.Value + 1);
            });

            var request = new BindingRequest();

            if (!String.IsNullOrEmpty(nonce))
            {
                request.SetNonce(new NonceAttribute(nonce));
            }

            var sendArgs = new SendMessageArgs(request, address)
            {
                OnResponse = onResponse
            };

            // we use a base time of 0 for binding requests because we want them to fire immediately
            var item = new ScheduledItem(sendMessage, 0, 100, GatherOptions.StunRequestTimeout, ScheduledItem.Unset)
            {
                State = sendArgs,
                IntervalBackoffMultiplier = 2f,
                TimeoutCallback = onTimeout
            };
            TransactionManager.AddTransaction(item, Id);
        }
        
        abstract protected Error SendApplicationData(DataBuffer buffer, Candidate remote, TransportAddress turnRelay);

        abstract protected void CloseSocket();

        /// <summary>
        /// True once the state is Closing, Closed or Failed.
        /// </summary>
        internal bool IsTerminatingOrTerminated
        {
            get
            {
                return State == IceGatheringState.Closing || State == IceGatheringState.Closed || State == IceGatheringState.Failed ? true : false;
            }
        }
        private static readonly ILog _Log = Log.GetLogger(typeof(CandidatePair));


        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        public IceGatheringState State
        {
            get
            {
                return _State;
            }

            // Runs under Lock. Setting the current value does nothing, and once Closed or Failed
            // the state never changes. Entering Failed closes the socket, ignoring any exception,
            // notifies each candidate, cancels this manager's transactions and empties both
            // candidate maps. Entering Closing only stops each local candidate. OnStateChange then
            // fires while Lock is still held.
            protected set
            {
                lock (Lock)
                {
                    if (_State == value) return;
                    // The handler is read before the change, so it is the one registered at the
                    // moment of the transition; Stop clears it first so a New-to-Closed transition
                    // raises nothing.
                    var handler = OnStateChange;

                    if (_State == IceGatheringState.Closed || _State == IceGatheringState.Failed)
                    {
                        // can't transition FROM these two states
                        return;
                    }

                    // set what the new state will be
                    _State = value;
                    
                    if (_State == IceGatheringState.Failed)
                    {
                        try
                        {
                            CloseSocket();
                        }
                        catch (Exception) { }
                        // notify candidates they are invalid
                        foreach (var localCandidate in LocalCandidates.Values)
                        {
                            // Candidates receive the current Error property, so Error must already
                            // be set when State becomes Failed.
                            localCandidate.NotifyOfSocketError(Error);
                        }

                        // any transactions that might be running, kill off
                        if (TransactionManager != null)
                        {
                            TransactionManager.Remove(Id);
                        }
                        LocalCandidates.Clear();
                        LocalRelayedCandidates.Clear();
                    }
                    else if (_State == IceGatheringState.Closing)
                    {
                        foreach (var localCandidate in LocalCandidates.Values)
                        {
                            localCandidate.Stop();
                        }
                    }

                    if (handler != null)
                    {
                        handler(this);
                    }
                }
            }

        }
        public Error Error { get; protected set; }
        /// <summary>
        /// Supplied by the constructor. C# lock is reentrant, so Stop can set State and call
        /// Finalise while already holding it.
        /// </summary>
        protected object Lock { get; set; }
        public Action1<SocketManager> OnStateChange { get; set; }
        public Action1<SocketManager> OnAllocationMismatchException { get; set; }
        /// <summary>
        /// True while TransactionManager reports any active transaction registered under this
        /// manager's Id.
        /// </summary>
        protected bool IsGathering
        {
            get
            {
				if (TransactionManager.HasActiveTransactions(Id))
				{
					return true;
				}
                return false;
            }
        }
        internal Action3<DataBuffer, Candidate, TransportAddress> OnIncomingData { get; set; }

        /// <summary>
        /// With a relay, the payload is wrapped in a TURN Send indication whose XOR-peer-address
        /// names the real destination, and the result goes to the relay's address. Without one, the
        /// buffer and address pass through unchanged.
        /// </summary>
        protected void TurnPreProcess(DataBuffer buffer,
            TransportAddress address, TransportAddress relay,
            out DataBuffer newBuffer, out TransportAddress newAddress)
        {
            if (relay != null)
            {
                // the relay is set, which means we actually need to send this over a SendIndication

                var request = new SendIndication();
                // The XOR encoding takes the indication's own transaction id, so the attribute
                // must be built from this request rather than reused.
                request.SetXorPeerAddress(new XorPeerAddressAttribute(address.IPAddress, address.Port, request.TransactionId));
                request.SetData(new DataAttribute(buffer));

                // The buffer is sized to exactly the encoded message length before the indication
                // is written into it.
                newBuffer = DataBuffer.Allocate(request.GetLength());
                request.WriteTo(newBuffer);
                newAddress = relay;
            }
            else
            {
                // there is no relay, just send it normally
                newBuffer = buffer;
                newAddress = address;
            }
        }

        /// <summary>
        /// Drops one finished transaction. If that was the last active one and the state is still
        /// Gathering, gathering becomes Complete; any other state is left alone.
        /// </summary>
        protected void RemoveTransaction(ScheduledItem item)
        {
            TransactionManager.Remove(item, Id);
            lock (Lock)
            {
                // here, remember, we don't want to change gathering state if we are closing, failed, or muted
                if (!IsGathering && State == IceGatheringState.Gathering)
                {
                    State = IceGatheringState.Complete;
                }
            }
        }

        protected TransactionManager TransactionManager;

        /// <summary>
        /// Same as the full constructor with no log context.
        /// </summary>
        protected SocketManager(object lockObject, TransactionManager manager) : this(lockObject, manager, null)
        {
        }

        /// <summary>
        /// Id is generated before UpdateLogContext because that method stamps Id onto the context.
        /// A null manager throws after Id and Lock have already been set.
        /// </summary>
        protected SocketManager(object lockObject, TransactionManager manager, LogContext context)
        {
            Id = Utility.GenerateId();
            Lock = lockObject;
            if (manager == null)
            {
                throw new Exception("Transaction manager cannot be null.");
            }
            this.TransactionManager = manager;
            // The hash comes from a new Guid, so it is fixed per instance and does not depend on
            // any mutable state.
            _hashCode = Guid.NewGuid().GetHashCode();
            this.UpdateLogContext(context);
        }

        public ProtocolType Protocol { get; set; }

        int _hashCode;

        public override int GetHashCode()
        {
            return _hashCode;
        }

        public Action1<Candidate> OnLocalCandidate { get; set; }

        /// <summary>
        /// Returns the candidate already registered under the same key if there is one, and raises
        /// nothing in that case. Otherwise it stores the new candidate and raises OnLocalCandidate
        /// outside the lock.
        /// </summary>
        internal Candidate RegisterLocalPeerReflexiveCandidate(LocalReflexiveCandidate candidate)
        {
            Candidate existingCandidate = null;
            lock (Lock)
            {
                var key = candidate.ToString();
                if (!LocalCandidates.TryGetValue(key, out existingCandidate))
                {
                    LocalCandidates[key] = candidate;
                }
            }
            if (existingCandidate == null)
            {
                var handler = OnLocalCandidate;
                if (handler != null)
                {
                    handler(candidate);
                }
                return candidate;
            }
            else
            {
                return existingCandidate;
            }
        }

        /// <summary>
        /// Duplicates, judged by string key, are dropped; a duplicate relayed candidate also has
        /// its relay transactions stopped with false, so it does not keep running. A new candidate
        /// is registered, relayed ones are also indexed by TURN server, and OnLocalCandidate fires
        /// after the lock is released.
        /// </summary>
        protected void RaiseLocalCandidate(Candidate localCandidate)
        {
            var str = localCandidate.ToString();
            Action1<Candidate> handler;
            lock (Lock)
            {
                if (LocalCandidates.ContainsKey(str))
                {
                    if (localCandidate.Type == CandidateType.Relayed)
                    {
                        // if we get here, we have the same candidate, so we want to immediately close the duplicate one we've just created (if we don't, it'll stay forever)
                        ((LocalRelayedCandidate)localCandidate).StopRelayTransactions(false);
                    }
                    return;
                }

                // register the local candidate
                LocalCandidates[localCandidate.ToString()] = localCandidate;

                if (localCandidate.Type == CandidateType.Relayed)
                {
                    var relayedCandidate = (LocalRelayedCandidate)localCandidate;
                    var key = relayedCandidate.TurnServer.ToString();

                    // Dictionary.Add throws ArgumentException when another relayed candidate is
                    // already stored under the same server key.
                    LocalRelayedCandidates.Add(key, relayedCandidate);
                }
            }

            handler = OnLocalCandidate;
            if (handler != null)
            {
                handler(localCandidate);
            }
        }

        /// <summary>
        /// Returns true when closing has begun, is already under way, or finished immediately from
        /// New. Returns false when the manager was already Closed or Failed. From any other state
        /// it enters Closing and stops open relays with true. If none were open it finalises at
        /// once; otherwise finalisation waits for ProcessRelayedCandidateStateChanged.
        /// </summary>
        public bool Stop()
        {
            lock (Lock)
            {
                Log.Debug(LogContext, $"Closing socket manager {Id}.");

                if (State == IceGatheringState.Closing)
                {
                    Log.Debug(LogContext, $"Socket manager {Id} is already closing.");
                    return true;
                }

                if (State == IceGatheringState.Closed || State == IceGatheringState.Failed)
                {
                    string stateStr = State == IceGatheringState.Closed ? "closed" : "failed";
                    Log.Debug(LogContext, $"Socket manager {Id} is already {stateStr}.");
                    return false;
                }

                // Nothing has been sent yet, so all callbacks are cleared and the state jumps
                // straight to Closed. This path does not call CloseSocket or Finalise.
                if (State == IceGatheringState.New)
                {
                    // clear this out
                    OnLocalCandidate = null;
                    OnStateChange = null;
                    OnIncomingData = null;
                    OnAllocationMismatchException = null;

                    // early stop the gathering when we hadn't even contacted the server
                    State = IceGatheringState.Closed;
                    Log.Debug(LogContext, $"Closed socket manager {Id}.");
                    return true;
                }

                State = IceGatheringState.Closing;

                // Only relayed candidates reporting Open are told to shut down; the others are
                // left as they are.
                var relaysToShutDown = new List<LocalRelayedCandidate>();
                foreach (var relayedCandidate in LocalRelayedCandidates.Values)
                {
                    // here either we have a creating server, but no server ip yet, or we have an open relayed candidate
                    if (relayedCandidate.Open)
                    {
                        relaysToShutDown.Add(relayedCandidate);
                    }
                }

				if (relaysToShutDown.Count == 1)
				{
					Log.Debug(LogContext, $"Will shut down 1 relay candidate while shutting down socket manager {Id}.");
				}
				else if (relaysToShutDown.Count > 1)
				{
					Log.Debug(LogContext, $"Will shut down {relaysToShutDown.Count.ToString()} relay candidates while shutting down socket manager {Id}.");
				}

				foreach(var relayedCandidate in relaysToShutDown)
                {
					relayedCandidate.StopRelayTransactions(true);
				}
				// With no open relay there will be no Closed or Failed report to trigger
				// finalisation later, so it happens now.
				if (relaysToShutDown.Count == 0)
				{
					Finalise();
				}

				return true;
            }
        }

        /// <summary>
        /// Finalises only when every relayed candidate is Closed or Failed, which includes the case
        /// of an empty map.
        /// </summary>
        protected void VerifyAllRelayedCandidatesStopped()
        {
            lock (Lock)
            {
                bool finalise = true;
                foreach (var relayedCandidate in LocalRelayedCandidates.Values)
                {
                    if ((relayedCandidate.RelayState != LocalRelayedCandidateState.Closed &&
                        relayedCandidate.RelayState != LocalRelayedCandidateState.Failed))
                    {
                        finalise = false;
                    }
                }
                if (finalise)
                {
                    Finalise();
                }
            }
        }

        /// <summary>
        /// Acts only while Closing and only on a Closed or Failed report, then checks whether all
        /// relays have finished.
        /// </summary>
        protected void ProcessRelayedCandidateStateChanged(LocalRelayedCandidateState candidateState)
        {
            lock (Lock)
            {
                if (State == IceGatheringState.Closing)
                {
                    // here, we're closing, and we're wondering if we can do finalisation yet
                    if (candidateState == LocalRelayedCandidateState.Closed || candidateState == LocalRelayedCandidateState.Failed)
                    {
                        VerifyAllRelayedCandidatesStopped();
                    }
                }
            }
        }


        /// <summary>
        /// Cancels this manager's transactions and empties both candidate maps. Unless the state is
        /// already Closed, it then closes the socket, clears the request counters and sets Closed.
        /// If CloseSocket throws, the exception is only logged, the counters are kept and the state
        /// stays Closing.
        /// </summary>
        private void Finalise()
        {
            lock (Lock)
            {
                if (TransactionManager != null)
                {
                    TransactionManager.Remove(Id);
                }
                LocalCandidates.Clear();
                LocalRelayedCandidates.Clear();
                if (State == IceGatheringState.Closed)
                {
                    Log.Debug(LogContext, $"Socket manager {Id} is already closed while finalising. This is OK.");
                }
                else
                {
                    try
                    {
                        CloseSocket();
                        NumberOfStunRequests.Clear();
                        State = IceGatheringState.Closed;
                        Log.Debug(LogContext, $"Closed socket manager {Id}.");
					}
                    catch (System.Exception ex)
                    {
                        Log.Debug(LogContext, $"Closed socket manager {Id}. {ex.Message}");
                    }
                }
            }
        }
    }
}
