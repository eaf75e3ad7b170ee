/*
 * Tracks one ICE pairing of a local and a remote candidate through connectivity checks, TURN relay
 * permissions, keep-alives and traffic counters. CheckForConnectivity schedules repeated STUN
 * binding requests through the shared TransactionManager, keyed by the pair's Id, and the
 * response, failure and timeout callbacks move the State property. State changes run under a lock
 * object supplied by the owner. For relayed local candidates, StartPermissionRequests starts a
 * CreatePermission cycle that reschedules itself after each success and fails the pair when the
 * server stops answering. Once Succeeded, keep-alives and received data update a timestamp that
 * switches the pair between Succeeded and ConnectivityLost, while Failed and Closed are terminal
 * and cancel the pair's pending transactions.
 */
using VALMEBEX.BelneLio.Stun;
using VALMEBEX.BelneLio.Stun.Ice;
using VALMEBEX.BelneLio.Stun.Turn;
using System;

using System.Net;

namespace VALMEBEX.BelneLio.Ice
{
	class CandidatePair
	{
		/// <summary>
		/// Invoked from the State setter after each actual state change, while the shared lock is
		/// still held.
		/// </summary>
		public Action1<CandidatePair> OnStateChange { get; set; }
		internal Action1<SendRequestSuccessArgs> OnStunResponse { get; set; }
		/// <summary>
		/// Sum of every sample assigned to LastRoundTripTime; samples of 40 and 60 ms leave 100.
		/// </summary>
		public int TotalRoundTripTime { get; internal set; }

		/// <summary>
		/// The constructor sets this to ProcessKeepAliveResponse, and DoSendKeepAlive passes it as
		/// the response callback, so replacing it also replaces the built-in timestamp and RTT
		/// updates.
		/// </summary>
		internal Action1<SendRequestSuccessArgs> OnKeepAliveResponseReceived;

		/// <summary>
		/// Base64 transaction id of the latest keep-alive, used to remove that transaction before
		/// the next one is registered.
		/// </summary>
		private string _LastKeepAliveTransactionId;
		private readonly string _Id = Utility.GenerateId();
		/// <summary>
		/// Milliseconds without receiving anything before VerifyConnectivity marks a Succeeded pair
		/// ConnectivityLost; the constructor raises it to 30000 when ICE is not used.
		/// </summary>
		private int _KeepAliveTimeout = 3000;
		/// <summary>
		/// Lifetime in ms given to both connectivity-check and permission scheduled items.
		/// </summary>
		private int _ConnectionTimeout = 10000;

		/// <summary>
		/// Set true in the constructor for relayed local candidates and cleared by the first
		/// successful CreatePermission response.
		/// </summary>
		private bool _AwaitingOriginalRelayPermissions;

		private Candidate _Local;
	    private readonly IceParameters _LocalParameters;
	    private readonly IceParameters _RemoteParameters;

		private CandidatePairState _State = CandidatePairState.New;
		private IceRole _LocalRole;

		private readonly long _TieBreaker;
		private readonly Component _Component;

		/// <summary>
		/// Stays Unset until data arrives or VerifyConnectivity first runs.
		/// </summary>
		private long _LastReceivedSomethingTimestamp = ScheduledItem.Unset;
		private readonly TransactionManager _TransactionManager;

		/// <summary>
		/// Supplied by the owner; guards state transitions and relay-permission bookkeeping.
		/// </summary>
		private readonly object _Lock;

		private ScheduledItem _ConnectivityCheckScheduledItem;

		/// <summary>
		/// -1 until the first RTT sample; each sample feeds the previous value back into
		/// CalculateSmoothedRtt.
		/// </summary>
		private int _SmoothedRoundTripTime = -1;

		/// <summary>
		/// Set to the current time plus 300000 ms on each successful CreatePermission.
		/// </summary>
		private long _PermissionExpiresTimestamp;

		private ScheduledItem _RelayPermissionsRefreshScheduledItem;
		/// <summary>
		/// Checked by every permission callback and cleared when the pair fails or closes, so late
		/// responses and retries do no further work.
		/// </summary>
		private volatile bool _RelayPermissionsActive;

		public int _LastRoundTripTime;

		/// <summary>
		/// Read by GetStats and GetInfo; BytesSent grows only for sends that return no error.
		/// </summary>
		private readonly AtomicLong BytesSent = new AtomicLong();
		private readonly AtomicLong BytesReceived = new AtomicLong();
		private readonly AtomicLong RequestsSent = new AtomicLong();
		private readonly AtomicLong ResponsesReceived = new AtomicLong();

		private readonly bool verboseDebugMessages;

	    private LogContext _logContext;

	    /// <summary>
	    /// Created lazily with just the pair Id if UpdateLogContext has not run yet.
	    /// </summary>
	    protected internal LogContext LogContext {
	        get {
	            if (_logContext == null) {
	                _logContext = new LogContext() {
						CandidatePairId = Id
	                };
	            }
	            return _logContext;
	        }
	    }

	    /// <summary>
	    /// Keeps a clone of the given context, or a fresh one for null, and always stamps it with
	    /// this pair's Id.
	    /// </summary>
	    internal void UpdateLogContext(LogContext context) {
	        if (context != null) {
	            _logContext = context.Clone();
	        } else {
	            _logContext = new LogContext();
	        }
	        _logContext.CandidatePairId = Id;
	    }

		private static readonly ILog _Log = Log.GetLogger(typeof(CandidatePair));

	    public string Id {
	        get { return _Id; }
	    }

	    internal bool AwaitingOriginalRelayPermissions {
			get
			{
				return _AwaitingOriginalRelayPermissions;
			}
			// Under the lock, only a real change is applied, and
			// OnOriginalRelayPermissionsObtained fires only on a true-to-false change.
			set
			{
				lock (_Lock)
				{
					if (value != _AwaitingOriginalRelayPermissions)
					{
						_AwaitingOriginalRelayPermissions = value;

						if (!value)
						{
							var handler = OnOriginalRelayPermissionsObtained;
							if (handler != null)
							{
								handler(this);
							}
						}
					}
				}
			}
		}

		internal Action1<CandidatePair> OnOriginalRelayPermissionsObtained { get; set; }

		public Candidate Local
		{
			get
			{
				return _Local;
			}
			// Moves the state-change subscription from the old candidate to the new one; removing
			// before adding keeps the handler from being attached twice to the same candidate.
			internal set
			{
				if (!ReferenceEquals(_Local, value))
				{
					if (_Local != null)
					{
						_Local.OnStateChange -= ProcessLocalCandidateStateChange;
					}

					_Local = value;

					if (_Local != null)
					{
						_Local.OnStateChange -= ProcessLocalCandidateStateChange;
						_Local.OnStateChange += ProcessLocalCandidateStateChange;
					}
				}
			}
		}
		public Candidate Remote { get; set; }

		public long Priority
		{
		    // ICE pair priority, with a as the controlling side's candidate priority and b the
		    // controlled side's: 2^32 times the smaller plus twice the larger plus 1 when a > b.
		    // For a=100 and b=50 this gives 4294967296*50 + 200 + 1 = 214748365001.
		    get
		    {
		        long a, b;
		        if (LocalRole == IceRole.Controlling) {
		            a = Local.Priority;
		            b = Remote.Priority;
		        } else {
		            a = Remote.Priority;
		            b = Local.Priority;
		        }
		        return (1L << 32) * MathAssistant.Min(a, b) + 2 * MathAssistant.Max(a, b) + (a > b ? 1 : 0);
		    }
		}
		public string Foundation
	    {
	        get
	        {
				return CalculateFoundation(Local, Remote);
	        }
	    }

	    /// <summary>
	    /// Plain concatenation, so pairs whose local and remote foundations match share a
	    /// foundation.
	    /// </summary>
	    public static string CalculateFoundation(Candidate local, Candidate remote) {
	        return local.Foundation + remote.Foundation;
	    }

	    internal bool UseCandidateReceived { get; set; }
		internal string RelatedValidPairId { get; set; }
		internal bool Nominated { get; set; }
		internal bool Valid { get; set; }

		public IceRole LocalRole
		{
			get
			{
				return _LocalRole;
			}
			internal set
			{
				_LocalRole = value;
			}
	    }

	    internal int KeepAliveTimeout {
	        get { return _KeepAliveTimeout; }
	        set { _KeepAliveTimeout = value; }
	    }

	    internal int RelayConnectionTimeout {
	        get { return _ConnectionTimeout; }
	        // Zero or negative values are ignored, keeping the previous timeout.
	        set {
	            if (value > 0) {
	                _ConnectionTimeout = value;
	            }
	        }
	    }

	    public Error Error { get; private set; }

		/// <summary>
		/// The shorter overloads default useIce to true and context to null.
		/// </summary>
		internal CandidatePair(object lockObject, Candidate local, Candidate remote, IceParameters localParameters, IceParameters remoteParameters, IceRole localRole, long tieBreaker, Component component, TransactionManager manager) :
	        this(lockObject, local, remote, localParameters, remoteParameters, localRole, tieBreaker, component, manager, true, null)
		{
		}

		internal CandidatePair(object lockObject, Candidate local, Candidate remote, IceParameters localParameters, IceParameters remoteParameters, IceRole localRole, long tieBreaker, Component component, TransactionManager manager, bool useIce) :
	        this(lockObject, local, remote, localParameters, remoteParameters, localRole, tieBreaker, component, manager, useIce, null)
		{
		}

		internal CandidatePair(object lockObject, Candidate local, Candidate remote, IceParameters localParameters, IceParameters remoteParameters, IceRole localRole, long tieBreaker, Component component, TransactionManager manager, LogContext context) :
	        this(lockObject, local, remote, localParameters, remoteParameters, localRole, tieBreaker, component, manager, true, context)
		{
		}

		internal CandidatePair(object lockObject, Candidate local, Candidate remote, IceParameters localParameters, IceParameters remoteParameters, IceRole localRole, long tieBreaker, Component component, TransactionManager manager, bool useIce, LogContext context) {
			// _Lock has to be set first, because setting AwaitingOriginalRelayPermissions below
			// locks on it.
			_Lock = lockObject;

			// Without ICE, the time allowed without traffic before ConnectivityLost grows from
			// 3000 to 30000 ms.
			if (!useIce) {
				KeepAliveTimeout = 30000;
			}

			Local = local;
			Remote = remote;

			_LocalParameters = localParameters;
			_RemoteParameters = remoteParameters;

			LocalRole = localRole;
			_TieBreaker = tieBreaker;
			_Component = component;

			// Copies the remote ICE credentials onto the remote candidate, replacing whatever it
			// held.
			Remote.Username = _RemoteParameters.UsernameFragment;
			Remote.Password = _RemoteParameters.Password;

			_TransactionManager = manager;
			_PermissionExpiresTimestamp = 0;

			if (local.Type == CandidateType.Relayed)
			{
				AwaitingOriginalRelayPermissions = true;
			}

			OnKeepAliveResponseReceived = ProcessKeepAliveResponse;

            UpdateLogContext(context);
        }

	    public override string ToString()
		{
            return ToString(Local, Remote, true);
		}

		internal string ToStringNoType()
		{
            return ToString(Local, Remote, false);
		}

        /// <summary>
        /// Produces "local type (UDP) | remote type (TCP)". The type text is empty when includeType
        /// is false, and a remote whose TypeOverStunRequest is set gets " (PeerReflexive)"
        /// appended. A null candidate is logged and yields an empty string.
        /// </summary>
        internal static string ToString(Candidate local, Candidate remote, bool includeType)
        {
            if (local != null && remote != null)
            {
                var localProtocol = local.Protocol == ProtocolType.Udp ? "UDP" : local.Protocol == ProtocolType.Tcp ? "TCP" : "Unknown";
                var remoteProtocol = remote.Protocol == ProtocolType.Udp ? "UDP" : remote.Protocol == ProtocolType.Tcp ? "TCP" : "Unknown";
                var localType = string.Empty;
                var remoteType = string.Empty;
                if (includeType)
                {
                    localType = local.Type.ToString();
                    remoteType = remote.Type.ToString();
                    if (remote.TypeOverStunRequest != CandidateType.Unknown)
                    {
                        remoteType += " (PeerReflexive)";
                    }
                }
                if (localProtocol != null && remoteProtocol != null)
                {
                    return string.Format("{0} {2} ({4}) | {1} {3} ({5})", local.ToString(), remote.ToString(), localType, remoteType, localProtocol, remoteProtocol);
                }
                else
                {
                    return string.Format("{0} ({2}) | {1} ({3})", local.ToString(), remote.ToString(), localType, remoteType);
                }
            }
            else
            {
                _Log.Error(string.Format("Invalid candidate pair passed ToString. {0}{1}", local == null ? "Local candidate was null. " : "", remote == null ? "Remote candidate was null." : ""));
                return "";
            }
        }

		public override bool Equals(object obj)
		{
            var pair = obj as CandidatePair;
            if (pair == null)
            {
                return false;
            }
            // Two pairs are equal when both their local and remote candidates compare equal
            // through Candidate.Equals.
            return Equals(pair.Local, pair.Remote);
		}

        /// <summary>
        /// Equals is called on the passed local candidate, so a null local throws.
        /// </summary>
        public bool Equals(Candidate local, Candidate remote)
        {
            return local.Equals(Local) && remote.Equals(Remote);
        }

        public override int GetHashCode()
		{
			return base.GetHashCode();
		}

        /// <summary>
        /// Response callback for connectivity checks. It counts the response and updates the last
        /// and smoothed RTT only for a non-negative sample, then forwards the arguments to
        /// OnStunResponse, which is where the outcome is handled.
        /// </summary>
        private void ProcessStunResponse(SendRequestSuccessArgs args) {
            ResponsesReceived.Add(1);
            var arrivalTime = Scheduler.GetCurrentTime();

            var instRtt = TransactionManager.CalculateInstantaneousRtt(false, args, true, arrivalTime);
            if (instRtt >= 0) {
                LastRoundTripTime = instRtt;
                SmoothedRoundTripTime = TransactionManager.CalculateSmoothedRtt(instRtt, SmoothedRoundTripTime);
            }

            var onStunResponse = OnStunResponse;
            if (onStunResponse != null) {
                onStunResponse(args);
            }
        }

		/// <summary>
		/// Error is replaced before the state change, even when the State setter then ignores the
		/// change because the pair is already Failed or Closed.
		/// </summary>
		internal void Fail(Error error)
		{
		    Error = error;
			State = CandidatePairState.Failed;
		}

		public CandidatePairState State
		{
			get
			{
				return _State;
			}
			// Runs under the lock and acts only on a real change. Failed and Closed are terminal,
			// so later assignments return early. Entering either one cancels the relay-permission
			// and connectivity-check work, removes the pair's transactions and unsubscribes from
			// the local candidate. Entering Succeeded removes only the connectivity-check item,
			// which stops its retries. Handlers then run, and failures are logged with Error's
			// message when debug logging is on.
			set
			{
				lock (_Lock)
				{
					if (_State != value)
					{
						if (_State == CandidatePairState.Failed || _State == CandidatePairState.Closed)
						{
							// once it's failed or closed, that's it.
							return;
						}

						_State = value;

						if (_State == CandidatePairState.Failed || _State == CandidatePairState.Closed)
						{
							CancelAssociatedTransactions();
							if (_TransactionManager != null) {
							    _TransactionManager.Remove(_Id);
							}
							if (Local != null) {
							    Local.OnStateChange -= ProcessLocalCandidateStateChange;
							}
						}
						else if (_State == CandidatePairState.Succeeded && _TransactionManager != null)
						{
							_TransactionManager.Remove(_ConnectivityCheckScheduledItem, _Id);
						}

						var handler = OnStateChange;
						if (handler != null)
						{
							handler(this);
						}

					    if (_State == CandidatePairState.Failed && _Log.IsDebugEnabled) {
					        var error = Error;
					        if (error != null) {
					            _Log.Verbose(LogContext, string.Format("Candidate Pair {0} failed: {1}", ToString(), error.Message));
					        } else {
					            _Log.Verbose(LogContext, string.Format("Candidate Pair {0} failed.", ToString()));
					        }
					    }
					}
				}
			}
		}

		/// <summary>
		/// A local candidate that reports Failed fails the pair with that candidate's error, and
		/// Closed fails it with an internal error.
		/// </summary>
		private void ProcessLocalCandidateStateChange(LocalCandidateState state, Error error) {
		    lock (_Lock) {
		        if (state == LocalCandidateState.Failed) {
		            Fail(error);
		        } else if (state == LocalCandidateState.Closed) {
		            if (State != CandidatePairState.Closed || State != CandidatePairState.Failed) { // We want new pairs to fail if bad local candidates are given
		                Fail(new Error(ErrorCode.ConnectionInternalError, "Candidate Pair not in Closed or Failed state when Candidate transitions to Closed state."));
		            }
		        }
		    }
		}

		/// <summary>
		/// Starts the cycle only for a relayed local candidate with no refresh item yet, sending
		/// the first request with no delay. Returns false otherwise, so repeated calls do not stack
		/// schedules.
		/// </summary>
		public bool StartPermissionRequests()
		{
			lock (_Lock)
			{
				if (Local.Type == CandidateType.Relayed && _RelayPermissionsRefreshScheduledItem == null)
				{
					_RelayPermissionsActive = true;
					SchedulePermissionExtension(0);
					return true;
				}
			    return false;
			}
		}

        internal ScheduledItem StopCandidatePair { get; set; }

        /// <summary>
        /// Clears StopCandidatePair and closes the pair unless it is already terminal; closing
        /// triggers the cleanup in the State setter.
        /// </summary>
        public void Stop() {
			lock (_Lock)
			{
                StopCandidatePair = null;

				if ((State != CandidatePairState.Failed) && (State != CandidatePairState.Closed))
				{
					State = CandidatePairState.Closed;
				}
			}
		}

		/// <summary>
		/// Clearing _RelayPermissionsActive before removing the refresh item makes any permission
		/// callback already in flight skip its work.
		/// </summary>
		private void CancelAssociatedTransactions()
		{
			if (Local.Type == CandidateType.Relayed)
			{
				lock (_Lock)
				{
					_RelayPermissionsActive = false;
					if (_TransactionManager != null)
					{
						_TransactionManager.Remove(_RelayPermissionsRefreshScheduledItem, _Id);
					}
					_RelayPermissionsRefreshScheduledItem = null;
				}
			}

			// Only flags the check as cancelled; its scheduled item is removed later by
			// SendConnectivityCheck or the timeout handler.
			CancelConnectivityCheck();
		}

		/// <summary>
		/// Jumping straight to Succeeded also removes any connectivity-check item.
		/// </summary>
		internal void BypassConnectivityChecks()
		{
			State = CandidatePairState.Succeeded;
		}

		/// <summary>
		/// Only a Waiting pair starts a check, and moving it to InProgress first makes a second
		/// call do nothing.
		/// </summary>
		internal void CheckForConnectivity()
		{
			if (State != CandidatePairState.Waiting)
			{
				return;
			}
			State = CandidatePairState.InProgress;

			var request = CreateBindingRequest();

			// if local candidate is relayed, we need to relay the sendTo command.
			TransportAddress turnServerAddress = null;
			if (Local.Type == CandidateType.Relayed)
			{
				turnServerAddress = ((LocalRelayedCandidate)Local).TurnServer;
			}

			var cpArgs = new SendMessageArgs(request, new TransportAddress(Remote.IPAddress, Remote.Port))
			{
				TurnRelay = turnServerAddress,
				CandidatePairId = Id,
				OnResponse = ProcessStunResponse,
				OnFailure = ProcessConnectivityCheckExecutionFailure
			};

			var timeout = RelayConnectionTimeout;
			// UDP sends its first retry after 100 ms with a backoff multiplier of 2 and no retry
			// cap until the timeout (10000 ms by default). TCP gets no interval and a retry limit
			// of 1.
			var initialInterval = Local.Protocol == ProtocolType.Udp ? 100 : ScheduledItem.Unset;
			var retryLimit = Local.Protocol == ProtocolType.Udp ? ScheduledItem.Unset : 1;

			_ConnectivityCheckScheduledItem = new ScheduledItem(SendConnectivityCheck, 0, initialInterval, timeout, retryLimit)
			{
				State = cpArgs,
				IntervalBackoffMultiplier = 2,
				TimeoutCallback = ConnectivityCheckTimedout,
				RecordDetailedInvocationTimes = true
			};

            if (verboseDebugMessages) {
                _Log.Debug(LogContext, string.Format("Checking candidate pair {0} for connectivity.", ToString()));
            }

			// Registered under the pair Id so that the State setter and the timeout handler can
			// remove it.
			_TransactionManager.AddTransaction(_ConnectivityCheckScheduledItem, _Id);
		}

		/// <summary>
		/// A send failure during a connectivity check fails the pair with both transport addresses
		/// and the error description, or an empty description when there is no error.
		/// </summary>
		private void ProcessConnectivityCheckExecutionFailure(SendRequestFailureArgs e)
		{
			var error = e.Error;

			lock (_Lock)
			{
				var msg = error != null ? error.GetDescription() : "";
				msg = string.Format("Connectivity check failed from {0} to {1}: {2}", Local.TransportAddress.ToString(), Remote.TransportAddress.ToString(), msg);
				Fail(new Error(ErrorCode.IceConnectivityCheckFailed, msg));
			}
		}

		/// <summary>
		/// When the lifetime ends and the pair has not Succeeded, the item is dropped. The pair
		/// fails only if the check was not cancelled, so a cancelled check ends without a new
		/// error.
		/// </summary>
		private void ConnectivityCheckTimedout(ScheduledItem item)
		{
			var cpArgs = (SendMessageArgs)item.State;

			lock (_Lock)
			{
				if (State != CandidatePairState.Succeeded)
				{
					_TransactionManager.Remove(item, _Id);
					if (!cpArgs.Cancelled)
					{
						Fail(new Error(ErrorCode.IceConnectivityCheckFailed, string.Format("Connectivity check failed from {0} to {1}.", Local.TransportAddress.ToString(), Remote.TransportAddress.ToString())));
					}
				}
			}
		}

		/// <summary>
		/// Called by the scheduler for each attempt. It sends while the check is live; once the
		/// check is cancelled or the pair has Succeeded, it removes the item so no further attempts
		/// run.
		/// </summary>
		private void SendConnectivityCheck(ScheduledItem item)
		{
			var pairArgs = (SendMessageArgs)item.State;

            if (!pairArgs.Cancelled && State != CandidatePairState.Succeeded) {
				try
				{
                    // Exceptions from the send are swallowed, so the item keeps retrying until its
                    // timeout.
                    Local.SendStunAndInsertAttemptMessage(item);
				}
				catch (Exception)
				{
					// ignore exceptions such as socket closed.
				}
			}
			else
			{
				_TransactionManager.Remove(item, _Id);
			}
		}

		public void CancelConnectivityCheck()
		{
			var schedItem = _ConnectivityCheckScheduledItem;
			if (schedItem != null) {
				((SendMessageArgs)schedItem.State).CancelTransaction();
			}
		}

		/// <summary>
		/// Data flows only in Succeeded. A null result from Local.Send means success and adds the
		/// length to BytesSent. IPProtocolMismatch and SocketSendError fail the pair, while other
		/// errors leave the state unchanged and are not counted.
		/// </summary>
		public void Send(DataBuffer buffer)
		{
		    if (State == CandidatePairState.Succeeded) {
		        if (Local != null) {
		            var result = Local.Send(buffer, Remote);
		            if (result != null) {
		                if (result.Code == ErrorCode.IPProtocolMismatch || result.Code == ErrorCode.SocketSendError) {
		                    Fail(result);
		                }
		            } else {
		                BytesSent.Add(buffer.Length);
		            }
		        }
			}
		}

		/// <summary>
		/// A null buffer adds nothing to the count but still refreshes the receive timestamp.
		/// </summary>
		public void NotifyDataReceived(DataBuffer buffer)
		{
            if (buffer != null) {
                BytesReceived.Add(buffer.Length);
            }
            ReceivedSomething();
		}

		/// <summary>
		/// Records the arrival time, then returns a ConnectivityLost pair to Succeeded. The state
		/// is checked again under the lock, so the recovery is logged and applied once.
		/// </summary>
		internal void ReceivedSomething()
		{
			_LastReceivedSomethingTimestamp = Scheduler.GetCurrentTime();

			if (State == CandidatePairState.ConnectivityLost)
			{
				lock (_Lock)
				{
					if (State == CandidatePairState.ConnectivityLost)
					{
						_Log.Debug(LogContext, string.Format("Candidate pair {0} regained connectivity.", ToString()));
						State = CandidatePairState.Succeeded;
					}
				}
			}
		}

		/// <summary>
		/// Runs when the permission item's lifetime runs out. It logs only while permissions are
		/// still active, but always fails the pair with IceCreatePermissionTimeout.
		/// </summary>
		private void ProcessPermissionTimedout(ScheduledItem item)
		{
			var msg = string.Format("CreatePermission request failed for {0} after several attempts. Relay server did not respond.", ToString());

			lock (_Lock)
			{
				if (_RelayPermissionsActive && _Log.IsWarnEnabled)
				{
					_Log.Error(msg);
				}
				Fail(new Error(ErrorCode.IceCreatePermissionTimeout, new System.Exception(msg)));
			}
		}

		/// <summary>
		/// Each scheduled attempt resends the permission request, but only while permissions are
		/// still active.
		/// </summary>
		private void TriggerPermissionExtension(ScheduledItem item) {
			lock (_Lock) {
				if (_RelayPermissionsActive) {
                    Local.SendStunAndInsertAttemptMessage(item);
				}
			}
		}

		/// <summary>
		/// Builds a CreatePermission request for the remote IP, sent to the TURN server, and
		/// schedules it after delay ms. It uses the same UDP/TCP retry rules as connectivity checks
		/// and RelayConnectionTimeout as its lifetime. Callers reach this only with a relayed local
		/// candidate, as the cast requires. The item is created only while permissions are active,
		/// so a refresh requested after the pair stopped is dropped.
		/// </summary>
		private void SchedulePermissionExtension(int delay)
		{
			var localRelayedCandidate = (LocalRelayedCandidate)Local;

			var intialMessage = localRelayedCandidate.GeneratePermissionRequest(Remote.IPAddress);
			var remote = localRelayedCandidate.TurnServer;

			var cpArgs = new SendMessageArgs(intialMessage, remote)
			{
				CandidatePairId = Id,
				OnResponse = ProcessPermissionExtensionResponse,
				OnFailure = CreatePermissionFailure
			};

			var retryLimit = Local.Protocol == ProtocolType.Udp ? ScheduledItem.Unset : 1;
			var initialInterval = Local.Protocol == ProtocolType.Udp ? 100 : ScheduledItem.Unset;

			lock (_Lock)
			{
				if (_RelayPermissionsActive)
				{
					_RelayPermissionsRefreshScheduledItem = new ScheduledItem(TriggerPermissionExtension, delay, initialInterval, RelayConnectionTimeout, retryLimit)
					{
						State = cpArgs,
						IntervalBackoffMultiplier = 2,
						TimeoutCallback = ProcessPermissionTimedout,
						RecordDetailedInvocationTimes = true
					};
					_TransactionManager.AddTransaction(_RelayPermissionsRefreshScheduledItem, _Id);
				}
			}
		}

		/// <summary>
		/// Ignores anything but a CreatePermissionResponse. Otherwise it validates the response,
		/// removes the current refresh item and updates the relay RTT stored on the local
		/// candidate.
		/// </summary>
		private void ProcessPermissionExtensionResponse(SendRequestSuccessArgs e)
		{
		    Error error = null;
			lock (_Lock)
			{
				if (_RelayPermissionsActive)
				{
					if (!(e.Response is CreatePermissionResponse))
					{
						return;
					}

					var schedItem = e.Item;
					var origReq = (SendMessageArgs)schedItem.State;

					var arrivalTime = Scheduler.GetCurrentTime();
					// Time left in the item's original lifetime; a limit of 10000, a first
					// invocation at 1000 and arrival at 4000 leave 7000 ms for further retries.
					var timeRemainingInMs = (int)(schedItem.InvocationLifetimeLimit + schedItem.OriginalInvocationTime - arrivalTime);

					var responseError = DatagramSocketManager.ValidateResponse(origReq, e.Response, e.RemoteAddress);
					_TransactionManager.Remove(_RelayPermissionsRefreshScheduledItem, _Id);

					var instRtt = TransactionManager.CalculateInstantaneousRtt(false, e, true, arrivalTime);
					if (instRtt >= 0)
					{
						((LocalRelayedCandidate)Local).LastRelayServerRoundTripTime = instRtt;
						((LocalRelayedCandidate)Local).SmoothedRelayServerRoundTripTime = TransactionManager.CalculateSmoothedRtt(instRtt, ((LocalRelayedCandidate)Local).SmoothedRelayServerRoundTripTime);
					}

					if (responseError == null)
					{
						// request succeeded.
						_PermissionExpiresTimestamp = Scheduler.GetCurrentTime() + 300000; // TURN server specs say permissions expire after 5 minutes.
						if (AwaitingOriginalRelayPermissions)
						{
							AwaitingOriginalRelayPermissions = false;
						}
						// schedule next permission refresh.
						SchedulePermissionExtension(240000);
					}
					else
					{
						// A stale nonce puts the server's new nonce into both the candidate and
						// the pending message, and the same item is re-added below.
						if (responseError.Code == ErrorCode.StunStaleNonce)
						{
							var staleNonceResponse = (StaleNonceError)responseError;
							((LocalRelayedCandidate)Local).Nonce = staleNonceResponse.Nonce.Value;
							((SendMessageArgs)schedItem.State).Message.SetNonce(staleNonceResponse.Nonce);
							// Nonce does not count as a retry.
						}
						else if (responseError.Code == ErrorCode.StunServerError)
						{
							// do nothing, let the operation go till timeout.
						}
						else
						{
							var msg = string.Format("CreatePermission request failed for {0}. {1}", ToString(), responseError.GetDescription());
							error = new Error(ErrorCode.IceCreatePermissionError, new Exception(msg));
						}

						// Re-adds the same item with delay 0 and only the remaining lifetime, so
						// retries never run past the first attempt's deadline. With no time left,
						// the result is a timeout error.
						if (timeRemainingInMs > 0)
						{
							schedItem.InvocationLifetimeLimit = timeRemainingInMs;
							schedItem.Delay = 0;
							_TransactionManager.AddTransaction(schedItem, _Id);
						}
						else
						{
							var msg = string.Format("CreatePermission request failed for {0} after several attempts. {1}", ToString(), responseError.GetDescription());
							error = new Error(ErrorCode.IceCreatePermissionTimeout, new Exception(msg));
						}
					}
				}
			}

		    // Fail runs after the lock is released; its state change also cancels the
		    // relay-permission work.
		    if (error != null) {
		        Fail(error);
		    }
		}

		/// <summary>
		/// A send failure for a permission request always fails the pair, but it is logged only
		/// while permissions are active.
		/// </summary>
		private void CreatePermissionFailure(SendRequestFailureArgs e)
		{
			var error = e.Error;

			lock (_Lock)
			{
				if (_RelayPermissionsActive)
				{
					var msg = error != null ? error.GetDescription() : "";
					if (_Log.IsWarnEnabled)
					{
						_Log.Error(string.Format("CreatePermission request failed for {0}. {1}", ToString(), msg));
					}
				}
                Error = error;
                State = CandidatePairState.Failed;
			}
		}

		/// <summary>
		/// Connectivity is checked before sending, so a pair can become ConnectivityLost and still
		/// send the keep-alive whose answer restores it.
		/// </summary>
		internal void DispatchActiveKeepAlive()
		{
			if (State == CandidatePairState.Succeeded || State == CandidatePairState.ConnectivityLost)
			{
				VerifyConnectivity();
				DoSendKeepAlive();
			}
		}

		/// <summary>
		/// On the first call with no timestamp, the clock starts at now. With the last receipt at
		/// 10000 and a timeout of 3000, a Succeeded pair becomes ConnectivityLost at 13001. The
		/// check is repeated under the lock so the loss is logged and applied once.
		/// </summary>
		internal void VerifyConnectivity()
		{
			if (_LastReceivedSomethingTimestamp == ScheduledItem.Unset)
			{
				_LastReceivedSomethingTimestamp = Scheduler.GetCurrentTime();
			}

			if (Scheduler.GetCurrentTime() > (_LastReceivedSomethingTimestamp + KeepAliveTimeout) && State == CandidatePairState.Succeeded)
			{
				lock (_Lock)
				{
					if (Scheduler.GetCurrentTime() > (_LastReceivedSomethingTimestamp + KeepAliveTimeout) && State == CandidatePairState.Succeeded)
					{
						_Log.Info(LogContext, string.Format("Candidate pair {0} lost connectivity.", ToString()));
						State = CandidatePairState.ConnectivityLost;
					}
				}
			}
		}

		internal void SendPassiveKeepAlive()
		{
			// not one of the other states, so assume being used with ice triggered connectivity check responses
			if (State != CandidatePairState.Failed && State != CandidatePairState.Closed)
			{
				DoSendKeepAlive();
			}
		}

		/// <summary>
		/// Missing remote credentials give a null message, and then nothing is sent. The previous
		/// keep-alive transaction is removed before the new one is registered, so only the latest
		/// is tracked; ProcessKeepAliveResponse removes it by the same Base64 id.
		/// </summary>
		internal void DoSendKeepAlive()
		{
			var cpArgs = PrepareBindingRequestContext(Local, _LocalParameters, Remote, _RemoteParameters, _Component, _LocalRole, _TieBreaker, Id, OnKeepAliveResponseReceived, ProcessKeepAliveExecutionFailure, LogContext);
			if (cpArgs.Message == null)
			{
				return;
			}

			if (_LastKeepAliveTransactionId != null && _TransactionManager != null)
			{
				_TransactionManager.Remove(_LastKeepAliveTransactionId, _Id);
			}
			_LastKeepAliveTransactionId = Base64.EncodeBuffer(cpArgs.Message.TransactionId);

			RequestsSent.Add(1);

			if (_TransactionManager != null)
			{
				_TransactionManager.AddTransaction(cpArgs, _Id, _LastKeepAliveTransactionId);
			}

            if (Local != null) {
                Local.SendStunMessage(cpArgs);
            }
		}

		/// <summary>
		/// Binding request plus addressing for a keep-alive; relayed local candidates go through
		/// their TURN server. The message can be null when remote credentials are missing, and the
		/// arguments are still returned.
		/// </summary>
		internal static SendMessageArgs PrepareBindingRequestContext(Candidate localCandidate, IceParameters localParameters, Candidate remoteCandidate, IceParameters remoteParameters, Component component, IceRole role, long tieBreaker, string id, Action1<SendRequestSuccessArgs> keepAliveResponseListener, Action1<SendRequestFailureArgs> keepAliveFailureListener, LogContext logContext) {
			var message = CreateBindingRequest(localCandidate, localParameters, remoteParameters, component, role, tieBreaker, logContext);

			TransportAddress turnServerAddress = null;
			if (localCandidate.Type == CandidateType.Relayed)
			{
				turnServerAddress = ((LocalRelayedCandidate)localCandidate).TurnServer;
			}

			return new SendMessageArgs(message, new TransportAddress(remoteCandidate.IPAddress, remoteCandidate.Port))
			{
				TurnRelay = turnServerAddress,
				CandidatePairId = id,
				OnResponse = keepAliveResponseListener,
				OnFailure = keepAliveFailureListener
			};
		}

		public BindingRequest CreateBindingRequest()
		{
			return CreateBindingRequest(Local, _LocalParameters, _RemoteParameters, _Component, _LocalRole, _TieBreaker, LogContext);
		}

		/// <summary>
		/// Returns null and warns about whichever remote credential is missing. Otherwise the
		/// username is "remoteUfrag:localUfrag", so "abc" and "xyz" give "abc:xyz". The controlling
		/// role adds ICE-CONTROLLING with the tie-breaker plus USE-CANDIDATE, and the controlled
		/// role adds ICE-CONTROLLED.
		/// </summary>
		internal static BindingRequest CreateBindingRequest(Candidate localCandidate, IceParameters localParameters, IceParameters remoteParameters, Component component, IceRole localRole, long tieBreaker, LogContext context) {
			if (remoteParameters.UsernameFragment == null || remoteParameters.Password == null)
			{
				if (remoteParameters.UsernameFragment == null && remoteParameters.Password == null)
				{
					_Log.Warn(context, "Could not create binding request. Remote candidate username and password were null.");
				}
				else if (remoteParameters.UsernameFragment == null)
				{
					_Log.Warn(context, "Could not create binding request. Remote candidate username was null.");
				}
				else
				{
					_Log.Warn(context, "Could not create binding request. Remote candidate password was null.");
				}
				return null;
			}

			var message = new BindingRequest();

			message.SetUsername(new UsernameAttribute(string.Format("{0}:{1}", remoteParameters.UsernameFragment, localParameters.UsernameFragment)));
			if (localRole == IceRole.Controlling)
			{
				message.SetIceControlling(new ControllingAttribute(tieBreaker));
				message.SetUseCandidate(new UseCandidateAttribute());
			}
			else
			{
				message.SetIceControlled(new ControlledAttribute(tieBreaker));
			}
			// The PRIORITY attribute reuses the local preference with the relayed type for relayed
			// candidates and the peer-reflexive type for all others.
			var loPref = Candidate.CalculateLocalPreference(localCandidate.Type, localCandidate.Priority, component, localCandidate.RelayProtocol);

			if (localCandidate.Type == CandidateType.Relayed)
			{
				message.SetPriority(new PriorityAttribute(Candidate.CalculatePriority(CandidateType.Relayed, loPref, component, localCandidate.RelayProtocol)));
			}
			else
			{
				message.SetPriority(new PriorityAttribute(Candidate.CalculatePriority(CandidateType.PeerReflexive, loPref, component, localCandidate.RelayProtocol)));
			}

			// Integrity is keyed with a short-term key derived from the remote password, and the
			// fingerprint is added last.
			message.SetMessageIntegrity(new MessageIntegrityAttribute(Stun.Utility.CreateShortTermKey(remoteParameters.Password)));

			message.SetFingerprint(new FingerprintAttribute());

			return message;
		}

		/// <summary>
		/// Any keep-alive response counts as traffic, so it refreshes the connectivity timestamp
		/// before the transaction is removed and the RTT is sampled.
		/// </summary>
		private void ProcessKeepAliveResponse(SendRequestSuccessArgs args)
		{
			ReceivedSomething();
			ResponsesReceived.Add(1);

			var transactionId = Base64.EncodeBuffer(args.Response.TransactionId);
			_TransactionManager.Remove(transactionId, _Id);

			var arrivalTime = Scheduler.GetCurrentTime();

			var instRtt = TransactionManager.CalculateInstantaneousRtt(true, args, false, arrivalTime);
			if (instRtt >= 0)
			{
				LastRoundTripTime = instRtt;
				SmoothedRoundTripTime = TransactionManager.CalculateSmoothedRtt(instRtt, SmoothedRoundTripTime);
			}
		}

		/// <summary>
		/// A send failure for a keep-alive fails the pair unless it has already failed.
		/// </summary>
		private void ProcessKeepAliveExecutionFailure(SendRequestFailureArgs args)
		{
			var error = args.Error;
			var msg = error != null ? error.GetDescription() : "";

			lock (_Lock)
			{
				if (_State != CandidatePairState.Failed)
				{
					msg = string.Format("KeepAlive request failed for {0}. {1}", ToString(), msg);
					error = new Error(ErrorCode.IceConnectivityCheckFailed, msg);
					Fail(error);
				}
			}
		}

		public int LastRoundTripTime
		{
			get
			{
				return _LastRoundTripTime;
			}
			// Each assignment also adds the sample to TotalRoundTripTime.
			set
			{
                TotalRoundTripTime += value;
				_LastRoundTripTime = value;
			}
		}

		public int SmoothedRoundTripTime
		{
			get
			{
				return _SmoothedRoundTripTime;
			}
			set
			{
				_SmoothedRoundTripTime = value;
			}
		}

        /// <summary>
        /// Snapshot with a fresh UTC timestamp, the raw state value and the current counters.
        /// </summary>
        public CandidatePairStats GetStats(string transportId)
        {
            var info = new CandidatePairStats();
            info.Id = Id;
            info.Timestamp = DateTime.UtcNow;
            info.LocalCandidateId = Local.Id;
            info.RemoteCandidateId = Remote.Id;
            info.Nominated = Nominated;
            info.Priority = Priority;
            info.State = State;
            info.TransportId = transportId;
            info.TotalRoundTripTime = TotalRoundTripTime;
            info.CurrentRoundTripTime = LastRoundTripTime;
            info.BytesSent = BytesSent.Value;
            info.BytesReceived = BytesReceived.Value;
            info.ResponsesReceived = ResponsesReceived.Value;
            info.RequestsSent = RequestsSent.Value;
            return info;
        }

        /// <summary>
        /// Same data as GetStats, but the state is given as a string and the counters are passed
        /// through Report.ProcessInteger and ProcessLong with 0 into a nested report.
        /// </summary>
        public CandidatePairInfo GetInfo(string transportId)
        {
            var info = new CandidatePairInfo();
            info.Id = Id;
            info.LocalCandidateId = Local.Id;
            info.RemoteCandidateId = Remote.Id;
            info.Nominated = Nominated;
            info.Priority = Priority;
            info.State = CandidateUtility.CandidatePairStateToString(State);

            var report = new CandidatePairReport();
            report.TotalRoundTripTime = Report.ProcessInteger(TotalRoundTripTime, 0);
            report.CurrentRoundTripTime = Report.ProcessInteger(LastRoundTripTime, 0);
            report.BytesSent = Report.ProcessLong(BytesSent.Value, 0);
            report.BytesReceived = Report.ProcessLong(BytesReceived.Value, 0);
            report.ResponsesReceived = Report.ProcessLong(ResponsesReceived.Value, 0);
            report.RequestsSent = Report.ProcessLong(RequestsSent.Value, 0);

            info.Report = report;

            return info;
        }
    }
}
