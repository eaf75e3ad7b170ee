/*
 * Runs ICE for one media component (RTP or RTCP) of a connection. Local candidates from a Gatherer
 * and signalled remote candidates are paired and checked with STUN binding requests, and the
 * highest-priority nominated valid pair becomes the active pair that carries application data.
 * Gatherer events (new local candidates, incoming STUN requests, application data) and
 * CandidatePair callbacks (STUN responses, state changes) feed back into this class. Most shared
 * state is guarded by one lock object supplied by the owner and shared with the lists, pairs and
 * any RTCP sibling. Start must run before checks, data or keep-alives flow; Stop tears down
 * timers, lists and subscriptions, and once the state is Closed, Start can run again. With UseIce
 * false, checks are bypassed: one signalled remote candidate is paired with the gatherer's default
 * local candidate and used directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.BelneLio.Stun;
using VALMEBEX.BelneLio.Stun.Ice;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>    
    ///    Implementation of the ICE protocol as described in RFC 
    ///    5245: http://tools.ietf.org/html/rfc5245. Implements
    ///    the interface defined by the W3C Standards for WebRTC
    ///    http://www.w3.org/TR/webrtc/#biblio-webrtc-ice
    /// </summary>
    class Transport : global::VALMEBEX.BelneLio.Transport
    {
        static readonly ILog _log = Log.GetLogger(typeof(Transport));

        /// <summary>
        /// Built lazily on first read and stamped with this transport's Id, so log lines can be
        /// tied to this transport; UpdateLogContext replaces it wholesale.
        /// </summary>
        protected internal LogContext LogContext
        {
            get {
                if(_logContext == null)
                {
                    _logContext = new LogContext(){
                        IceTransportId = Id,
                    };
                }

                return _logContext;
            }
        }

        /// <summary>
        /// Works on the result of Clone() rather than on the supplied context, so stamping
        /// IceTransportId below touches only this transport's copy. A null argument yields a fresh
        /// context. Id must already be set when this runs, which is why the constructor generates
        /// Id first.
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
            _logContext.IceTransportId = Id;
        }

        private LogContext _logContext;

        /// <summary>
        /// Generated once in the constructor. Stop passes it to the transaction manager, and stats
        /// and info reports tag candidate pairs with it.
        /// </summary>
        public string Id
        {
            get;
            private set;
        }

        public Component Component
        {
            get { return _Component; }
        }
        private Component _Component;

        public Gatherer Gatherer
        {
            get { return _Gatherer; }
        }
        private Gatherer _Gatherer;

        public IceParameters RemoteParameters
        {
            get { return _RemoteParameters; }
        }
        private IceParameters _RemoteParameters;

        /// <summary>
        /// Remote candidates from signalling plus peer-reflexive ones learned from incoming STUN
        /// requests. The list is built on the shared lock.
        /// </summary>
        private readonly CandidateSynchronizedList _RemoteCandidates;
        private TransactionManager _TransactionManager;
        /// <summary>
        /// Compared against the value carried in a peer's ICE-CONTROLLING or ICE-CONTROLLED
        /// attribute when resolving role conflicts, and sent in our own 487 responses.
        /// </summary>
        private long _TieBreaker;
        /// <summary>
        /// Pairs waiting for, or undergoing, connectivity checks, including relayed pairs parked
        /// until their relay permissions arrive. Role changes are pushed into these pairs.
        /// </summary>
        private readonly CheckList _CheckList;
        /// <summary>
        /// Pairs whose checks succeeded. Nomination, keep-alives and the ActiveOnly stop policy all
        /// work from this list rather than the check list.
        /// </summary>
        private readonly ValidList _ValidList;
        /// <summary>
        /// Supplied by the owner, not created here. It is shared with the check list, valid list,
        /// remote candidate list, every CandidatePair built here, and any RTCP transport from
        /// CreateRtcpTransport, so all of them serialize on the same monitor.
        /// </summary>
        private readonly object _Lock;
        private readonly string _ConnectionId;

        /// <summary>
        /// The setter acts only when the role really changes. It then writes the new role into
        /// every pair in the check list, so later checks carry the matching ICE-CONTROLLING or
        /// ICE-CONTROLLED attribute. Pairs already in the valid list but not in the check list are
        /// not touched here.
        /// </summary>
        public IceRole Role
        {
            get
            {
                lock (_Lock)
                {
                    return _Role;
                }
            }
            private set
            {
                lock (_Lock)
                {
                    if (value != _Role)
                    {
                        _Role = value;
                        foreach (var candidatePair in _CheckList.CandidatePairs)
                        {
                            candidatePair.LocalRole = _Role;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Default before Start. Start overwrites it with the role it is given, and VerifyIceRole
        /// or a 487 response can flip it during checks.
        /// </summary>
        private IceRole _Role = IceRole.Controlling;

        public Candidate[] RemoteCandidates
        {
            get { return _RemoteCandidates.Values; }
        }

        /// <summary>
        /// NextTransportSequenceNumber increments this on every read, so each read consumes one
        /// number.
        /// </summary>
        private readonly AtomicInteger _TransportSequenceNumber = new AtomicInteger();
        private readonly AtomicLong BytesSent = new AtomicLong();
        private readonly AtomicLong BytesReceived = new AtomicLong();

        /// <summary>
        /// Shared by the check timer, the keep-alive timer, the dead-stream timer and the delayed
        /// stop of non-active pairs.
        /// </summary>
        private readonly IScheduler _Scheduler;
        /// <summary>
        /// Drives CheckCandidatePair, which checks one waiting pair per tick. It is suspended when
        /// the check list has no waiting pair and resumed when a pair turns Waiting. Stop nulls it,
        /// and Start recreates it.
        /// </summary>
        private ScheduledItem _CandidatePairCheckSI;

        public override int NextTransportSequenceNumber
        {
            get
            {
                return _TransportSequenceNumber.Increment();
            }
        }

        internal TransportOptions Options
        {
            get;
            set;
        }

        private readonly List<Candidate> _LocalCandidates = new List<Candidate>();
        private readonly ManagedConcurrentDictionary<String, List<LocalReflexiveCandidate>> _RelatedLocalReflexiveCandidates = new ManagedConcurrentDictionary<String, List<LocalReflexiveCandidate>>();
        private readonly Dictionary<string, CandidatePair> _CandidatePairCache = new Dictionary<string, CandidatePair>();

        /// <summary>
        /// Returns -1 when there is no active pair. Otherwise it reads the value from the active
        /// pair, captured once so a concurrent change cannot null it between the check and the
        /// read.
        /// </summary>
        public int LastRoundTripTime
        {
            get
            {
                var activeCandidatePair = ActiveCandidatePair;

                return activeCandidatePair != null ? activeCandidatePair.LastRoundTripTime : -1;
            }
        }

        public int SmoothedRoundTripTime
        {
            get
            {
                var activeCandidatePair = ActiveCandidatePair;
                return activeCandidatePair != null ? activeCandidatePair.SmoothedRoundTripTime : -1;
            }
        }

        /// <summary>
        /// Meaningful only when the active pair's local side is a relayed candidate, since the
        /// value comes from the relay server exchange. Host or reflexive routes, and the no-pair
        /// case, report -1.
        /// </summary>
        public int LastRelayServerRoundTripTime
        {
            get
            {
                var activeCandidatePair = ActiveCandidatePair;

                if (activeCandidatePair != null && activeCandidatePair.Local.Type == CandidateType.Relayed)
                {
                    return ((LocalRelayedCandidate)activeCandidatePair.Local).LastRelayServerRoundTripTime;
                }
                else
                {
                    return -1;
                }
            }
        }

        public int SmoothedRelayServerRoundTripTime
        {
            get
            {
                var activeCandidatePair = ActiveCandidatePair;

                if (activeCandidatePair != null && activeCandidatePair.Local.Type == CandidateType.Relayed)
                {
                    return ((LocalRelayedCandidate)activeCandidatePair.Local).SmoothedRelayServerRoundTripTime;
                }
                else
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// The base transport's round-trip time is the smoothed value, so it is also -1 without an
        /// active pair.
        /// </summary>
        public override int RoundTripTime
        {
            get
            {
                return SmoothedRoundTripTime;
            }
        }

        /// <summary>
        /// Starts as New. It changes only through the State setter, except that Start writes New
        /// directly over Closed, bypassing the setter's filter and event.
        /// </summary>
        TransportState _State = TransportState.New;

        internal CandidatePair ActiveCandidatePair
        {
            get { return _ActiveCandidatePair; }
            // Routes through DoSetActiveCandidatePair and discards its result, so a pair rejected
            // as closed or failed is ignored silently.
            private set { DoSetActiveCandidatePair(value); }
        }
        private CandidatePair _ActiveCandidatePair;

        /// <summary>
        /// Returns false only when ICE is in use and the candidate pair, or its relayed local
        /// candidate, is closed, closing or failed. Every other path returns true, even when the
        /// pair equals the current one and nothing changes. Passing null clears the pair and moves
        /// the state to Disconnected, which arms the dead-stream timer. Setting a different
        /// non-null pair moves Checking or Disconnected to Connected. The change event fires only
        /// for a non-null pair.
        /// </summary>
        private bool DoSetActiveCandidatePair(CandidatePair value)
        {
            // Read once so that the ledger calls below use the same instance even if the property
            // is reassigned meanwhile.
            var stateLedger = StateLedger;

            var wasChanged = false;
            var oldValue = _ActiveCandidatePair;
            var newValue = value;

            lock (_Lock)
            {
                if (value == null)
                {
                    if (_ActiveCandidatePair != null)
                    {
                        _ActiveCandidatePair = null;
                        State = TransportState.Disconnected;
                        if (stateLedger != null)
                        {
                            stateLedger.RecordActiveCandidatePairUnset();
                        }
                    }
                }
                else
                {
                    // assuming we're keeping it, so stop the stop timer
                    var stopCandidatePairSI = value.StopCandidatePair;
                    if (stopCandidatePairSI != null)
                    {
                        _Scheduler.Remove(stopCandidatePairSI);
                        // Clearing the reference matters: StopNonActivePair schedules a delayed
                        // stop only while StopCandidatePair is null, so the pair can be scheduled
                        // again if it is later demoted.
                        value.StopCandidatePair = null;
                    }

                    // These validity checks run only in ICE mode. In bypass mode the pair was
                    // built by BypassConnectivityChecks and is accepted as is.
                    if (UseIce)
                    {
                        if(value.State == CandidatePairState.Closed || value.State == CandidatePairState.Failed)
                        {
                            return false;
                        }
                        if(value.Local.Type == CandidateType.Relayed)
                        {
                            var localRelayed = (LocalRelayedCandidate)value.Local;
                            if(localRelayed.RelayState == LocalRelayedCandidateState.Closed
                                || localRelayed.RelayState == LocalRelayedCandidateState.Closing
                                || localRelayed.RelayState == LocalRelayedCandidateState.Failed)
                            {
                                return false;
                            }
                        }
                    }

                    // True when there is no current pair or the new one differs by Equals. An
                    // equal pair falls through with wasChanged false, so no log, ledger entry or
                    // event is produced.
                    if (_ActiveCandidatePair != null && !_ActiveCandidatePair.Equals(value) || _ActiveCandidatePair == null)
                    {
                        _ActiveCandidatePair = value;
                        wasChanged = true;

                        string checkUpdatedCandidateSignallingReport = "";

                        // _updatedCandidates holds ids of peer-reflexive remote candidates whose
                        // signalled details arrived later (see AddRemoteCandidate). For example,
                        // if only the old pair's remote id is in that list, the log line gets "
                        // Previous active pair involves a remote candidate whose priority was
                        // updated via signalling."
                        if (newValue != null && oldValue != null)
                        {
                            bool isOldCandidateUpdated = false;
                            bool isNewCandidateUpdated = false;
                            foreach (var candidateId in _updatedCandidates)
                            {
                                if (newValue.Remote.Id == candidateId)
                                    isNewCandidateUpdated = true;
                                if (oldValue.Remote.Id == candidateId)
                                    isOldCandidateUpdated = true;
                            }
                            string newActivePairAnnotation = "";
                            if (isOldCandidateUpdated && isNewCandidateUpdated)
                                newActivePairAnnotation = " New and previous";
                            else if (isOldCandidateUpdated)
                                newActivePairAnnotation = " Previous";
                            else if (isNewCandidateUpdated)
                                newActivePairAnnotation = " New";
                            if (isNewCandidateUpdated || isOldCandidateUpdated)
                                checkUpdatedCandidateSignallingReport = newActivePairAnnotation + " active pair involves a remote candidate whose priority was updated via signalling. This is normal.";
                        }

                        _log.Info(this.LogContext, 
                            String.Format("Setting new active candidate pair for ICE transport {1}: {0}. {2}", 
                                _ActiveCandidatePair.ToString(), Id, checkUpdatedCandidateSignallingReport));

                        // Connected is only entered from Checking or Disconnected. The State
                        // setter would also reject Connected without an active pair, but here one
                        // has just been set.
                        if (State == TransportState.Checking || State == TransportState.Disconnected)
                        {
                            State = TransportState.Connected;
                        }
                    }
                }

                // The ledger entry and OnActiveCandidatePairChange both run while _Lock is held,
                // so handlers run under the transport lock.
                if (wasChanged)
                {
                    if (stateLedger != null)
                    {
                        stateLedger.RecordActiveCandidatePairSet();
                    }
                    var onActiveCandidatePairChange = OnActiveCandidatePairChange;
                    if (onActiveCandidatePairChange != null)
                    {
                        onActiveCandidatePairChange(this, value);
                    }
                }

                // Runs on every call that gets past the rejection checks, including an unchanged
                // pair or a cleared one. With no active pair and the ActiveOnly policy, every
                // valid pair is stopped at once.
                StopNonActivePairs();
            }

            return true;
        }

        /// <summary>
        /// Copies the pair cache under the lock and calls each pair afterwards, so pairs added or
        /// removed during verification cannot break the enumeration.
        /// </summary>
        internal void VerifyConnectivity()
        {
            var candidatePairs = new List<CandidatePair>();
            lock (_Lock)
            {
                candidatePairs.AddRange(_CandidatePairCache.Values);
            }
            foreach (var candidatePair in candidatePairs)
            {
                candidatePair.VerifyConnectivity();
            }
        }

        /// <summary>
        /// Holds base candidates only. AddLocalCandidate swaps a server-reflexive candidate for its
        /// host base and files the reflexive one in _RelatedLocalReflexiveCandidates instead. The
        /// array is a copy taken under the lock.
        /// </summary>
        public Candidate[] LocalCandidates
        {
            get
            {
                lock (_Lock)
                {
                    return _LocalCandidates.ToArray();
                }
            }
        }

        /// <summary>
        /// Raised from DoSetActiveCandidatePair with _Lock held, and only when a non-null pair
        /// replaces a different pair or none. Clearing the pair does not raise it.
        /// </summary>
        public event Action2<Transport, CandidatePair> OnActiveCandidatePairChange;

        /// <summary>
        /// Raised from ProcessIncomingApplicationData for data received in the Checking, Connected
        /// or Disconnected states.
        /// </summary>
        public override event Action1<DataBuffer> OnReceive;

        /// <summary>    
        ///    Constructor.
        /// </summary>
        public Transport(object lockObject, string connectionId, IScheduler scheduler, TransportOptions options) : this(lockObject, connectionId, scheduler, options, null)
        {
        }
        /// <summary>    
        ///    Constructor.
        /// </summary>
        public Transport(object lockObject, string connectionId, IScheduler scheduler, TransportOptions options, LogContext context)
        {
            // Id has to exist before UpdateLogContext, because that call stamps the Id into the
            // context.
            Id = Utility.GenerateId();
            UpdateLogContext(context);
            // Created before the lock and lists are assigned, but it is not added to the scheduler
            // until Start. It starts suspended while UseIce holds its default true, and
            // ProcessCandidatePairStateChange unsuspends it once a pair becomes Waiting.
            _CandidatePairCheckSI = new ScheduledItem(CheckCandidatePair, 0, 20, ScheduledItem.Unset, ScheduledItem.Unset)
            {
                Suspended = UseIce
            };
            _Lock = lockObject;
            _ConnectionId = connectionId;
            _CheckList = new CheckList(_Lock);
            _ValidList = new ValidList(_Lock);
            _RemoteCandidates = new CandidateSynchronizedList(lockObject);
            _Scheduler = scheduler;
            _Component = Component.Rtp;
            _Gatherer = null;
            _RemoteParameters = null;
            // Must follow the _CheckList assignment, because the Role setter enumerates the check
            // list. Since _Role already defaults to Controlling, this assignment changes nothing
            // here.
            Role = IceRole.Controlling;
            _ActiveCandidatePair = null;
            Options = options;
        }

        /// <summary>    
        ///    Creates a secondary transport for transmitting RTCP data.
        /// </summary>
        public Transport CreateRtcpTransport()
        {
            lock (_Lock)
            {
                if (_RtcpTransport != null || State == TransportState.Closed || _Component == Component.Rtcp)
                {
                    return null;
                }
                else
                {
                    _RtcpTransport = new Transport(_Lock, _ConnectionId, _Scheduler, Options, LogContext)
                    {
                        _Component = Component.Rtcp,
                        IcePolicy = IcePolicy,
                        UseIce = UseIce,
                        ActiveIceKeepAliveEnabled = ActiveIceKeepAliveEnabled,
                    };
                    return _RtcpTransport;
                }
            }
        }

        /// <summary>
        /// Only drops the reference, which also lets CreateRtcpTransport build a new one. The RTCP
        /// transport is not stopped here, so whoever holds it must call its Stop.
        /// </summary>
        public void RemoveRtcpTransport()
        {
            lock (_Lock)
            {
                _RtcpTransport = null;
            }
        }
        private Transport _RtcpTransport;

        /// <summary>
        /// Optional; every use below null-checks it. It records active-pair set and unset events
        /// and discoveries of peer-reflexive remote candidates.
        /// </summary>
        public ConnectionStateLedger StateLedger
        {
            get;
            set;
        }

        /// <summary>
        /// Set to true, if this transport is being managed by a Connection who's users expresses that they are closing down.
        /// The behaviour represented by this flag should NOT cause the relay route of this IceTransport to be closed down.
        /// (When ClosingDown is false for a Transport subject to connection-level cleanup procedure, the physical
        /// UDP connection is to remain unaffected after this transport is closed down).  Another way of saying this
        /// is that, ClosingDown should be set to false, if this transport was dysfunctional when it went to failure, and
        /// therefore unrecoverable (would have caused the connection to close down anyways).  But if this transport failed
        /// in the normal course of store and forwarding of an application data, then the transport, as it maybe shared,
        /// should be left running in the interest of not interuppting the other operating parties of the connection
        /// or connection of which the transport is a part.
        /// </summary>
        public bool ClosingShouldNotTriggerGlobalNonGracefulShutdown
        {
            get;
            set;
        }

        /// <summary>
        /// NOTE: We must listen to this notification when any lock(IceTransport)
        ///       are held. Such calls should not cause a deadlock.
        /// </summary>
        public event Action1<Transport> OnStateChange;

        public override bool IsClosed
        {
            get
            {
                return State == TransportState.Closed;
            }
        }

        /// <summary>
        /// The setter filters transitions under _Lock. Nothing replaces Closed, and Connected is
        /// dropped while no active pair exists. Accepted changes update the timestamp and raise
        /// OnStateChange while the lock is still held. Disconnected arms a dead-stream timer;
        /// Failed empties and logs the pair cache; Closed empties the cache.
        /// </summary>
        public TransportState State
        {
            get
            {
                return _State;
            }
            private set
            {
                lock (_Lock)
                {
                    if (_State != value)
                    {
                        // filter out the following:
                        //   1. we're closed, so do not overwrite with a Disconnect, Fail or Connect
                        //   2. we claim we're connected, but we really don't have an active pair
                        //
                        var ignoreStateChange = false;
                        var scheduler = _Scheduler;

                        // Closed is final as far as this setter goes; only Start's direct write to
                        // _State leaves it.
                        if (_State == TransportState.Closed)
                        {
                            ignoreStateChange = true;
                        }
                        else if (value == TransportState.Connected)
                        {
                            // Any request for Connected cancels a pending dead-stream timer, even
                            // when the transition itself is then ignored for lack of an active
                            // pair.
                            if (scheduler != null && _TransitionToFailedStateSI != null)
                            {
                                scheduler.Remove(_TransitionToFailedStateSI);
                                _TransitionToFailedStateSI.Reset();
                            }
                            if (_ActiveCandidatePair == null)
                            {
                                ignoreStateChange = true;
                            }
                        }
                        else if (value == TransportState.Closed || value == TransportState.Failed)
                        {
                            if (scheduler != null && _TransitionToFailedStateSI != null)
                            {
                                scheduler.Remove(_TransitionToFailedStateSI);
                                _TransitionToFailedStateSI.Reset();
                            }
                        }

                        if (!ignoreStateChange)
                        {
                            if (_log.IsDebugEnabled)
                            {
                                if (_State == TransportState.Checking && value == TransportState.Connected)
                                {
                                    // Elapsed time since the last accepted state change, converted
                                    // from stopwatch ticks to milliseconds with integer division.
                                    var candidateDurationMilliseconds = (int)((ManagedStopwatch.GetTimestamp() - _LastStateChangeSystemTimestamp) / Constants.TicksPerMillisecond);
                                    _log.Debug(LogContext, String.Format("ICE transport {0} took {1}ms to find a successful candidate pair for connection {2}.", Id, candidateDurationMilliseconds.ToString(), _ConnectionId));
                                }
                                if (_State == TransportState.Failed && Error != null)
                                {
                                    _log.Debug(LogContext, String.Format("Setting ICE transport {0} state to {1} for connection {2}. ({3})", Id, value.ToString().ToLower(), _ConnectionId, Error.Code.ToString()), Error.Exception);
                                }
                                else
                                {
                                    _log.Debug(LogContext, String.Format("Setting ICE transport {0} state to {1} for connection {2}.", Id, value.ToString().ToLower(), _ConnectionId));
                                }
                            }

                            // The timestamp is taken after the state is stored, so the next
                            // transition measures from this point.
                            _State = value;
                            _LastStateChangeSystemTimestamp = ManagedStopwatch.GetTimestamp();

                            // OnStateChange runs synchronously with _Lock held, which is why its
                            // documentation warns listeners about locking.
                            RaiseStateChange();

                            // Only one dead-stream timer is kept: any pending one is removed
                            // before a new one is added. The timeout is clamped to zero when
                            // Options is null or DeadStreamTimeout is negative; for example, a
                            // timeout of -5 becomes 0.
                            if (value == TransportState.Disconnected)
                            {
                                if (scheduler != null)
                                {
                                    if (_TransitionToFailedStateSI != null)
                                    {
                                        scheduler.Remove(_TransitionToFailedStateSI);
                                    }
                                    var deadStreamTimeout = Options == null ? 0 : (Options.DeadStreamTimeout < 0 ? 0 : Options.DeadStreamTimeout);
                                    _TransitionToFailedStateSI = new ScheduledItem(TransitionToFailedStateOnDeadStreamTimeout, deadStreamTimeout, deadStreamTimeout, ScheduledItem.Unset, 1);
                                    scheduler.Add(_TransitionToFailedStateSI);
                                }
                            }
                            else if (value == TransportState.Failed)
                            {
                                // The cache is emptied whether or not it held pairs, so STUN
                                // responses for these pair ids are discarded by
                                // DoProcessStunResponse afterwards. The logged JSON looks like
                                // {"info": ..., "candidatePairs": {pairId: {"candidate pair": ...,
                                // "state": ...}}}. It is built at every Failed transition and then
                                // passed to Debug.
                                var candidatePairs = new List<CandidatePair>();
                                lock (_Lock)
                                {
                                    candidatePairs.AddRange(_CandidatePairCache.Values);
                                    _CandidatePairCache.Clear();
                                    if (candidatePairs.Count > 0)
                                    {
                                        var candidatePairLogSections = new Dictionary<String, String>();
                                        candidatePairLogSections["info"] = JsonSerializer.SerializeString("State of connectivity checks on candidate pairs");
                                        var candidatePairLogBody = new Dictionary<String, String>();
                                        foreach (var curCandidatePair in candidatePairs)
                                        {
                                            candidatePairLogBody[curCandidatePair.Id] = 
                                                JsonSerializer.SerializeObject(
                                                    curCandidatePair, 
                                                    (candidatePair, jsonObject) =>
                                                    {
                                                        jsonObject["candidate pair"] = JsonSerializer.SerializeString(candidatePair.ToString());
                                                        jsonObject["state"] = JsonSerializer.SerializeString(candidatePair.State.ToString());
                                                    });
                                        }
                                        candidatePairLogSections["candidatePairs"] = 
                                            JsonSerializer.SerializeObject<Dictionary<String, String>>(
                                                candidatePairLogBody, 
                                                (dict, jsonObject) =>
                                                {
                                                    foreach (var curKey in dict.Keys)
                                                    {
                                                        jsonObject[curKey] = dict[curKey];
                                                    }
                                                });
                                        var candidatePairLogSerialized = 
                                            JsonSerializer.SerializeObject<Dictionary<String, String>>(
                                                candidatePairLogSections, 
                                                (dict, jsonObject) =>
                                                {
                                                    foreach (var curKey in dict.Keys)
                                                    {
                                                        jsonObject[curKey] = dict[curKey];
                                                    }
                                                });
                                        _log.Debug(LogContext, candidatePairLogSerialized);
                                    }
                                    else
                                    {
                                        _log.Debug(LogContext, String.Format("ICE transport {0}: Connectivity checks could not be conducted - there were no candidate pairs.", Id));
                                    }
                                }
                            }
                            else if (value == TransportState.Closed)
                            {
                                // Emptying the cache makes late STUN responses for old pairs fail
                                // the cache lookup in DoProcessStunResponse and be discarded.
                                lock (_Lock)
                                {
                                    _CandidatePairCache.Clear();
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Set when the state becomes Disconnected. Connected, Failed, Closed and Stop remove and
        /// reset it.
        /// </summary>
        private ScheduledItem _TransitionToFailedStateSI;
        private long _LastStateChangeSystemTimestamp;
        /// <summary>
        /// Set by Stop and cleared by Start. While it is set, ProcessNominatedPair will not install
        /// a new active pair, although it can still clear one.
        /// </summary>
        private bool _closing;

        /// <summary>
        /// Fires once after the dead-stream timeout. It removes its own item first, then acts only
        /// if the state is still Disconnected; a recovery to Connected in the meantime makes it a
        /// no-op. Error is assigned before State, so OnStateChange listeners for Failed can already
        /// read ConnectionDeadStream.
        /// </summary>
        private void TransitionToFailedStateOnDeadStreamTimeout(ScheduledItem item)
        {
            if (_Scheduler != null)
            {
                _Scheduler.Remove(item);
            }
            lock (_Lock)
            {
                if (State == TransportState.Disconnected)
                {
                    this.Error = new VALMEBEX.BelneLio.Error(ErrorCode.ConnectionDeadStream, new Exception("Dead stream detected."));
                    State = TransportState.Failed;
                }
            }
        }

        /// <summary>
        /// Written on dead-stream failure and when Send's active pair throws. Send stores the
        /// exception here instead of rethrowing it.
        /// </summary>
        public VALMEBEX.BelneLio.Error Error
        {
            get;
            private set;
        }

        /// <summary>
        /// When true, Start schedules periodic keep-alives over valid pairs. When false,
        /// ProcessStunRequest answers checks on nominated succeeded pairs with passive keep-alives
        /// instead. Start reads this only once, when deciding whether to schedule.
        /// </summary>
        private bool _ActiveIceKeepAliveEnabled = true;

        internal bool ActiveIceKeepAliveEnabled
        {
            get
            {
                return _ActiveIceKeepAliveEnabled;
            }
            set
            {
                _ActiveIceKeepAliveEnabled = value;
            }
        }

        /// <summary>
        /// Accepts only New or Closed states and returns false otherwise, so a Failed transport
        /// cannot be restarted directly. A closed gatherer throws, while a component mismatch only
        /// logs and returns false. The order matters: the gatherer and remote parameters are stored
        /// before local candidates are replayed, because pairing reads Gatherer.LocalParameters and
        /// RemoteParameters.
        /// </summary>
        public bool Start(Gatherer gatherer, IceParameters remoteParameters, IceRole role, long tieBreaker)
        {
            lock (_Lock)
            {
                if(State != TransportState.New && State != TransportState.Closed)
                {
                    return false;
                }

                if (gatherer.State == IceGatheringState.Closed)
                {
                    throw new Exception("Cannot start ICE transport: supplied gatherer is in an invalid state.");
                }

                if (gatherer.Component != this.Component)
                {
                    _log.Error(LogContext, "Components do not match.");
                    return false;
                }

                // Stop nulls the check timer, so a restart has to build it again before it is
                // added to the scheduler.
                if (_CandidatePairCheckSI == null)
                {
                    _CandidatePairCheckSI = new ScheduledItem(CheckCandidatePair, 0, 20, ScheduledItem.Unset, ScheduledItem.Unset)
                    {
                        Suspended = UseIce
                    };
                }
                // Written directly because the State setter ignores any change away from Closed.
                // No OnStateChange is raised for this step.
                if (_State == TransportState.Closed)
                {
                    _State = TransportState.New;
                }
                _closing = false;

                _Scheduler.Add(_CandidatePairCheckSI);

                // Pairs created from here on use the gatherer's transaction manager, so it must be
                // set before any candidate is replayed below.
                _TransactionManager = gatherer.TransactionManager;

                // The setter raises OnStateChange while the lock is held, before the gatherer
                // fields are assigned.
                State = TransportState.Checking;

                _Gatherer = gatherer;
                _RemoteParameters = remoteParameters;
                Role = role;
                _TieBreaker = tieBreaker;

                // Removing before adding keeps a single subscription when the same gatherer is
                // used again after a restart.
                _Gatherer.OnLocalCandidate -= ProcessLocalCandidate;
                _Gatherer.OnLocalCandidate += ProcessLocalCandidate;

                _Gatherer.OnIncomingApplicationData -= ProcessIncomingApplicationData;
                _Gatherer.OnIncomingApplicationData += ProcessIncomingApplicationData;

                // A plain assignment, so this transport replaces any STUN request handler already
                // set on the gatherer.
                _Gatherer.OnStunRequest = ProcessStunRequest;

                // Replays candidates the gatherer found before Start. Later ones arrive through
                // ProcessLocalCandidate. Remote candidates signalled before Start are paired here,
                // because AddRemoteCandidate paired them with an empty local list.
                foreach (var localCandidate in _Gatherer.LocalCandidates)
                {
                    AddLocalCandidate(localCandidate);
                }

                // start keep-alives
                if (UseIce && ActiveIceKeepAliveEnabled)
                {
                    _KeepAliveActive = true;
                    _KeepAliveScheduledItem = CreateKeepAliveScheduledItem();
                    _Scheduler.Add(_KeepAliveScheduledItem);
                }

                // in the case when we don't use Ice we just send stuff over a candidate pair
                // which we have already identified beforehand to be our single default local candidate
                // and a single remote candidate which we got signalled medially
                if (!UseIce && ActiveCandidatePair == null && SingleRemoteCandidateForIceBypass != null)
                {
                    var localCandidate = gatherer.DefaultLocalCandidate;
                    if (localCandidate != null)
                    {
                        var pair = new CandidatePair(_Lock, localCandidate, _SingleRemoteCandidateForIceBypass, Gatherer.LocalParameters, RemoteParameters, Role, _TieBreaker, Component, _TransactionManager, UseIce, LogContext)
                        {
                            OnStunResponse = ProcessStunResponse,
                            OnStateChange = ProcessCandidatePairStateChange
                        };
                        AddCandidatePairToCache(pair);
                        pair.BypassConnectivityChecks();
                        if (localCandidate.Type == CandidateType.Relayed)
                        {
                            pair.OnOriginalRelayPermissionsObtained = ProcessGotOriginalRelayPermissionsNonIceCP;
                            pair.StartPermissionRequests();
                        }
                        else
                        {
                            DoSetActiveCandidatePair(pair);
                        }
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Callback for a bypass-mode relayed pair once its initial relay permissions are obtained;
        /// it makes that pair active.
        /// </summary>
        private void ProcessGotOriginalRelayPermissionsNonIceCP(CandidatePair pair)
        {
            DoSetActiveCandidatePair(pair);
        }

        /// <summary>
        /// Checks the state once without the lock for a cheap early exit, then again under the lock
        /// because the state can change in between. It drives both the transport state and
        /// active-pair re-selection from each pair's transitions. Connected requests made here are
        /// still dropped by the State setter while no active pair exists.
        /// </summary>
        private void ProcessCandidatePairStateChange(CandidatePair pair)
        {
            if(State == TransportState.New || State == TransportState.Closed)
            {
                return;
            }

            lock (_Lock)
            {
                if (State == TransportState.New || State == TransportState.Closed || pair == null)
                {
                    return;
                }

                switch (pair.State)
                {
                    case CandidatePairState.Succeeded:
                        // In bypass mode the active pair was already chosen when the single pair
                        // was built, so only ICE mode re-runs nomination.
                        if (UseIce)
                        {
                            UpdateActivePair();
                        }
                        if ((State == TransportState.Checking || State == TransportState.Disconnected) && ActiveCandidatePair != null)
                        {
                            State = TransportState.Connected;
                        }
                        break;
                    case CandidatePairState.InProgress:
                        // A pair starting its check does not demote the transport: if any pair has
                        // already succeeded, the state is held at Connected.
                        if (_CheckList.AtLeastOneCandidatePairSucceeded)
                        {
                            State = TransportState.Connected;
                        }
                        else
                        {
                            State = TransportState.Checking;
                        }
                        break;
                    case CandidatePairState.Failed:
                        // could affect connectivity of the active pair, so need to adjust for that (find a new active pair if needed)
                        if (ActiveCandidatePair == pair)
                        {
                            UpdateActivePair();
                        }

                        // if this candidate pair failed to gather enough data to consider that successful connectivity checks were made,
                        // then we are back to the Disconnected state (perhaps to transition to the Failed State when the grace
                        // period is over)
                        if (_CheckList.ConnectivityChecksCompletedAndNoneSucceeded)
                        {
                            State = TransportState.Disconnected;
                        }
                        break;
                    // In bypass mode, losing connectivity on the active pair re-runs selection
                    // only for the RTP component. Without an active pair, selection re-runs for
                    // either component.
                    case CandidatePairState.ConnectivityLost:
                        // if the candidate pair who's state changed to ConnectivityLost is the active candidate pair, then
                        // it will likely be the case someother pair will be made to be the active pair, see UpdateActivePair()
                        var activePair = ActiveCandidatePair;
                        if (activePair == null || (pair.Equals(activePair) && (UseIce || this.Component == Component.Rtp)))
                        {
                            UpdateActivePair();
                        }
                        break;
                    case CandidatePairState.Closed:
                        // check list probably already cleared out
                        UpdateActivePair();

                        if (_CheckList.ConnectivityChecksCompletedAndNoneSucceeded)
                        {
                            State = TransportState.Failed;
                        }
                        break;
                    // In bypass mode Waiting is ignored entirely. In ICE mode the check timer is
                    // woken so CheckCandidatePair picks the pair up on its next tick.
                    case CandidatePairState.Waiting:
                        if (UseIce)
                        {
                            var candidateTimer = _CandidatePairCheckSI;
                            if (candidateTimer != null)
                            {
                                candidateTimer.Suspended = false;
                            }

                            if (_CheckList.AtLeastOneCandidatePairSucceeded)
                            {
                                State = TransportState.Connected;
                            }
                            else
                            {
                                State = TransportState.Checking;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// _closing is set before the state test, so even a call that returns false, on an already
        /// Closed transport, blocks ProcessNominatedPair from installing a pair. Keep-alive, check
        /// and dead-stream timers are removed and nulled, candidate and pair lists are cleared, and
        /// the gatherer subscriptions are dropped. The RTCP reference is released but that
        /// transport is not stopped here.
        /// </summary>
        public bool Stop()
        {
            lock (_Lock)
            {
                _closing = true;
                if (
                    State != TransportState.New
                    && State != TransportState.Checking
                    && State != TransportState.Failed
                    && State != TransportState.Connected
                    && State != TransportState.Disconnected
                    )
                {
                    return false;
                }

                RemoveRtcpTransport();

                if (_TransactionManager != null)
                {
                    // Passes this transport's Id to the transaction manager it borrowed from the
                    // gatherer.
                    _TransactionManager.Remove(Id);
                }

                // Cleared before the item is removed, so a keep-alive tick already queued finds
                // the flag false and sends nothing.
                _KeepAliveActive = false;
                _Scheduler.Remove(_KeepAliveScheduledItem);
                _Scheduler.Remove(_CandidatePairCheckSI);
                _Scheduler.Remove(_TransitionToFailedStateSI);
                if(_TransitionToFailedStateSI != null)
                {
                    _TransitionToFailedStateSI.Reset();
                }

                var candidatePairCheckSI = _CandidatePairCheckSI;
                if (candidatePairCheckSI != null)
                {
                    candidatePairCheckSI.Reset();
                }
                if (_TransitionToFailedStateSI != null)
                {
                    _TransitionToFailedStateSI.Reset();
                }
                // Start rebuilds the check timer and, when enabled, the keep-alive item. The
                // dead-stream item is recreated on the next Disconnected transition.
                _KeepAliveScheduledItem = null;
                _CandidatePairCheckSI = null;
                _TransitionToFailedStateSI = null;

                // The pair cache is not cleared here: the Closed transition below clears it, and
                // an earlier Failed transition already emptied it.
                _RelatedLocalReflexiveCandidates.Clear();
                _LocalCandidates.Clear();
                _RemoteCandidates.Clear();
                _ValidList.Clear();
                _CheckList.Clear();

                // This happens if the the error was already assigned so we don't want
                // to override that back to close with a more generic closed error
                if(State != TransportState.Failed)
                {
                    State = TransportState.Closed;
                }

                // Only the two events are detached; OnStunRequest stays assigned, and
                // ProcessStunRequest returns early once Gatherer is null.
                var gatherer = _Gatherer;
                if (gatherer != null)
                {
                    gatherer.OnIncomingApplicationData -= ProcessIncomingApplicationData;
                    gatherer.OnLocalCandidate -= ProcessLocalCandidate;
                    _Gatherer = null;
                }

                _RemoteParameters = null;

                return true;
            }
        }

        /// <summary>
        /// The valid list is searched first, so a pair that has already succeeded wins over its
        /// check-list entry.
        /// </summary>
        private CandidatePair FindMatchingCandidatePairInLists(Candidate local, Candidate remote)
        {
            return _ValidList.FindMatchingCandidatePair(local, remote) ?? _CheckList.FindMatchingCandidatePair(local, remote);
        }

        /// <summary>
        /// Collects pairs that share the remote candidate and whose local side is a reflexive
        /// candidate based on the given local candidate, optionally putting the direct pair first.
        /// For example, a host H with server-reflexive S and peer-reflexive P recorded against it,
        /// and remote R, gives whichever of (H,R), (S,R) and (P,R) exist in either list. Incoming
        /// data, which arrives on the host socket, can then be credited to every route it may have
        /// taken.
        /// </summary>
        private List<CandidatePair> FindRelatedCandidatePairs(Candidate localCandidate, Candidate remoteCandidate, bool includePrimary)
        {
            var relatedCandidatePairs = new List<CandidatePair>();
            List<LocalReflexiveCandidate> localReflexiveCandidates = null;
            CandidatePair matchingPair = null;

            if (includePrimary)
            {
                matchingPair = FindMatchingCandidatePairInLists(localCandidate, remoteCandidate);
                if (matchingPair != null)
                {
                    relatedCandidatePairs.Add(matchingPair);
                }
            }

            if (_RelatedLocalReflexiveCandidates.TryGetValue(localCandidate.Id, out localReflexiveCandidates))
            {
                foreach (var localReflexiveCandidate in localReflexiveCandidates)
                {
                    matchingPair = FindMatchingCandidatePairInLists(localReflexiveCandidate, remoteCandidate);
                    if (matchingPair != null)
                    {
                        relatedCandidatePairs.Add(matchingPair);
                    }
                }
            }

            return relatedCandidatePairs;
        }

        /// <summary>
        /// Data is accepted only in Checking, Connected or Disconnected. It is credited to every
        /// related pair, and the last of those becomes the temporary send route that Send uses
        /// before an active pair exists. In bypass mode, data from an unknown address is credited
        /// to the active pair. Bytes are counted even when no pair matched. Data in New is dropped,
        /// though it can still be recorded; data in Failed or Closed is dropped without a record.
        /// </summary>
        private void ProcessIncomingApplicationData(DataBuffer data, Candidate localCandidate, TransportAddress remoteAddress)
        {
            var dispatched = false;

            if (State == TransportState.Connected || State == TransportState.Disconnected || State == TransportState.Checking)
            {
                dispatched = true;

                var remoteCandidate = FindMatchingRemoteCandidate(remoteAddress.IPAddress, remoteAddress.Port);
                if (remoteCandidate != null)
                {
                    var relatedCandidatePairs = FindRelatedCandidatePairs(localCandidate, remoteCandidate, true);
                    foreach(var relatedCandidatePair in relatedCandidatePairs)
                    {
                        relatedCandidatePair.NotifyDataReceived(data);
                        _lastInboundApplicationDataCandidatePair = relatedCandidatePair;
                    }
                }
                else if(!UseIce)
                {
                    var activeCandidatePair = ActiveCandidatePair;
                    if(activeCandidatePair != null)
                    {
                        activeCandidatePair.NotifyDataReceived(data);
                    }
                }
                
                BytesReceived.Add(data.Length);
            }

            if (dispatched)
            {
                if (_collectApplicationPayloadSummary)
                {
                    // Keyed by remote address plus payload type. The first packet of a kind
                    // inserts a record, and repeats increment that record's count.
                    _inboundApplicationDataRecords.AddOrUpdate(remoteAddress.ToString() + PayloadExaminer.ObtainPayloadType(data).ToString(), 
                        new ApplicationDataRecord(PayloadExaminer.ObtainPayloadType(data), remoteAddress)
                    , (_, existingRecord) =>
                    {
                        existingRecord.Count.Add(1);
                        return existingRecord;
                    });
                }

                var onApplicationDataReceived = OnReceive;
                if (onApplicationDataReceived != null)
                {
                    onApplicationDataReceived(data);
                }
            }
            else if (State == TransportState.New && _collectApplicationPayloadSummary)
            {
                _discardedInboundApplicationDataRecords.AddOrUpdate(remoteAddress.ToString() + PayloadExaminer.ObtainPayloadType(data).ToString(),
                    new ApplicationDataRecord(PayloadExaminer.ObtainPayloadType(data), remoteAddress)
                , (_, existingRecord) =>
                {
                    existingRecord.Count.Add(1);
                    return existingRecord;
                });
            }
        }

        /// <summary>
        /// Builds a text listing processed records, then, only when any exist, the records
        /// discarded in the New state. It reads the concurrent dictionaries without the transport
        /// lock.
        /// </summary>
        public string GetReceivedApplicationPayloadSummary()
        {
            var recordReport = "Processed Payload: ";
            int recordException = 0;
            foreach (var record in _inboundApplicationDataRecords.Values)
            {
                if (recordException > 1) recordReport += ", ";
                recordException++;

                recordReport += record.ToString();
            }

            recordException = 0;
            if (_discardedInboundApplicationDataRecords.Count > 0)
            {
                recordReport += "; Discarded Data (received in the New state): ";
                foreach (var record in _discardedInboundApplicationDataRecords.Values)
                {
                    if (recordException > 1) recordReport += ", ";
                    recordException++;

                    recordReport += record.ToString();
                }
            }
            return recordReport;
        }

        /// <summary>
        /// Both record sets are cleared before collection is switched on, so a summary covers only
        /// data received since this call.
        /// </summary>
        public void StartCollectingReceivedApplicationData()
        {
            _inboundApplicationDataRecords.Clear();
            _discardedInboundApplicationDataRecords.Clear();
            _collectApplicationPayloadSummary = true;
        }

        /// <summary>
        /// Stops recording but keeps the records, so the summary can still be read afterwards.
        /// </summary>
        public void StopCollectingReceivedApplicationData()
        {
            _collectApplicationPayloadSummary = false;
        }

        private bool _collectApplicationPayloadSummary = false;
        private CandidatePair _lastInboundApplicationDataCandidatePair = null;
        private ManagedConcurrentDictionary<String, ApplicationDataRecord> _inboundApplicationDataRecords = new ManagedConcurrentDictionary<String, ApplicationDataRecord>();
        private ManagedConcurrentDictionary<String, ApplicationDataRecord> _discardedInboundApplicationDataRecords = new ManagedConcurrentDictionary<String, ApplicationDataRecord>();

        /// <summary>
        /// The delegate is copied to a local first, so an unsubscribe between the null check and
        /// the call cannot leave a null delegate to invoke.
        /// </summary>
        private void RaiseStateChange()
        {
            var onStateChange = OnStateChange;
            if (onStateChange != null)
            {
                onStateChange(this);
            }
        }

        /// <summary>
        /// Sends over the active pair when one exists; an exception is stored in Error rather than
        /// thrown to the caller. Without an active pair, data is sent only while Checking, and only
        /// over the pair that last delivered inbound data. In any other state, or when no data has
        /// arrived yet, the buffer is dropped without notice.
        /// </summary>
        public override void Send(DataBuffer buffer)
        {
            var activeCandidatePair = ActiveCandidatePair;
            if (activeCandidatePair != null)
            {
                try
                {
                    activeCandidatePair.Send(buffer);
                }
                catch (Exception ex)
                {
                    this.Error = new Error(ErrorCode.IceSendError, ex);
                }
                BytesSent.Add(buffer.Length);
            }
            // if we don't have an active pair but we're still checking, then send over a temporary pair:
            // the candidate pair which produced the latest inbound application data.
            else if (State == TransportState.Checking)
            {
                var candidatePair = _lastInboundApplicationDataCandidatePair;
                if (candidatePair != null)
                {
                    try
                    {
                        _log.Debug(_logContext, "Active Candidate Pair has not yet been set, dispatching application data on temporary route " + candidatePair.ToString() + ".");

                        candidatePair.Send(buffer);
                    }
                    catch (Exception ex)
                    {
                        _log.Warn(_logContext, "Could not send message on a temporary route, which ICE Transport is connecting. Candidate pair: " + candidatePair.ToString() + ". Exception: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>    
        ///    This should be set to either Disabled or Required.
        /// </summary>
        private IcePolicy _IcePolicy = IcePolicy.Negotiated;
        /// <summary>
        /// Disabled forces UseIce to false and Required forces it to true. Negotiated leaves UseIce
        /// as it was. Nothing happens when the value is unchanged.
        /// </summary>
        internal IcePolicy IcePolicy
        {
            get { return _IcePolicy; }
            set
            {
                if (_IcePolicy != value)
                {
                    _IcePolicy = value;
                    if (_IcePolicy == IcePolicy.Disabled)
                    {
                        UseIce = false;
                    }
                    else if (_IcePolicy == IcePolicy.Required)
                    {
                        UseIce = true;
                    }
                }
            }
        }

        private bool _UseIce = true;
        /// <summary>
        /// Toggling the mode also flips the check timer's suspension. Pairs that already exist keep
        /// the mode they were created with.
        /// </summary>
        internal bool UseIce
        {
            get { return _UseIce; }
            set
            {
                if (_UseIce != value)
                {
                    var candidateTimer = _CandidatePairCheckSI;
                    if (candidateTimer != null)
                    {
                        candidateTimer.Suspended = !value;
                    }
                        
                    _UseIce = value;
                }
            }
        }

        /// <summary>
        /// Ids of peer-reflexive remote candidates whose details later arrived by signalling. It is
        /// read only to annotate the active-pair log line.
        /// </summary>
        private List<string> _updatedCandidates = new List<string>();

        /// <summary>    
        ///    True when the peer for this IceTransport connection is a singlar IP,
        ///    where the expected case was that an iceCandidate would be sent so that
        ///    an ICE connectivity test could be conducted to test hole punching methods
        ///    But rather, when || UseIce is false, we simply take a single candidate if any
        ///    and start sending over that candidate.  This mode is required for peers unable
        ///    to utilize STUN requests, which is part of the ICE connectivity test.
        /// </summary>
        private Candidate _SingleRemoteCandidateForIceBypass;
        /// <summary>
        /// Ignored once Closed. A value with the same IP address and port as the current one
        /// returns early, so repeated signalling does not build duplicate pairs. If set in bypass
        /// mode after Start, a pair is built just as Start does it; before Start it is only stored,
        /// for Start to use. Setting null clears the field but leaves any active pair in place.
        /// </summary>
        public Candidate SingleRemoteCandidateForIceBypass
        {
            get {
                return _SingleRemoteCandidateForIceBypass;
            }
            set {
                lock (_Lock)
                {
                    if (!IsClosed)
                    {
                        if(value != null && _SingleRemoteCandidateForIceBypass != null && value.IPAddress == _SingleRemoteCandidateForIceBypass.IPAddress && value.Port == _SingleRemoteCandidateForIceBypass.Port)
                        {
                            return;
                        }

                        _SingleRemoteCandidateForIceBypass = value;

                        // case when ICE is disabled and we got Remote candidate signalled after we started
                        if (!UseIce && _SingleRemoteCandidateForIceBypass != null && _Gatherer != null)
                        {
                            var localCandidate = _Gatherer.DefaultLocalCandidate;
                            if (localCandidate != null)
                            {
                                var pair = new CandidatePair(_Lock, localCandidate, _SingleRemoteCandidateForIceBypass, Gatherer.LocalParameters, RemoteParameters, Role, _TieBreaker, Component, _TransactionManager, UseIce, LogContext)
                                {
                                    OnStunResponse = ProcessStunResponse,
                                    OnStateChange = ProcessCandidatePairStateChange
                                };
                                AddCandidatePairToCache(pair);
                                pair.BypassConnectivityChecks();
                                if (localCandidate.Type == CandidateType.Relayed)
                                {
                                    pair.OnOriginalRelayPermissionsObtained = ProcessGotOriginalRelayPermissionsNonIceCP;
                                    pair.StartPermissionRequests();
                                }
                                else
                                {
                                    DoSetActiveCandidatePair(pair);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In bypass mode every signalled candidate goes to SingleRemoteCandidateForIceBypass, so
        /// the latest distinct address replaces the earlier one. In ICE mode an exact match found
        /// by Equals is looked up first. A match learned as peer-reflexive takes on the signalled
        /// details and re-runs nomination, since its priority may change. A new candidate is stored
        /// and paired with every current local base candidate. A match of any other type is a
        /// duplicate and is ignored.
        /// </summary>
        public void AddRemoteCandidate(Candidate newSignalledCandidate)
        {
            lock (_Lock)
            {
                // see getter comments for this member for explanation
                if(!UseIce)
                {
                    SingleRemoteCandidateForIceBypass = newSignalledCandidate;
                    return;
                }

                if (!IsClosed)
                {
                    // The type name is used only in the log line below; types not listed stay
                    // "Unknown".
                    string type1 = "Unknown";
                    
                    Candidate foundExactMatchingCandidate = null;
                    foreach (var existingCandidate in _RemoteCandidates.Values)
                    {
                        if (existingCandidate.Equals(newSignalledCandidate))
                            foundExactMatchingCandidate = existingCandidate;
                    }

                    if(newSignalledCandidate.Type == CandidateType.Relayed)
                    {
                        type1 = "Relayed";
                    }
                    else if (newSignalledCandidate.Type == CandidateType.ServerReflexive)
                    {
                        type1 = "ServerReflexive";
                    }
                    else if (newSignalledCandidate.Type == CandidateType.Host)
                    {
                        type1 = "Host";
                    }
                    else if (newSignalledCandidate.Type == CandidateType.PeerReflexive)
                    {
                        type1 = "PeerReflexive";
                    }

                    if (foundExactMatchingCandidate != null && foundExactMatchingCandidate.Type == CandidateType.PeerReflexive)
                    {
                        foundExactMatchingCandidate.SetSignalledProperties(newSignalledCandidate);

                        _log.Info(LogContext, string.Format("Remote peer signalled a {7} candidate {0} but this peer is already known via ICE peer reflection. Signalled foundation: {1}, peer reflexive foundation: {2}, signalled priority: {3}, peer reflexive priority: {4}, signalled protocol: {5}, peer reflexive protocol: {6}.", newSignalledCandidate.ToString(), foundExactMatchingCandidate.FoundationOverSignalling, foundExactMatchingCandidate.FoundationOverStunRequest, foundExactMatchingCandidate.PriorityOverSignalling.ToString(), foundExactMatchingCandidate.PriorityOverStunRequest.ToString(), foundExactMatchingCandidate.ProtocolOverSignalling.ToString(), foundExactMatchingCandidate.ProtocolOverStunRequest.ToString(), type1));
                        _updatedCandidates.Add(foundExactMatchingCandidate.Id);

                        UpdateActivePair();
                    }
                    else if (foundExactMatchingCandidate == null)
                    {
                        _RemoteCandidates.Add(newSignalledCandidate);
                        foreach (var localCandidate in _LocalCandidates)
                        {
                            AddCandidatePair(localCandidate, newSignalledCandidate);
                        }
                    }
                }
            }
        }

        private void ProcessLocalCandidate(Gatherer gatherer, Candidate localCandidate)
        {
            AddLocalCandidate(localCandidate);
        }

        /// <summary>
        /// Static so that DoProcessStunResponse, which is static, can record local peer-reflexive
        /// candidates too. Candidates are grouped by the Id of their host base, and a list is
        /// created for a base the first time one is added. The lock covers the lookup, insert and
        /// Add, because List&lt;T&gt; itself is not synchronized.
        /// </summary>
        private static void CacheLocalReflexiveCandidate(LocalReflexiveCandidate candidate, 
            ManagedConcurrentDictionary<String, List<LocalReflexiveCandidate>> reflexiveCandidates,
            object lockObject
        )
        {
            lock (lockObject)
            {
                var baseCandidate = candidate.LocalHostBaseCandidate;
                List<LocalReflexiveCandidate> relatedCandidates = null;
                if (!reflexiveCandidates.TryGetValue(baseCandidate.Id, out relatedCandidates))
                {
                    relatedCandidates = new List<LocalReflexiveCandidate>();
                    reflexiveCandidates.AddOrUpdate(baseCandidate.Id, relatedCandidates);
                }
                relatedCandidates.Add(candidate);
            }
        }

        /// <summary>
        /// A server-reflexive candidate is filed under its base and then replaced by that base, so
        /// pairs are formed on the host candidate only. Its reflexive address is reached later
        /// through FindRelatedCandidatePairs. A base already present is not paired again, so a
        /// second reflexive candidate on the same base only extends the related map.
        /// </summary>
        private void AddLocalCandidate(Candidate localCandidate)
        {
            lock (_Lock)
            {
                if (localCandidate.Type == CandidateType.ServerReflexive)
                {
                    var serverReflexiveCandidate = (LocalReflexiveCandidate)localCandidate;
                    var baseCandidate = serverReflexiveCandidate.LocalHostBaseCandidate;

                    CacheLocalReflexiveCandidate(serverReflexiveCandidate, _RelatedLocalReflexiveCandidates, _Lock);

                    localCandidate = baseCandidate;
                }

                if (!_LocalCandidates.Contains(localCandidate))
                {
                    _LocalCandidates.Add(localCandidate);

                    if (!IsClosed)
                    {
                        foreach (var remoteCandidate in _RemoteCandidates.Values)
                        {
                            AddCandidatePair(localCandidate, remoteCandidate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Skips combinations that cannot connect: a public relayed local with a private remote,
        /// different address families or protocols, and, for IPv6, a private address paired with a
        /// non-private one. The remote candidate's credentials are overwritten with the signalled
        /// remote parameters. Relayed pairs still waiting for relay permissions are parked instead
        /// of checked. A pair is cached only when the ordinary check list accepts it, or later once
        /// permission arrives.
        /// </summary>
        private void AddCandidatePair(Candidate localCandidate, Candidate remoteCandidate)
        {
            var localIsPrivate = TransportAddress.IsPrivate(localCandidate.IPAddress);
            var remoteIsPrivate = TransportAddress.IsPrivate(remoteCandidate.IPAddress);
            if ((localCandidate.Type == CandidateType.Relayed && !localIsPrivate) && remoteIsPrivate)
            {
                return;
            }
            var localAddressType = LocalNetwork.GetAddressType(localCandidate.IPAddress);
            var remoteAddressType = LocalNetwork.GetAddressType(remoteCandidate.IPAddress);
            if(localAddressType != remoteAddressType || localCandidate.Protocol != remoteCandidate.Protocol)
            {
                return;
            }
            if(localAddressType == AddressType.IPv6)
            {
                if(TransportAddress.IsPrivate(localCandidate.IPAddress) != TransportAddress.IsPrivate(remoteCandidate.IPAddress))
                {
                    return;
                }
            }
            if (_RemoteParameters != null)
            {
                remoteCandidate.Username = _RemoteParameters.UsernameFragment;
                remoteCandidate.Password = _RemoteParameters.Password;
            }
            var pair = new CandidatePair(_Lock, localCandidate, remoteCandidate, Gatherer.LocalParameters, RemoteParameters, Role, _TieBreaker, Component, _TransactionManager, UseIce, LogContext)
            {
                OnStunResponse = ProcessStunResponse,
                OnStateChange = ProcessCandidatePairStateChange
            };

            bool addToCheckList = false;
            if (pair.AwaitingOriginalRelayPermissions)
            {
                pair.OnOriginalRelayPermissionsObtained = ProcessGotOriginalRelayPermission;
                _CheckList.AddToAwaitingOriginalRelayPermissionsList(pair);
            }
            else
            {
                addToCheckList = _CheckList.AddToOrdinaryCheckList(pair);
            }
            if (addToCheckList)
            {
                AddCandidatePairToCache(pair);
            }
        }

        /// <summary>
        /// Moves a parked relayed pair into checking once its permission is obtained, and caches it
        /// only if the check list accepted the move.
        /// </summary>
        private void ProcessGotOriginalRelayPermission(CandidatePair pair)
        {
            lock (_Lock)
            {
                if (_CheckList.ProcessGotOriginalRelayPermission(pair))
                {
                    AddCandidatePairToCache(pair);
                }
            }
        }

        /// <summary>
        /// Each tick starts a check on one waiting pair. When none is waiting, the timer suspends
        /// itself until ProcessCandidatePairStateChange sees a pair turn Waiting.
        /// </summary>
        private void CheckCandidatePair(ScheduledItem item)
        {
            lock (_Lock)
            {
                var candidatePair = _CheckList.GetWaitingCandidatePair();
                if (candidatePair == null)
                {
                    var candidateTimer = _CandidatePairCheckSI;
                    if (candidateTimer != null)
                    {
                        candidateTimer.Suspended = true;
                    }
                }
                else
                {
                    candidatePair.CheckForConnectivity();
                }
            }
        }

        /// <summary>
        /// Returns a 487 error response when this side keeps its role and the peer must switch, and
        /// null otherwise, including when this side switches. Example: both sides are controlling,
        /// with our tie-breaker 10 against their 7, so we answer 487; with 5 against 7 we become
        /// controlled. Both controlled, 10 against 7: we become controlling; 5 against 7: we answer
        /// 487. Ties count as a local win because of &gt;=.
        /// </summary>
        private VALMEBEX.BelneLio.Stun.BindingResponse VerifyIceRole(VALMEBEX.BelneLio.Stun.Message message)
        {
            var controlledAttribute = message.GetIceControlled();
            var controllingAttribute = message.GetIceControlling();

            bool isIceControlled = false;
            bool existsControlAttribute = false;
            long messageTieBreaker = -1;

            VALMEBEX.BelneLio.Stun.BindingResponse iceRoleConflictResponse = null;

            if (controlledAttribute == null && controllingAttribute == null)
            {
                existsControlAttribute = true; // skips the role conflict checks below
                _log.Warn(LogContext, "Incoming STUN request contains neither ICE-CONTROLLING not ICE-CONTROLLED attributes. There may exist an ICE-Role conflict, but it is not detectable.");
            }
            else if (controlledAttribute != null)
            {
                isIceControlled = true;
                messageTieBreaker = controlledAttribute.Value;
            }
            else 
            {
                messageTieBreaker = controllingAttribute.Value;
            }

            // to identify a role conflict we look at the request -- whether it contains my role --
            // v. what the role is that I currently assume:
            if (!existsControlAttribute && Role == IceRole.Controlling && !isIceControlled)
            {
                if (_TieBreaker >= messageTieBreaker)
                {
                    _log.Warn(LogContext, "Incoming STUN request contains ICE-CONTROLLING attribute, but local IceTransport also assumes the controlling role. Won the tie-breaker. Will send an error message back and retain the controlling role.");
                    iceRoleConflictResponse = CreateIceRoleConflictResponse(message.TransactionId);
                }
                else
                {
                    _log.Warn(LogContext, "Incoming STUN request contains ICE-CONTROLLING attribute, but local IceTransport also assumes the controlling role. Lost the tie-breaker. Will switch to the controlled role.");
                    Role = IceRole.Controlled;
                }
            }
            else if (!existsControlAttribute && Role == IceRole.Controlled && isIceControlled)
            {
                if (_TieBreaker >= messageTieBreaker)
                {
                    _log.Warn(LogContext, "Incoming STUN request contains ICE-CONTROLLED attribute, but local IceTransport also assumes the controlled role. Won the tie-breaker. Will switch to the controlling role.");
                    Role = IceRole.Controlling;
                }
                else
                {
                    _log.Warn(LogContext, "Incoming STUN request contains ICE-CONTROLLED attribute, but local IceTransport also assumes the controllED role. Lost the tie-breaker. Will send an error message back and retain the controlled role.");
                    iceRoleConflictResponse = CreateIceRoleConflictResponse(message.TransactionId);
                }
            }
            return iceRoleConflictResponse;
        }

        /// <summary>
        /// Builds an error binding response with code 487 and attaches this side's current role
        /// attribute carrying our tie-breaker, so the peer can see which role it lost.
        /// </summary>
        private VALMEBEX.BelneLio.Stun.BindingResponse CreateIceRoleConflictResponse(DataBuffer transactionId)
        {
            var controllingStunResponse = new VALMEBEX.BelneLio.Stun.BindingResponse(transactionId, false);
            // set ice-controlled and ice-controlling error attributes:
            controllingStunResponse.SetErrorCode(
            new VALMEBEX.BelneLio.Stun.ErrorCodeAttribute(
                487
                , string.Format("Ice Role Conflict. Both peers assume the {0} role, but this entity won the tie-breaker."
                    , ((Role == IceRole.Controlled) ? "controlled" : "controlling")
                )
            ));
            // we are saying that the local role must be conflicting with the remote role:
            if (Role == IceRole.Controlled)
            {
                controllingStunResponse.SetIceControlled(new VALMEBEX.BelneLio.Stun.Ice.ControlledAttribute(_TieBreaker));
            }
            else
            {
                controllingStunResponse.SetIceControlling(new VALMEBEX.BelneLio.Stun.Ice.ControllingAttribute(_TieBreaker));
            }
            return controllingStunResponse;
        }

        /// <summary>
        /// Handles a peer's connectivity check. It is answered only with a gatherer and remote
        /// parameters present, and when the username equals localFragment:remoteFragment (for
        /// example "abcd:wxyz" for local "abcd" and remote "wxyz") and message integrity verifies
        /// under the local password. The reply is a success, or a 487 when VerifyIceRole says so. A
        /// success then learns unknown remote addresses as peer-reflexive candidates, caches the
        /// pair, and either queues a triggered check or, for an already nominated route, refreshes
        /// liveness.
        /// </summary>
        private void ProcessStunRequest(VALMEBEX.BelneLio.Stun.Message message, Candidate localCandidate, TransportAddress remoteAddress)
        {
            if (IsClosed)
            {
                return;
            }

            IceParameters localParameters;
            var gatherer = Gatherer;
            if (gatherer != null)
            {
                localParameters = gatherer.LocalParameters;
            }
            else
            {
                return;
            }

            IceParameters remoteParameters = RemoteParameters;
            if (remoteParameters == null)
            {
                return;
            }

            var username = message.GetUsername();
            if (username == null)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug(LogContext, string.Format("Ignoring request from {0}. Username required.", remoteAddress.ToString()));
                }
                return;
            }
            var expectedUsername = String.Format("{0}:{1}", localParameters.UsernameFragment, remoteParameters.UsernameFragment);
            if (username.Value != expectedUsername)
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug(LogContext, String.Format("Ignoring request from {0}. Username '{1}' does not match expected value '{2}'.", remoteAddress.ToString(), username.Value, expectedUsername));
                }
                return;
            }

            // ignore requests without a valid message integrity attribute
            var messageIntegrity = message.GetMessageIntegrity();
            if (messageIntegrity == null || !messageIntegrity.IsValid(VALMEBEX.BelneLio.Stun.Utility.CreateShortTermKey(localParameters.Password)))
            {
                if (_log.IsDebugEnabled)
                {
                    _log.Debug(LogContext, String.Format("Ignoring request from {0}. Message integrity check failed.", remoteAddress.ToString()));
                }
                return;
            }

            // The transmit counter, if the request has one, is echoed back in the response.
            var transactionTransmitCounter = message.GetTransactionTransmitCounter();

            var iceRoleConflictResponse = VerifyIceRole(message);

            bool isBindingResponseFromVerifyIceRole = false;
            if (iceRoleConflictResponse == null)
            {
                iceRoleConflictResponse = new VALMEBEX.BelneLio.Stun.BindingResponse(message.TransactionId, true);
            }
            else
            {
                isBindingResponseFromVerifyIceRole = true;
            }

            // add the XOR-mapped address of the requester and message integrity to the response.
            iceRoleConflictResponse.SetXorMappedAddress(new VALMEBEX.BelneLio.Stun.XorMappedAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port, message.TransactionId));
            iceRoleConflictResponse.SetMessageIntegrity(new VALMEBEX.BelneLio.Stun.MessageIntegrityAttribute((VALMEBEX.BelneLio.Stun.Utility.CreateShortTermKey(localParameters.Password))));
            iceRoleConflictResponse.SetFingerprint(new VALMEBEX.BelneLio.Stun.FingerprintAttribute());
            if (transactionTransmitCounter != null)
            {
                iceRoleConflictResponse.SetTransactionTransmitCounter(transactionTransmitCounter);
            }

            // A check that arrived through a relay must be answered through the same TURN server.
            TransportAddress turnServer = null;
            if (localCandidate.Type == CandidateType.Relayed)
            {
                turnServer = ((LocalRelayedCandidate)localCandidate).TurnServer;
            }

            localCandidate.SendStunMessage(
                new SendMessageArgs(iceRoleConflictResponse, remoteAddress)
                {
                    TurnRelay = turnServer,
                }
            );

            // After a role conflict reply nothing is learned or checked; the peer is expected to
            // retry with its role switched.
            if (isBindingResponseFromVerifyIceRole)
            {
                return;
            }

            lock (_Lock)
            {
                // if we have not added the remote candidate from signalling, we will add try to find something that remotely similar
                // or we'll add a new one
                var remoteCandidate = FindMatchingRemoteCandidate(remoteAddress.IPAddress, remoteAddress.Port);

                if (remoteCandidate == null)
                {
                    // A private source address seen through a relay cannot be a usable
                    // peer-reflexive candidate for this route, so the request is dropped after the
                    // response was sent.
                    if (TransportAddress.IsPrivate(remoteAddress.IPAddress) && localCandidate.Type == CandidateType.Relayed)
                    {
                        _log.Warn(LogContext, String.Format("Check request discarded from {0} to {1}. Potential peer-reflexive candidate had a private IP address. (Is the TURN server on the same network as the local client?)", remoteAddress.ToString(), localCandidate.ToString()));
                        return;
                    }

                    var foundation = "";
                    var existsSignalledCandidateWithMatchingFoundation = false;
                    
                    // Generates ids until one differs from every known remote candidate's
                    // foundation, so the new peer-reflexive candidate never shares a foundation
                    // with a signalled one.
                    while (!existsSignalledCandidateWithMatchingFoundation)
                    {
                        existsSignalledCandidateWithMatchingFoundation = true;

                        foundation = Utility.GenerateId();
                        foreach(var remoteCand in _RemoteCandidates.Values)
                        {
                            if(remoteCand.Foundation == foundation)
                            {
                                existsSignalledCandidateWithMatchingFoundation = false;
                            }
                        }
                    }

                    var priority = message.GetPriority().Priority;

                    var reflexiveCandidate = new LocalReflexiveCandidate(
                            _Lock, null, ProtocolType.Udp, remoteAddress.IPAddress, remoteAddress.Port, CandidateType.PeerReflexive, localCandidate.IPAddress, localCandidate.Port,
                            null)
                    {
                        LocalHostBaseCandidate = localCandidate,
                        PriorityOverStunRequest = priority,
                        Username = remoteParameters.UsernameFragment,
                        Password = remoteParameters.Password,
                        DispatchApplicationData = localCandidate.DispatchApplicationData,
                        DispatchStunMessage = localCandidate.DispatchStunMessage,
                        FoundationOverStunRequest = foundation,
                        TypeOverStunRequest = CandidateType.PeerReflexive,
                        ProtocolOverStunRequest = ProtocolType.Udp,
                    };
                    if (_log.IsDebugEnabled)
                    {
                        _log.Info(LogContext, String.Format("Learned new remote peer reflexive candidate {0}.", reflexiveCandidate.ToString()));
                    }
                    if (StateLedger != null)
                    {
                        StateLedger.RecordPeerReflexiveRemoteCandidateDiscovered();
                    }
                    _RemoteCandidates.Add(reflexiveCandidate);
                    remoteCandidate = reflexiveCandidate;
                }

                // this is because we now want to add an entry in our candidate pairs, this would not be the case if we did get a role signalling event.
                var value = _CheckList.FindMatchingCandidatePair(localCandidate, remoteCandidate);

                var candidatePairWasFound = true;
                var useCandidateFlagSetAndNominatedPair = false;

                if (value == null)
                {
                    candidatePairWasFound = false;
                    value = new CandidatePair(_Lock, localCandidate, remoteCandidate, localParameters, remoteParameters, Role, _TieBreaker, Component, _TransactionManager, LogContext)
                    {
                        OnStunResponse = ProcessStunResponse,
                        OnStateChange = ProcessCandidatePairStateChange
                    };
                    value.NotifyDataReceived(null);

                    // we're caching immediately, before having resolved identity challenge, as the remote peer -- we had seen both this server-reflexive and this host/local host pairs
                    // may be checking us out on multiple candidates, and we should have the STUN transaction manager be able to handle such scenario by triaging
                    // on transaction id.  If we resolve the transation ids and our host and local host have the same IP address but have a different port, we may lose connectivity
                    // on one candidate, when there is another candidate that we have already successfully connected to.
                    AddCandidatePairToCache(value);
                }
                else if (value.State == CandidatePairState.Succeeded && value.Nominated)
                {
                    useCandidateFlagSetAndNominatedPair = true;
                }
                else
                {
                    AddCandidatePairToCache(value);
                }

                // A nominated related pair also counts, since the same host socket can carry
                // checks for reflexive routes based on it.
                var relatedPairs = FindRelatedCandidatePairs(localCandidate, remoteCandidate, false);
                if(!useCandidateFlagSetAndNominatedPair)
                {
                    foreach (var relatedPair in relatedPairs)
                    {
                        if (relatedPair.State == CandidatePairState.Succeeded && relatedPair.Nominated)
                            useCandidateFlagSetAndNominatedPair = true;
                    }
                }
                if (!useCandidateFlagSetAndNominatedPair)
                {
                    _CheckList.AddToTriggeredCheckList(value, candidatePairWasFound);

                    if (Role == IceRole.Controlled && message.GetUseCandidate() != null)
                    {
                        // we're controlled and the request carries USE-CANDIDATE: nominate the pair
                        // if it already succeeded, otherwise remember the flag for when it does.
                        if (value.State == CandidatePairState.Succeeded)
                        {
                            CandidatePair valueRelatedPair = null;
                            // RelatedValidPairId names the pair DoProcessStunResponse put in the
                            // valid list. Both that pair and the checked one are marked nominated
                            // before selection runs.
                            if (_CandidatePairCache.TryGetValue(value.RelatedValidPairId, out valueRelatedPair))
                            {
                                value.Nominated = true;
                                valueRelatedPair.Nominated = true;
                                ProcessNominatedPair();
                            }
                            else
                            {
                                _log.Error(LogContext, String.Format("Received STUN response during connectivity checks in Controlled state with USE-Candidate flag set. Candidate Pair state with id {0} is Succeeded, but related valid pair with Id {1} has not been found in cache.", value.Id, value.RelatedValidPairId));
                            }
                        }
                        else
                        {
                            // Remembered so DoProcessStunResponse nominates the pair when its own
                            // check succeeds.
                            value.UseCandidateReceived = true;
                        }
                    }
                }
                else
                {
                    // Refreshes liveness on the pair and its related pairs. When active
                    // keep-alives are off, a passive keep-alive is sent back on each.
                    value.ReceivedSomething();
                    if(!ActiveIceKeepAliveEnabled)
                    {
                        value.SendPassiveKeepAlive();
                    }
                    foreach(var relatedPair in relatedPairs)
                    {
                        relatedPair.ReceivedSomething();
                        if (!ActiveIceKeepAliveEnabled)
                        {
                            relatedPair.SendPassiveKeepAlive();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Passes this instance's state to the static DoProcessStunResponse under the lock. Options
        /// must be set before any response arrives, because its KeepAliveInterval is read here.
        /// </summary>
        private void ProcessStunResponse(SendRequestSuccessArgs e)
        {
            lock (_Lock)
            {
                DoProcessStunResponse(e,
                    _Gatherer, RemoteParameters, State, true, _CandidatePairCache, _CheckList, _ValidList, _TieBreaker, Component, Options.KeepAliveInterval, 
                    FindMatchingLocalCandidate, 
                    ProcessStunResponse, 
                    ProcessCandidatePairStateChange, 
                    AddCandidatePairToCache, 
                    ProcessNominatedPair, 
                    UpdateRole, 
                    Role, 
                    _TransactionManager, 
                    Id, 
                    _RelatedLocalReflexiveCandidates, 
                    _Lock,
                    LogContext
                    );
            }
        }

        /// <summary>
        /// Looks up a local candidate by exact IP and port through the current gatherer; it returns
        /// null when there is no gatherer.
        /// </summary>
        private Candidate FindMatchingLocalCandidate(string ip, int port)
        {
            var gatherer = _Gatherer;
            return gatherer != null ? gatherer.FindMatchingLocalCandidate(ip, port) : null;
        }

        private void UpdateRole(IceRole role)
        {
            Role = role;
        }

        /// <summary>
        /// Returns true only when the check succeeded and a valid pair was recorded. A Closed or
        /// Failed state returns false before any argument is validated, while missing collaborators
        /// throw. The response must match a cached pair, come from that pair's remote address, and,
        /// when asked, pass integrity under the remote password. Retryable STUN errors return false
        /// and leave the pair alone; a role conflict flips the role and re-queues the check; other
        /// errors fail the pair. A success builds or finds the valid pair for the mapped address
        /// and may nominate it.
        /// </summary>
        internal static bool DoProcessStunResponse(SendRequestSuccessArgs e, 
            Gatherer gatherer, IceParameters remoteParameters,
            TransportState state,
            bool checkMessageIntegrity,
            Dictionary<string, CandidatePair> candidatePairCache, CheckList checkList, ValidList validList,
            long tieBreaker, Component component, int keepAliveInterval,
            Function2<string, int, Candidate> findMatchingLocalCandidate,
            Action1<SendRequestSuccessArgs> processStunResponse,
            Action1<CandidatePair> processCandidatePairStateChange,
            Action1<CandidatePair> addCandidatePairToCache,
            Action0 processNominatedPair,
            Action1<IceRole> updateRole, IceRole role,
            TransactionManager transactionManager,
            String transportId,
            ManagedConcurrentDictionary<string, List<LocalReflexiveCandidate>> reflexiveCandidates,
            object locker,
            LogContext context)
        {
            if (e == null)
            {
                throw new Exception("ICE: Received STUN response but missing SendRequestSuccessArgs.");
            }

            if (state == TransportState.Closed || state == TransportState.Failed)
            {
                return false;
            }
            if (gatherer == null)
            {
                throw new Exception("ICE: Received STUN response but Gatherer is not assigned to the IceTransport.");
            }
            if (remoteParameters == null)
            {
                throw new Exception("ICE: Received STUN response but RemoteParameters is not assigned to the IceTransport.");
            }
            if (candidatePairCache == null)
            {
                throw new Exception("ICE: Received STUN response but CandidatePairCache was not created in IceTransport.");
            }
            if (checkList == null)
            {
                throw new Exception("ICE: Received STUN response but CheckList was not created in IceTransport.");
            }
            if (validList == null)
            {
                throw new Exception("ICE: Received STUN response but ValidList was not created in IceTransport.");
            }
            if (transactionManager == null)
            {
                throw new Exception("ICE: Received STUN response but Ice TransactionManager was not created in IceTransport.");
            }
            if (transportId == null)
            {
                throw new Exception("ICE: Received STUN response but Ice TransactionId was not set for IceTransport.");
            }
            if (locker == null)
            {
                throw new Exception("ICE: Received STUN response but lock object was not created in IceTransport.");
            }

            // The pair id was stamped on the send arguments when the check was sent; it is the
            // only link from a response back to its pair.
            var sendMessageArgs = (SendMessageArgs)e.Item.State;
            var candidatePairId = sendMessageArgs.CandidatePairId;

            // Resolve STUN Transaction records
            //   by cross-referencing the object that was used on sending the request
            //   back to the CandidatePair.

            // locate the candiate pair from the lookup generated when the connectivity check was started
            CandidatePair candidatePair = null;
            if (!candidatePairCache.TryGetValue(candidatePairId, out candidatePair))
            {
                _log.Error(context, String.Format("Received STUN Response to a connectivity check on a candidate pair with ID {0}, but candidate pair with this ID does not exist in local cache. Discarding.", candidatePairId));
                return false;
            }

            // now check that the message actually matches the remote candidate side of the pair
            if (e.RemoteAddress.IPAddress != candidatePair.Remote.IPAddress || e.RemoteAddress.Port != candidatePair.Remote.Port)
            {
                candidatePair.Fail(new VALMEBEX.BelneLio.Error(ErrorCode.IceConnectivityCheckFailed, String.Format("Encountered error while processing STUN Binding Response. Remote address {0} did not match expected value {1}.", e.RemoteAddress.ToString(), candidatePair.Remote.ToString())));
                return false;
            }

            if (checkMessageIntegrity)
            {
                var messageIntegrity = e.Response.GetMessageIntegrity();
                if (messageIntegrity == null)
                {
                    candidatePair.Fail(new VALMEBEX.BelneLio.Error(ErrorCode.IceConnectivityCheckFailed, String.Format("Check discarded from {0} to {1}. Message integrity not found.", candidatePair.Local.ToString(), candidatePair.Remote.ToString())));
                    return false;
                }
                if (!messageIntegrity.IsValid(VALMEBEX.BelneLio.Stun.Utility.CreateShortTermKey(candidatePair.Remote.Password)))
                {
                    candidatePair.Fail(new VALMEBEX.BelneLio.Error(ErrorCode.IceConnectivityCheckFailed, String.Format("Check discarded from {0} to {1}. Message integrity check failed.", candidatePair.Local.ToString(), candidatePair.Remote.ToString())));
                    return false;
                }
            }

            var error = DatagramSocketManager.ValidateResponse(sendMessageArgs, e.Response, e.RemoteAddress);
            if (error != null)
            {
                // some errors allow the check to be retried, a role conflict switches the local role and
                // retries, all others fail the candidate pair.
                switch (error.Code)
                {
                    case ErrorCode.StunUnauthorized:
                    case ErrorCode.StunStaleCredentials:
                    case ErrorCode.StunInvalidMessageIntegrity:
                    case ErrorCode.StunMissingUsername:
                    case ErrorCode.StunServerError:
                        // go ahead an retry the request.
                        _log.Debug(context, String.Format("Retrying check from {0} to {1}. {2}", candidatePair.Local.TransportAddress.ToString(), candidatePair.Remote.TransportAddress.ToString(), error.GetDescription()));
                        return false;
                    case ErrorCode.StunIceRoleConflict:
                        // The new role is the opposite of the one our request announced: a request
                        // that carried ICE-CONTROLLED means we switch to controlling.
                        var newRole = sendMessageArgs.Message.GetIceControlled() != null ? IceRole.Controlling : IceRole.Controlled;
                        _log.Debug(context, String.Format("The remote peer reports ICE Role Conflict. Changing local ICE Role to {3}. Will retry check from {0} to {1}. {2}", candidatePair.Local.TransportAddress.ToString(), candidatePair.Remote.TransportAddress.ToString(), error.GetDescription(), newRole == IceRole.Controlled ? "controlled" : "controlling"));
                        if (updateRole!=null)
                        {
                            updateRole(newRole);
                        }
                        checkList.AddToTriggeredCheckList(candidatePair, true);
                        return false;
                    default:
                        // otherwise, there was a problem with the check, and we should stop sending checks to the other candidate: failure
                        transactionManager.Remove(e.Item, candidatePair.Id);
                        candidatePair.Fail(new VALMEBEX.BelneLio.Error(ErrorCode.IceConnectivityCheckFailed, String.Format("Check failed from {0} to {1}: {2}", candidatePair.Local.TransportAddress.ToString(), candidatePair.Remote.TransportAddress.ToString(), error.GetDescription())));
                        return false;
                }
            }

            // Reached only on success; the transaction is removed here because no retransmission
            // is needed any more.
            transactionManager.Remove(e.Item, candidatePair.Id);

            var xorMappedAddress = e.Response.GetXorMappedAddress();
            if (xorMappedAddress == null)
            {
                candidatePair.Fail(new VALMEBEX.BelneLio.Error(ErrorCode.IceConnectivityCheckFailed, String.Format("Check discarded from {0} to {1}. XOR-mapped address not found.", candidatePair.Local.ToString(), candidatePair.Remote.ToString())));
                return false;
            }

            // if there is no local candidate that corresponds to the address it is because the gathering phase does not do it, and so we're finding the peer-reflexive address this candidate is using.
            Candidate localCandidate = null;
            if (findMatchingLocalCandidate!=null)
            {
                localCandidate = findMatchingLocalCandidate(xorMappedAddress.IPAddress, xorMappedAddress.Port);
            }
            if (localCandidate == null)
            {
                if (TransportAddress.IsPrivate(xorMappedAddress.IPAddress) && e.Relayed)
                {
                    candidatePair.Fail(new VALMEBEX.BelneLio.Error(ErrorCode.IceConnectivityCheckFailed, String.Format("Check discarded from {0} to {1}. Potential local peer-reflexive candidate had a private XOR-mapped IP address {2} and port {3}. (Is the TURN server on the same network as the remote client?)", candidatePair.Local.ToString(), candidatePair.Remote.ToString(), xorMappedAddress.IPAddress, xorMappedAddress.Port.ToString())));
                    return false;
                }

                var priority = 0L;

                var baseCandidate = candidatePair.Local;

                var pref = baseCandidate.Preference;
                // The preference comes from the checked local candidate before a peer-reflexive
                // base is replaced by its host base. Host, server-reflexive and peer-reflexive
                // bases get a peer-reflexive priority; relayed ones keep a relayed priority for
                // the relay's protocol. Any other type keeps priority 0.
                if (baseCandidate.Type == CandidateType.PeerReflexive || baseCandidate.Type == CandidateType.Host || baseCandidate.Type == CandidateType.ServerReflexive)
                {
                    if (baseCandidate.Type == CandidateType.PeerReflexive)
                    {
                        baseCandidate = ((LocalReflexiveCandidate)baseCandidate).LocalHostBaseCandidate;
                    }
                    priority = Candidate.CalculatePriority(CandidateType.PeerReflexive, pref, Component.Rtp, ProtocolType.Udp);
                }
                else if (baseCandidate.Type == CandidateType.Relayed)
                {
                    if (baseCandidate.RelayProtocol == ProtocolType.Udp)
                    {
                        priority = Candidate.CalculatePriority(CandidateType.Relayed, pref, Component.Rtp, ProtocolType.Udp);
                    }
                    else
                    {
                        priority = Candidate.CalculatePriority(CandidateType.Relayed, pref, Component.Rtp, ProtocolType.Tcp);
                    }
                }

                var reflexiveCandidate = new LocalReflexiveCandidate(
                        locker, null, ProtocolType.Udp, xorMappedAddress.IPAddress, xorMappedAddress.Port, CandidateType.PeerReflexive, baseCandidate.IPAddress, baseCandidate.Port,
                        null)
                {
                    AdapterSpeed = baseCandidate.AdapterSpeed,
                    LocalHostBaseCandidate = baseCandidate,
                    PriorityOverSignalling = priority,
                    Username = baseCandidate.Username,
                    Password = baseCandidate.Password,
                    DispatchApplicationData = baseCandidate.DispatchApplicationData,
                    DispatchStunMessage = baseCandidate.DispatchStunMessage,
                    FoundationOverSignalling = Candidate.GenerateLocalCandidateFoundation(CandidateType.PeerReflexive, xorMappedAddress.IPAddress, null, ProtocolType.Udp),
                    TypeOverSignalling = CandidateType.PeerReflexive,
                    ProtocolOverSignalling = ProtocolType.Udp,
                };
                // The gatherer may return an existing candidate with the same address. Only a
                // newly registered one is logged and filed under its base.
                localCandidate = gatherer.RegisterLocalPeerReflexiveCandidate(reflexiveCandidate);
                if (localCandidate == reflexiveCandidate)
                {
                    _log.Info(context, String.Format("Learned new local peer reflexive candidate {0} for IceTransport {1}.", reflexiveCandidate.ToString(), transportId));
                    CacheLocalReflexiveCandidate(reflexiveCandidate, reflexiveCandidates, locker);
                }
            }

            // the gathering phase already is suppose to gather local candidate. It did not insert a local peer-reflexive in our case,
            // But may also not insert this candidate if it has found one with the exact same IP-address and port.
            var finalLocalCandidate = localCandidate;
            var finalRemoteCandiate = candidatePair.Remote;

            if (finalLocalCandidate == null || finalRemoteCandiate == null)
            {
                _log.Error(context, String.Format("Invalid candidates for candidate pair check. {0}{1}", finalLocalCandidate == null ? "Local candidate was null. " : "", finalRemoteCandiate == null ? "Remote candidate was null." : ""));
                return false;
            }
            
            // we probably already have a successful or in progress connectivity check for this remote / local candidate pair
            var pair = checkList.FindMatchingCandidatePair(finalLocalCandidate, finalRemoteCandiate);
            if (pair == null)
            {
                pair = new CandidatePair(locker, finalLocalCandidate, finalRemoteCandiate, gatherer.LocalParameters, remoteParameters, role, tieBreaker, component, transactionManager, context)
                {
                    OnStunResponse = processStunResponse,
                    OnStateChange = processCandidatePairStateChange
                };

                if (addCandidatePairToCache != null)
                {
                    addCandidatePairToCache(pair);
                }

                if (pair.Local.Type == CandidateType.Relayed)
                {
                    // for a new candidate pair with relayed candidate we need to create the
                    // ChannelBinding
                    pair.StartPermissionRequests();
                }
            }
            pair.Valid = true;

            // A valid pair points at itself; the checked pair is pointed at it just below.
            if (pair.RelatedValidPairId == null) pair.RelatedValidPairId = pair.Id;

            pair.State = CandidatePairState.Succeeded;

            validList.AddCandidatePair(pair);
            // ProcessStunRequest follows this link to nominate the valid pair when USE-CANDIDATE
            // arrives later.
            candidatePair.RelatedValidPairId = pair.Id;
            candidatePair.State = CandidatePairState.Succeeded;

            // The controlling side nominates when its own request carried USE-CANDIDATE. The
            // controlled side nominates when it had already received USE-CANDIDATE for the checked
            // pair. The flag goes on the valid pair, not the checked one.
            if ((role == IceRole.Controlling && sendMessageArgs.Message.GetUseCandidate() != null)
                || (role == IceRole.Controlled && candidatePair.UseCandidateReceived)
            )
            {
                pair.Nominated = true;
                if (processNominatedPair != null)
                {
                    processNominatedPair();
                }
            }
            return true;
        }

        private void UpdateActivePair()
        {
            ProcessNominatedPair();
        }

        /// <summary>
        /// Picks the highest-priority nominated pair in the valid list. With none, the active pair
        /// is cleared even while closing, which moves the state to Disconnected. A pair is
        /// installed only when not closing, Closed or Failed.
        /// </summary>
        private void ProcessNominatedPair()
        {
            lock (_Lock)
            {
                var candidatePair = _ValidList.NominatedPairWithHighestPriority;
                if (candidatePair == null)
                {
                    ActiveCandidatePair = null;
                    return;
                }

                if (!_closing && State != TransportState.Closed && State != TransportState.Failed)
                {
                    ActiveCandidatePair = candidatePair;
                }
            }
        }

        /// <summary>
        /// Acts only under the ActiveOnly keep-alive policy. Options must be set, because it is
        /// read unconditionally.
        /// </summary>
        private void StopNonActivePairs()
        {
            if (Options.KeepAlivePolicy == KeepAlivePolicy.ActiveOnly)
            {
                lock (_Lock)
                {
                    foreach (var candidatePair in _ValidList.CandidatePairs)
                    {
                        StopNonActivePair(candidatePair);
                    }
                }
            }
        }

        /// <summary>
        /// A pair below the active one, or any pair when none is active, is stopped at once. A
        /// succeeded pair at or above the active priority gets a delayed stop that
        /// DoSetActiveCandidatePair cancels if that pair becomes active. For example, with the
        /// active pair at 100, a pair at 50 stops now and a succeeded pair at 200 is scheduled for
        /// a delayed stop.
        /// </summary>
        private void StopNonActivePair(CandidatePair pair)
        {
            if (!pair.Equals(ActiveCandidatePair))
            {
                if (ActiveCandidatePair == null || ActiveCandidatePair.Priority > pair.Priority)
                {
                    pair.Stop();
                }
                else if (pair.StopCandidatePair == null && pair.State == CandidatePairState.Succeeded)
                {
                    // stop the pair after 5 seconds
                    var stopCandidatePairSI = new ScheduledItem((ScheduledItem unused) =>
                    {
                        pair.Stop();
                    }, 5000, ScheduledItem.Unset, ScheduledItem.Unset, 1);
                    pair.StopCandidatePair = stopCandidatePairSI;
                    if (_Scheduler != null)
                    {
                        _Scheduler.Add(stopCandidatePairSI);
                    }
                }
            }
        }

        /// <summary>
        /// Linear search over a snapshot of the remote candidates, matching the IP string and port
        /// exactly; the first match wins.
        /// </summary>
        public Candidate FindMatchingRemoteCandidate(string ipAddress, int port)
        {
            foreach (var candidate in RemoteCandidates)
            {
                if (candidate.IPAddress == ipAddress && candidate.Port == port)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Options.KeepAliveInterval is passed for both timing arguments, and Options must be set
        /// when Start calls this.
        /// </summary>
        private ScheduledItem CreateKeepAliveScheduledItem()
        {
            var interval = Options.KeepAliveInterval;
            return new ScheduledItem(DispatchActiveKeepAlive, interval, interval, ScheduledItem.Unset, ScheduledItem.Unset);
        }
        /// <summary>
        /// Volatile because DispatchActiveKeepAlive reads it on the scheduler's thread, while Stop
        /// clears it on the caller's.
        /// </summary>
        private volatile bool _KeepAliveActive = false;
        private ScheduledItem _KeepAliveScheduledItem;

        /// <summary>
        /// Only valid-list pairs receive keep-alives; pairs still being checked get none.
        /// </summary>
        private void DispatchActiveKeepAlive(ScheduledItem item)
        {
            lock (_Lock)
            {
                if (_KeepAliveActive)
                {
                    foreach (var candidatePair in _ValidList.CandidatePairs)
                    {
                        candidatePair.DispatchActiveKeepAlive();
                    }
                }
            }
        }

        /// <summary>
        /// Keyed by pair id, so caching the same pair again replaces the entry.
        /// DoProcessStunResponse, VerifyConnectivity and the stats and info reports all read this
        /// cache.
        /// </summary>
        private void AddCandidatePairToCache(CandidatePair candidatePair)
        {
            lock (_Lock)
            {
                _CandidatePairCache[candidatePair.Id] = candidatePair;
            }
        }

        /// <summary>
        /// A copy taken under the lock, so callers can enumerate it while the cache changes.
        /// </summary>
        internal CandidatePair[] CandidatePairs
        {
            get
            {
                List<CandidatePair> candidatePairs = new List<CandidatePair>();
                lock (_Lock)
                {
                    candidatePairs.AddRange(_CandidatePairCache.Values);
                }
                return candidatePairs.ToArray();
            }
        }

        // stats update
        public void UpdateStats(TransportStats stats)
        {
            stats.BytesSent = BytesSent.Value;
            stats.BytesReceived = BytesReceived.Value;
            Candidate[] localCandidates, remoteCandidates;
            CandidatePair[] candidatePairs;
            CandidatePair activeCandidatePair;
            lock (_Lock)
            {
                localCandidates = LocalCandidates;
                remoteCandidates = RemoteCandidates;
                var foundCandidatePairs = new List<CandidatePair>();
                foreach (var foundCandidatePair in _CandidatePairCache.Values)
                {
                    foundCandidatePairs.Add(foundCandidatePair);
                }
                candidatePairs = foundCandidatePairs.ToArray();
                activeCandidatePair = ActiveCandidatePair;
            }
            var localCandidateStats = new List<CandidateStats>();
            foreach (var localCandidate in localCandidates)
            {
                localCandidateStats.Add(localCandidate.GetStats());
                List<LocalReflexiveCandidate> relatedCandidates = null;
                if (_RelatedLocalReflexiveCandidates.TryGetValue(localCandidate.Id, out relatedCandidates))
                {
                    foreach (var relatedCandidate in relatedCandidates)
                    {
                        localCandidateStats.Add(relatedCandidate.GetStats());
                    }
                }
            }
            var remoteCandidateStats = new List<CandidateStats>();
            foreach (var remoteCandidate in remoteCandidates)
            {
                remoteCandidateStats.Add(remoteCandidate.GetStats());
            }
            var candidatePairStats = new List<CandidatePairStats>();
            foreach (var candidatePair in candidatePairs)
            {
                candidatePairStats.Add(candidatePair.GetStats(Id));
            }

            stats.LocalCandidates = localCandidateStats.ToArray();
            stats.RemoteCandidates = remoteCandidateStats.ToArray();
            stats.CandidatePairs = candidatePairStats.ToArray();
            if (activeCandidatePair != null)
            {
                stats.ActiveCandidatePair = activeCandidatePair.GetStats(Id);
            }
        }

        // info update
        public void UpdateInfo(TransportInfo info)
        {
            info.Report = new TransportReport()
            {
                BytesSent = BytesSent.Value,
                BytesReceived = BytesReceived.Value
            };
            Candidate[] localCandidates, remoteCandidates;
            CandidatePair[] candidatePairs;
            CandidatePair activeCandidatePair;
            lock (_Lock)
            {
                localCandidates = LocalCandidates;
                remoteCandidates = RemoteCandidates;
                var foundCandidatePairs = new List<CandidatePair>();
                foreach (var foundCandidatePair in _CandidatePairCache.Values)
                {
                    foundCandidatePairs.Add(foundCandidatePair);
                }
                candidatePairs = foundCandidatePairs.ToArray();
                activeCandidatePair = ActiveCandidatePair;
            }
            var localCandidateInfos = new List<CandidateInfo>();
            foreach (var localCandidate in localCandidates)
            {
                localCandidateInfos.Add(localCandidate.GetInfo());
                List<LocalReflexiveCandidate> relatedCandidates = null;
                if (_RelatedLocalReflexiveCandidates.TryGetValue(localCandidate.Id, out relatedCandidates))
                {
                    foreach (var relatedCandidate in relatedCandidates)
                    {
                        localCandidateInfos.Add(relatedCandidate.GetInfo());
                    }
                }
            }
            var remoteCandidateInfos = new List<CandidateInfo>();
            foreach (var remoteCandidate in remoteCandidates)
            {
                remoteCandidateInfos.Add(remoteCandidate.GetInfo());
            }
            var candidatePairInfos = new List<CandidatePairInfo>();
            foreach (var candidatePair in candidatePairs)
            {
                candidatePairInfos.Add(candidatePair.GetInfo(Id));
            }

            info.LocalCandidates = localCandidateInfos.ToArray();
            info.RemoteCandidates = remoteCandidateInfos.ToArray();
            info.CandidatePairs = candidatePairInfos.ToArray();
            if (activeCandidatePair != null)
            {
                info.ActiveCandidatePairId = activeCandidatePair.Id;
            }
        }
    }
}
