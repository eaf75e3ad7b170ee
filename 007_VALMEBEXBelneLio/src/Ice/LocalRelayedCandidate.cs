/*
 * Keeps the TURN allocation behind a relayed ICE candidate alive, and tears it down when asked.
 * Each refresh and deallocate request is a scheduled item in the shared TransactionManager,
 * registered under the candidate Id. The item's SendMessageArgs callbacks route responses,
 * failures and timeouts back into the Process* methods. Those methods either push Expires forward,
 * which schedules the next refresh, or retry within the remaining time budget, or move RelayState
 * to Failed or Closed. Every RelayState change fires OnRelayStateChanged under Lock and can close
 * or fail the base candidate State. The constructor only records the expiry, so
 * StartScheduleRefreshTransactions must be called to begin refreshing.
 */
using System;
using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Stun.Turn;
namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// https://tools.ietf.org/html/rfc5766#section-5.2
    /// </summary>
    internal class LocalRelayedCandidate : Candidate
    {
        /// <summary>
        /// Absolute expiry time of the allocation on the scheduler clock. The constructor writes
        /// this field directly, so no refresh is scheduled at construction.
        /// </summary>
        private long _Expires = 0;
        private long Expires
        {
            get { return _Expires; }
            // A changed value cancels any pending refresh and queues one timed from the new
            // expiry, so the replaced item does not also fire. An unchanged value leaves the
            // schedule alone.
            set
            {
                if (value != _Expires)
                {
                    lock (Lock)
                    {
                        _Expires = value;
                        if (!String.IsNullOrEmpty(_RefreshItemId))
                        {
                            _transactionManager.Remove(_RefreshItemId, Id);
                        }

                        ScheduledItem scheduledItem = GenerateAllocationRefreshScheduledItem();
                        _RefreshItemId = _transactionManager.AddTransaction(scheduledItem, Id);
                    }
                }
            }
        }

        /// <summary>
        /// Current server nonce, read each time a request is built. Updating it after a stale-nonce
        /// error makes later requests carry the new value.
        /// </summary>
        internal string Nonce
        {
            get;
            set;
        }

        private readonly string _TurnUsername;
        private readonly string _TurnPassword;
        private readonly string _turnRealm;
        private readonly TransportAddress _TurnServer;
        public TransportAddress TurnServer
        {
            get
            {
                return _TurnServer;
            }
        }

        /// <summary>
        /// Every item this class adds is registered under the candidate Id, which ProcessDSMFailure
        /// uses to remove them all in one call.
        /// </summary>
        readonly TransactionManager _transactionManager;
        /// <summary>
        /// Random per instance, taken from a new Guid, so candidates with identical addresses do
        /// not share a hash code.
        /// </summary>
        readonly int _hashCode;

        /// <summary>
        /// Retry window for the deallocate transaction. Refreshes use a fixed 15000 instead.
        /// </summary>
        private readonly int _stunRequestTimeout = ScheduledItem.Unset;
        /// <summary>
        /// Id of the pending deallocate transaction, or null once it has finished.
        /// </summary>
        private string _DeallocateItemId;

        /// <summary>
        /// True while a refresh transaction id is held. The refresh handlers check it, so late
        /// callbacks after StopRelayTransactions can neither reschedule nor fail the candidate.
        /// </summary>
        private bool RefreshScheduled
        {
            get { return !String.IsNullOrEmpty(_RefreshItemId); }
        }

        private string _RefreshItemId;

        /// <summary>
        /// Invoked synchronously with the new state on every change, while Lock is held.
        /// </summary>
        public Action1<LocalRelayedCandidateState> OnRelayStateChanged
        {
            get;
            set;
        }

        private LocalRelayedCandidateState _RelayState = LocalRelayedCandidateState.New;
        public LocalRelayedCandidateState RelayState
        {
            get
            {
                return _RelayState;
            }

            // Notifies first, then mirrors the relay state onto the base State. Closing or Closed
            // closes a Ready candidate, and Failed fails it. Other transitions, and candidates
            // that are not Ready, keep their State. Setting the same value again does nothing.
            private set
            {
                lock (Lock)
                {
                    if (value != _RelayState)
                    {
                        _RelayState = value;

                        var handler = OnRelayStateChanged;
                        if (handler != null)
                        {
                            handler(_RelayState);
                        }

                        if (_RelayState == LocalRelayedCandidateState.Closing || _RelayState == LocalRelayedCandidateState.Closed)
                        {
                            if (State == LocalCandidateState.Ready)
                            {
                                State = LocalCandidateState.Closed;
                            }
                        }
                        else if (_RelayState == LocalRelayedCandidateState.Failed)
                        {
                            if (State == LocalCandidateState.Ready)
                            {
                                State = LocalCandidateState.Failed;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Indicates whether the candidate is open (either active or refreshing).
        /// </summary>
        public bool Open
        {
            get { return _RelayState == LocalRelayedCandidateState.Allocated || _RelayState == LocalRelayedCandidateState.Refreshing; }
        }

        public override int GetHashCode()
        {
            return _hashCode;
        }

        public LocalRelayedCandidate(
            object lockObject,
            string foundation,
            ProtocolType protocol,
            string address,
            int port,
            string relatedAddress,
            int relatedPort,
            long lifetime,
            string turnUserName,
            string turnPassword,
            string nonce,
            string turnRealm,
            TransportAddress server,
            TransactionManager manager,
            int stunRequestTimeout) : this(lockObject, foundation, protocol, address, port, relatedAddress, relatedPort, lifetime, turnUserName, turnPassword, nonce, turnRealm, server, manager, stunRequestTimeout, null)
        {
        }

        public LocalRelayedCandidate(
            object lockObject,
            string foundation,
            ProtocolType protocol,
            string address,
            int port,
            string relatedAddress,
            int relatedPort,
            long lifetime,
            string turnUserName,
            string turnPassword,
            string nonce,
            string turnRealm,
            TransportAddress server,
            TransactionManager manager,
            int stunRequestTimeout,
            LogContext context) : base(lockObject, foundation, protocol, address, port, CandidateType.Relayed, relatedAddress, relatedPort, context)
        {
            // Lifetime is in seconds, so 600 gives an expiry 600000 after the current scheduler
            // time. OnRelayStateChanged cannot have been assigned yet, so the initial state is set
            // without a notification.
            _Expires = Scheduler.GetCurrentTime() + lifetime * 1000;
            // A zero or negative lifetime means nothing is allocated, so the candidate starts
            // Closed and Open is false.
            if (lifetime > 0)
            {
                RelayState = LocalRelayedCandidateState.Allocated;
            }
            else
            {
                RelayState = LocalRelayedCandidateState.Closed;
            }
            _TurnServer = server;
            _TurnUsername = turnUserName;
            _TurnPassword = turnPassword;
            Nonce = nonce;
            _turnRealm = turnRealm;
            _transactionManager = manager;
            _hashCode = Guid.NewGuid().GetHashCode();
            _stunRequestTimeout = stunRequestTimeout;
        }

        /// <summary>
        /// Schedules the first refresh only when the relay is Allocated and no refresh is pending.
        /// The early return keeps a second call from queuing a duplicate. Later refreshes are
        /// chained by ProcessRefreshResponse through Expires.
        /// </summary>
        public void StartScheduleRefreshTransactions()
        {
            lock (Lock)
            {
                if (RefreshScheduled && Open)
                    return;

                lock (Lock)
                {
                    if (RelayState == LocalRelayedCandidateState.Allocated)
                    {
                        ScheduledItem scheduledItem = GenerateAllocationRefreshScheduledItem();
                        _RefreshItemId = _transactionManager.AddTransaction(scheduledItem, Id);
                    }
                }
            }        
        }

        /// <summary>
        /// With no refresh pending, an Allocated relay is marked Closed, a Refreshing one throws,
        /// and other states are left as they are. With a refresh pending, that refresh is cancelled
        /// first. Then either a deallocation is sent, or the state passes through Closing to Closed
        /// at once, firing the handler twice.
        /// </summary>
        public void StopRelayTransactions(bool deallocate)
        {
            lock (Lock)
            {
                if (!RefreshScheduled)
                {
                    if (RelayState == LocalRelayedCandidateState.Allocated)
                    {
                        RelayState = LocalRelayedCandidateState.Closed;
                    }
                    else if (RelayState == LocalRelayedCandidateState.Refreshing)
                    {
                        throw new Exception(string.Format("Inconsistent state {0} of the local relayed candidate when stop request received.", RelayState.ToString()));
                    }
                }
                else
                {
                    // Clearing the id makes RefreshScheduled false, so a callback still in flight
                    // for the cancelled refresh cannot mark the candidate Failed.
                    if (_transactionManager != null && !String.IsNullOrEmpty(_RefreshItemId))
                    {
                        _transactionManager.Remove(_RefreshItemId, Id);
                        _RefreshItemId = null;
                    }

                    if (deallocate)
                    {
                        // the _closed state will be set async once deallocate is successful or fails
                        Deallocate();
                    }
                    else
                    {
                        RelayState = LocalRelayedCandidateState.Closing;
                        RelayState = LocalRelayedCandidateState.Closed;
                    }                    
                }
            }            
        }

        // Implementation of described logic https://tools.ietf.org/html/rfc5766#section-5.2 
        private ScheduledItem GenerateAllocationRefreshScheduledItem()
        {
            // Builds an authenticated Refresh from the long-term credential key (username, realm,
            // password) and the nonce current at build time.
            var refreshRequest = new VALMEBEX.BelneLio.Stun.Turn.RefreshRequest();
            refreshRequest.SetUsername(new VALMEBEX.BelneLio.Stun.UsernameAttribute(_TurnUsername));
            refreshRequest.SetRealm(new VALMEBEX.BelneLio.Stun.RealmAttribute(_turnRealm));
            refreshRequest.SetNonce(new VALMEBEX.BelneLio.Stun.NonceAttribute(Nonce));
            refreshRequest.SetMessageIntegrity(new VALMEBEX.BelneLio.Stun.MessageIntegrityAttribute(VALMEBEX.BelneLio.Stun.Utility.CreateLongTermKey(_TurnUsername, _turnRealm, _TurnPassword)));

            // The server's answer goes to ProcessRefreshResponse, and send failures go to
            // ProcessRefreshExecutionFailed.
            var sendMessageArgs = new SendMessageArgs(refreshRequest, this.TurnServer)
                {
                    RelayPassword = _TurnPassword,
                    OnResponse = ProcessRefreshResponse,
                    OnFailure = ProcessRefreshExecutionFailed
                };

            // Fires one minute before expiry and is never negative. With Expires 600000 after now,
            // the delay is 540000; with under a minute left it is 0 and the refresh goes out at
            // once.
            int delay = MathAssistant.Max(0, (int)(Expires - Scheduler.GetCurrentTime() - 60 * 1000));
            // Retries back off by a factor of 2. If the transaction gives up,
            // ProcessRefreshTimedout takes over.
            var scheduledItem = new ScheduledItem(SendStunAndInsertAttemptMessage, delay, 100, 15000, ScheduledItem.Unset)
                {
                    State = sendMessageArgs,
                    IntervalBackoffMultiplier = 2,
                    TimeoutCallback = ProcessRefreshTimedout
                };
            return scheduledItem;
        }

        /// <summary>
        /// Also called by ProcessRefreshResponse when its retry budget runs out. Removes the item,
        /// then ProcessRefreshFailure records an IceRefreshTimeout error.
        /// </summary>
        private void ProcessRefreshTimedout(ScheduledItem item)
        {
            var sendMessageArgs = (SendMessageArgs)item.State;
            _transactionManager.Remove(item, Id);

            TransportAddress address = this.TransportAddress;
            // A missing local address is logged as an empty string rather than throwing.
            string addressStr = address == null ? String.Empty : address.ToString();
            var msg = string.Format("Refresh request request from {2} to {0}:{1} timed out.", sendMessageArgs.Address.IPAddress, sendMessageArgs.Address.Port.ToString(), addressStr);
            Log.Error(LogContext, msg);
            var error = new Error(ErrorCode.IceRefreshTimeout, new Exception(msg));
            ProcessRefreshFailure(error);
        }

        /// <summary>
        /// Transport-level failure of the refresh. A null Error is logged with an empty description
        /// and passed on as is.
        /// </summary>
        private void ProcessRefreshExecutionFailed(SendRequestFailureArgs e)
        {
            var error = e.Error;
            string str = error != null ? error.GetDescription() : "";
            Log.Error(LogContext, string.Format(string.Format("Refresh request failed for {0}. {1}", ToString(), str)));
            ProcessRefreshFailure(error);
        }

        private void ProcessRefreshResponse(SendRequestSuccessArgs e)
        {
            // Replies of any other message type are ignored, and the transaction is left running.
            if (!(e.Response is VALMEBEX.BelneLio.Stun.Turn.RefreshResponse))
                return;

            var item = e.Item;
            var sendMessageArgs = (SendMessageArgs)item.State;

            long currentTime = Scheduler.GetCurrentTime();
            // Retry budget left: the item's lifetime limit plus its first invocation time, minus
            // now. With a limit of 15000, a first invocation at 1000 and now at 9000, 7000 remain.
            int lifetimeRemaining = (int)(item.InvocationLifetimeLimit + item.OriginalInvocationTime - currentTime);

            Error error = DatagramSocketManager.ValidateResponse(sendMessageArgs, e.Response, e.RemoteAddress);
            int instantaneousRtt = TransactionManager.CalculateInstantaneousRtt(false, e, true, currentTime);
            // RTT estimates are updated from any answered refresh, even one that fails validation
            // below.
            if (instantaneousRtt > 0)
            {
                LastRelayServerRoundTripTime = TransactionManager.CalculateInstantaneousRtt(false, e, true, currentTime);
                SmoothedRelayServerRoundTripTime = TransactionManager.CalculateSmoothedRtt(instantaneousRtt, SmoothedRelayServerRoundTripTime);
            }
            if (error == null)
            {
                VALMEBEX.BelneLio.Stun.Turn.LifetimeAttribute lifetime = e.Response.GetLifetime();
                // Setting Expires queues the next refresh one minute before the new expiry. If the
                // response has no lifetime or refreshing was stopped, nothing new is queued.
                if (lifetime != null && RefreshScheduled)
                {
                    if (Log.IsDebugEnabled)
                    {
                        Log.Debug(LogContext, string.Format("Allocation extended by {0} seconds for {1}.", lifetime.Lifetime.ToString(), ToString()));
                    }
                    Expires = currentTime + (lifetime.Lifetime * 1000);
                }
                // The answered item is removed after Expires has queued its successor.
                _transactionManager.Remove(item, Id);

                return;
            }
            else if (error.Code == ErrorCode.StunStaleNonce)
            {
                // Storing the server's new nonce lets the regenerated request below use it.
                var staleNonceError = (VALMEBEX.BelneLio.Stun.StaleNonceError)error;
                Nonce = staleNonceError.Nonce.Value;
            }
            else if (error.Code == ErrorCode.StunServerError)
            {
                // retry as per https://tools.ietf.org/html/rfc5766#section-6.2 step 19
            }
            else
            {
                // Any other validation error ends refreshing and marks the relay Failed.
                var msg = string.Format("Refresh request failed for {0}. {1}", ToString(), error.GetDescription());
                Error refreshError = new Error(ErrorCode.IceRefreshError, new Exception(msg));
                Log.Error(LogContext, string.Format(msg));
                ProcessRefreshFailure(refreshError);
                return;
            }

            // Stale-nonce and server errors reach this point. The retry is a newly built item, so
            // it carries the current nonce. Its lifetime limit is set to what is left, so repeated
            // retries share the original window instead of restarting it. The 20 delay overrides
            // the one-minute-before-expiry delay.
            if (lifetimeRemaining > 0 && RefreshScheduled)
            {
                // Resend the the refresh request
                _transactionManager.Remove(item, Id);
                ScheduledItem scheduledItem = GenerateAllocationRefreshScheduledItem();
                scheduledItem.InvocationLifetimeLimit = lifetimeRemaining;
                scheduledItem.Delay = 20;
                lock (Lock)
                {
                    // A relay that was closed while the response was in flight is not refreshed
                    // again.
                    if (RelayState != LocalRelayedCandidateState.Closed)
                    {
                        _RefreshItemId = _transactionManager.AddTransaction(scheduledItem, Id);
                    }
                }
            }
            else
            {
                // No budget left, or refreshing was stopped, so the response is handled as a
                // timeout.
                ProcessRefreshTimedout(item);
            }
        }

        /// <summary>
        /// Acts only while a refresh is pending, so failures arriving after StopRelayTransactions
        /// are ignored. Otherwise it cancels the refresh, stores the error on the candidate and
        /// moves to Failed, which also fails a Ready base candidate.
        /// </summary>
        private void ProcessRefreshFailure(Error error)
        {
            lock (Lock)
            {
                if (RefreshScheduled)
                {
                    if (_transactionManager != null)
                    {
                        _transactionManager.Remove(_RefreshItemId, Id);
                        _RefreshItemId = null;
                    }

                    Error = error;
                    RelayState = LocalRelayedCandidateState.Failed;
                }
            }
        }

        /// <summary>
        /// Asks the server to delete the allocation by sending a Refresh with lifetime 0. The state
        /// moves to Closing now and reaches Closed only through one of the deallocate callbacks.
        /// </summary>
        public void Deallocate()
        {
            RelayState = LocalRelayedCandidateState.Closing;

            var deallocateRefreshRequest = new VALMEBEX.BelneLio.Stun.Turn.RefreshRequest();
            deallocateRefreshRequest.SetLifetime(new VALMEBEX.BelneLio.Stun.Turn.LifetimeAttribute(0));
            deallocateRefreshRequest.SetUsername(new VALMEBEX.BelneLio.Stun.UsernameAttribute(_TurnUsername));
            deallocateRefreshRequest.SetRealm(new VALMEBEX.BelneLio.Stun.RealmAttribute(_turnRealm));
            deallocateRefreshRequest.SetNonce(new VALMEBEX.BelneLio.Stun.NonceAttribute(Nonce));
            deallocateRefreshRequest.SetMessageIntegrity(new VALMEBEX.BelneLio.Stun.MessageIntegrityAttribute(VALMEBEX.BelneLio.Stun.Utility.CreateLongTermKey(_TurnUsername, _turnRealm, _TurnPassword)));

            var sendMessageArgs = new SendMessageArgs(deallocateRefreshRequest, this.TurnServer)
                {
                    RelayPassword = _TurnPassword,
                    OnResponse = ProcessDeallocateResponse,
                    OnFailure = ProcessDeallocateExecutionFailed
                };

            // Sent at once (delay 0) with the retry window given to the constructor, backing off
            // by a factor of 2.
            var scheduledItem = new ScheduledItem(SendStunMessage, 0, 100, _stunRequestTimeout, ScheduledItem.Unset)
                {
                    State = sendMessageArgs,
                    IntervalBackoffMultiplier = 2,
                    TimeoutCallback = ProcessDeallocateTimedout
                };
            _DeallocateItemId = _transactionManager.AddTransaction(scheduledItem, Id);
        }

        /// <summary>
        /// Success, allocation mismatch and any other error all end in Closed. Only stale-nonce and
        /// server errors are retried.
        /// </summary>
        private void ProcessDeallocateResponse(SendRequestSuccessArgs e)
        {
            if (!(e.Response is VALMEBEX.BelneLio.Stun.Turn.RefreshResponse))
                return;

            var item = e.Item;
            var sendMessageArgs = (SendMessageArgs)item.State;
            int lifetimeRemaining = (int)(item.InvocationLifetimeLimit + item.OriginalInvocationTime - Scheduler.GetCurrentTime());

            Error error = DatagramSocketManager.ValidateResponse(sendMessageArgs, e.Response, e.RemoteAddress);
            if (error == null)
            {
                _transactionManager.Remove(item, Id);
                Log.Debug(LogContext, String.Format("Local relayed candidate {0} was successfully deallocated on the relay server.", ToString()));
                _DeallocateItemId = null;
                RelayState = LocalRelayedCandidateState.Closed;
                return;
            }
            else if (error.Code == ErrorCode.StunStaleNonce)
            {
                // Unlike the refresh path, the same item is resent, so its stored message is
                // patched with the new nonce.
                var staleNonceError = (VALMEBEX.BelneLio.Stun.StaleNonceError)error;
                Nonce = staleNonceError.Nonce.Value;
                ((SendMessageArgs)item.State).Message.SetNonce(new VALMEBEX.BelneLio.Stun.NonceAttribute(Nonce));
            }
            else if (error.Code == ErrorCode.StunServerError)
            {
                // retry as per https://tools.ietf.org/html/rfc5766#section-6.2 step 19
            }
            else if (error.Code == ErrorCode.StunTurnAllocationMismatch)
            {
                // The server reports no matching allocation, so there is nothing left to delete.
                _transactionManager.Remove(item, Id);
                _DeallocateItemId = null;
                RelayState = LocalRelayedCandidateState.Closed;
                return;
            }
            else
            {
                if (Log.IsDebugEnabled)
                {
                    Log.Debug(LogContext, string.Format("Deallocate failed for {0}. {1}", ToString(), error.GetDescription()));
                }
                _DeallocateItemId = null;
                _transactionManager.Remove(item, Id);
                RelayState = LocalRelayedCandidateState.Closed;
                return;
            }

            // Retries resend the same item after 20 with its remaining window. Once the window is
            // used up, the relay is closed anyway.
            if (lifetimeRemaining > 0)
            {
                _transactionManager.Remove(item, Id);
                item.InvocationLifetimeLimit = lifetimeRemaining;
                item.Delay = 20;
                _transactionManager.AddTransaction(item, Id);
            }
            else
            {
                if (Log.IsWarnEnabled)
                {
                    Log.Warn(LogContext, string.Format("Deallocate failed for {0} after several attempts. {1}", ToString(), error.GetDescription()));
                }
                lock (Lock)
                {
                    RelayState = LocalRelayedCandidateState.Closed;
                }
            }
        }

        /// <summary>
        /// A deallocation that never got an answer still ends in Closed.
        /// </summary>
        private void ProcessDeallocateTimedout(ScheduledItem item)
        {
            if (Log.IsWarnEnabled)
            {
                Log.Warn(LogContext, string.Format("Deallocate timed out for {0} after several attempts.", ToString()));
            }

            _transactionManager.Remove(item, Id);
            RelayState = LocalRelayedCandidateState.Closed;
        }

        /// <summary>
        /// A send failure removes the tracked deallocate transaction and closes the relay.
        /// </summary>
        private void ProcessDeallocateExecutionFailed(SendRequestFailureArgs e)
        {
            if (Log.IsWarnEnabled)
            {
                Log.Warn(LogContext, string.Format("Deallocate timed out for {0}.", ToString()));
            }

            if (_transactionManager != null && !String.IsNullOrEmpty(_DeallocateItemId))
            {
                _transactionManager.Remove(_DeallocateItemId, Id);
                _DeallocateItemId = null;
            }
            RelayState = LocalRelayedCandidateState.Closed;
        }

        /// <summary>
        /// Drops every transaction registered under this Id, refresh and deallocate alike, and
        /// closes the relay without contacting the server.
        /// </summary>
        internal void ProcessDSMFailure()
        {
            lock (Lock)
            {
                if (_transactionManager != null)
                {
                    _transactionManager.Remove(Id);
                    _RefreshItemId = null;
                    _DeallocateItemId = null;
                }

                RelayState = LocalRelayedCandidateState.Closed;
            }
        }

        /// <summary>
        /// Builds, but does not send, an authenticated CreatePermission for one peer IP. The port
        /// is 0 because TURN permissions cover an IP address regardless of port. The transaction id
        /// is passed in because XOR-PEER-ADDRESS encoding uses it.
        /// </summary>
        internal VALMEBEX.BelneLio.Stun.Turn.CreatePermissionRequest GeneratePermissionRequest(string ipAddress)
        {
            var permissionRequest = new VALMEBEX.BelneLio.Stun.Turn.CreatePermissionRequest();
            permissionRequest.SetXorPeerAddress(new VALMEBEX.BelneLio.Stun.Turn.XorPeerAddressAttribute(ipAddress, 0, permissionRequest.TransactionId));
            permissionRequest.SetUsername(new VALMEBEX.BelneLio.Stun.UsernameAttribute(_TurnUsername));
            permissionRequest.SetRealm(new VALMEBEX.BelneLio.Stun.RealmAttribute(_turnRealm));
            permissionRequest.SetNonce(new VALMEBEX.BelneLio.Stun.NonceAttribute(Nonce));
            permissionRequest.SetMessageIntegrity(new VALMEBEX.BelneLio.Stun.MessageIntegrityAttribute(VALMEBEX.BelneLio.Stun.Utility.CreateLongTermKey(_TurnUsername, _turnRealm, _TurnPassword)));
            
            return permissionRequest;
        }

        /// <summary>
        /// Most recent positive RTT sample to the TURN server, taken from a refresh response.
        /// </summary>
        public int LastRelayServerRoundTripTime
        {
            get;
            internal set;
        }

        /// <summary>
        /// Stays -1 until the first positive RTT sample, after which it holds the smoothed
        /// estimate.
        /// </summary>
        private int _SmoothedRelayServerRoundTripTime = -1;
        public int SmoothedRelayServerRoundTripTime
        {
            get
            {
                return _SmoothedRelayServerRoundTripTime;
            }
            set
            {
                _SmoothedRelayServerRoundTripTime = value;
            }
        }
    }
}
