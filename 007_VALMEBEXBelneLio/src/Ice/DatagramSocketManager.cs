/*
 * Runs ICE candidate gathering over one UDP socket. Start creates the host candidate, announces
 * reflexive candidates for configured public IPs and starts the receive loop.
 * GatherLocalNonHostCandidates then sends STUN Binding or TURN Allocate requests, with
 * ProcessServerResponse and the timeout handlers as callbacks. ListenReceiveSuccess unwraps TURN
 * Data indications and hands STUN messages to the transaction manager or to OnStunRequest; other
 * packets go to OnIncomingData. Server errors are retried against the same address or the next one
 * in the server's list, otherwise gathering is finalised. Start must run first: without a host
 * candidate no server request is sent, and a Complete manager rejects Start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace VALMEBEX.BelneLio.Ice
{
    internal class DatagramSocketManager : SocketManager
    {
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(DatagramSocketManager));
        private static ILog _Log = VALMEBEX.BelneLio.Log.GetLogger(typeof(DatagramSocketManager));
        /// <summary>
        /// Maps each server IP address to the one after it in the server's IPAddresses list;
        /// GatherLocalNonHostCandidates fills it in. For a list A, B, C it holds A→B and B→C, and C
        /// has no entry. Timeouts, error 440 and exhausted retry counts look up the current address
        /// here to fail over, so a missing entry means the last address has been tried and no
        /// further request is sent.
        /// </summary>
        private Dictionary<String, String> _OrderedIPAddresses = new Dictionary<String, String>();

        /// <summary>
        /// Determines if the socket of this socket manager is closed.
        /// </summary>
        private bool SocketIsClosed
        {
            get
            {
                // A manager with no socket counts as closed, so senders and the receive loop treat
                // a missing socket like a closed one.
                var socket = this.Socket;
                if (socket == null)
                {
                    return true;
                }

                return socket.IsClosed;
            }
        }

        /// <summary>
        /// The underlying datagram socket.
        /// </summary>
        public DatagramSocket Socket { get; private set; }

        /// <summary>
        /// Gets the precise local socket address of the underlying datagram socket.
        /// </summary>
        public TransportAddress LocalTransportAddress
        {
            get
            {
                var socket = this.Socket;
                // Returns null when there is no socket; a null local IP becomes an empty string so
                // an address can still be built with the bound port.
                TransportAddress address = null;
                if (socket != null)
                {
                    var ipAddress = socket.LocalIPAddress;
                    if (ipAddress == null)
                    {
                        ipAddress = String.Empty;
                    }
                    address = new TransportAddress(ipAddress, socket.LocalPort);
                }
                return address;
            }
        }

        /// <summary>
        /// Creates a new datagram socket manager using specified datagram socket managed by a specified transaction manager.
        /// </summary>
        /// <param name="lockObject">The lock object instance to sync with.</param>
        /// <param name="socket">The datagram socket used to create a new datagram socket manager.</param>
        /// <param name="manager">The transaction manager to track ICE transactions.</param>
        public DatagramSocketManager(object lockObject, DatagramSocket socket, TransactionManager manager)
            : this(lockObject, socket, manager, null)
        {
        }

        /// <summary>
        /// Creates a new datagram socket manager using specified datagram socket managed by a specified transaction manager.
        /// </summary>
        /// <param name="lockObject">The lock object instance to sync with.</param>
        /// <param name="socket">The datagram socket used to create a new datagram socket manager.</param>
        /// <param name="manager">The transaction manager to track ICE transactions.</param>
        /// <param name="context">The log instance to log to.</param>
        public DatagramSocketManager(object lockObject, DatagramSocket socket, TransactionManager manager, LogContext context)
            : base(lockObject, manager, context)
        {
            this.Protocol = ProtocolType.Udp;

            // The socket is required at construction and can't be replaced later because the
            // setter is private; every send, receive and candidate uses it.
            if (socket == null) throw new System.Exception("Socket cannot be null.");

            this.Socket = socket;
        }

        /// <summary>
        /// Set by Start. It serves as the base for server reflexive candidates and as the receiving
        /// candidate for unrelayed incoming data. While it is null,
        /// GatherLocalNonHostCandidatesForAddress sends nothing.
        /// </summary>
        internal Candidate LocalHostCandidate { get; private set; }

        /// <summary>
        /// Starts the datagram socket manager using specified server options.
        /// </summary>
        /// <param name="options">The options used to gather non-local candidates.</param>
        public override bool Start(GatherOptions options)
        {
            GatherOptions = options;

            lock (Lock)
            {
                // Start is refused with an exception while the manager is Gathering or Complete.
                // Any other state, including New, proceeds to build candidates.
                if (State == IceGatheringState.Gathering || State == IceGatheringState.Complete)
                {
                    var message = $"Could not start Datagram Socket Manager {Id}: it is in {State.ToString()} state.";
                    _Log.Debug(this.LogContext, message);
                    throw new System.Exception(message);
                }
                else
                {
                    try
                    {
                        // The host candidate uses the socket's own address and port and sends
                        // through this manager's SendStunMessage and SendApplicationData.
                        // Everything derived from it therefore goes out on the same socket.
                        var localHostFoundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.Host, Socket.LocalIPAddress, null, Protocol);
                        var localHostCandidate = new Candidate(Lock, localHostFoundation, Protocol, Socket.LocalIPAddress, Socket.LocalPort, CandidateType.Host, this.LogContext)
                        {
                            AdapterSpeed = Socket.AdapterSpeed,
                            DispatchStunMessage = SendStunMessage,
                            DispatchApplicationData = SendApplicationData,
                            RelayProtocol = Protocol
                        };
                        this.LocalHostCandidate = localHostCandidate;

                        // The host candidate is always created and stored, since reflexive
                        // candidates need it as their base, but it is announced only under the All
                        // policy.
                        if (GatherOptions.Policy == IceGatherPolicy.All)
                        {
                            RaiseLocalCandidate(localHostCandidate);
                        }

                        // Each configured public IP whose address type matches the host's becomes
                        // a server reflexive candidate on the host's port, with no server request.
                        // For example, with host port P and two public IPs of which one matches
                        // the host's type, one candidate is raised at that IP and port P. The
                        // Relay policy suppresses these candidates.
                        if (options.PublicIPAddresses != null && GatherOptions.Policy != IceGatherPolicy.Relay)
                        {
                            var localType = new TransportAddress(localHostCandidate.IPAddress, localHostCandidate.Port);
                            foreach (var publicIp in options.PublicIPAddresses)
                            {
                                var publicType = new TransportAddress(publicIp, localHostCandidate.Port);
                                if (localType.AddressType == publicType.AddressType)
                                {
                                    var foundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.ServerReflexive, publicIp, null, this.Protocol);
                                    var candidate = new LocalReflexiveCandidate(Lock, foundation, this.Protocol, publicIp, localHostCandidate.Port, CandidateType.ServerReflexive, localHostCandidate.IPAddress, localHostCandidate.Port, null)
                                    {
                                        RelayProtocol = this.Protocol,
                                        LocalHostBaseCandidate = localHostCandidate,
                                        DispatchApplicationData = localHostCandidate.DispatchApplicationData,
                                        DispatchStunMessage = localHostCandidate.DispatchStunMessage
                                    };

                                    RaiseLocalCandidate(candidate);
                                }
                            }
                        }

                        // Start completes gathering at once. GatherLocalNonHostCandidates later
                        // moves Complete back to Gathering when servers are queried.
                        State = IceGatheringState.Complete;
                    }
                    catch (System.Exception e)
                    {
                        // The exception is logged and rethrown, so State keeps its previous value
                        // and DoListen is never reached.
                        var message = $"Could not start Datagram Socket Manager {Id}:{e.ToString()}.";
                        _Log.Debug(this.LogContext, message);
                        throw;
                    }
                }
            }

            // Listening begins only after the lock is released and only when candidate creation
            // succeeded. Responses to later server requests arrive through this loop.
            DoListen();

            return true;
        }

        internal static Error ValidateResponse(SendMessageArgs sendRequestArgs, Stun.Message response, TransportAddress remoteAddress)
        {
            // Checks a server response against the request that produced it and returns null when
            // it is usable. The checks run in order: a Binding request must get a Binding
            // response, and the transaction IDs must match byte for byte. An ErrorResponse then
            // becomes StunInvalidErrorCode when it has no error code attribute, the specific error
            // from CreateStunError, or StunUnknownStunErrorCode when CreateStunError returns null.
            if ((sendRequestArgs.Message is Stun.BindingRequest) && !(response is Stun.BindingResponse))
            {
                return new Error(ErrorCode.StunInvalidResponseType, new System.Exception("Client generated a STUN Binding Request but received a message of the type other than Binding Response."));
            }

            if (!sendRequestArgs.Message.TransactionId.SequenceEquals(response.TransactionId))
            {
                return new Error(ErrorCode.StunInvalidTransactionId, new System.Exception(String.Format("Response transaction ID {0} does not match request transaction ID {1}.", response.TransactionId.ToHexString(), sendRequestArgs.Message.TransactionId.ToHexString())));
            }

            if (response.MessageType == Stun.MessageType.ErrorResponse)
            {
                var errorCodeAttribute = response.GetErrorCode();
                if (errorCodeAttribute == null)
                {
                    return new Error(ErrorCode.StunInvalidErrorCode, new System.Exception("Error response received, but no error code was supplied."));
                }
                else
                {
                    var stunError = Stun.Error.CreateStunError(errorCodeAttribute.Code, response);
                    if (stunError != null)
                    {
                        return stunError;
                    }
                    else
                    {
                        return new Error(ErrorCode.StunUnknownStunErrorCode, new System.Exception(String.Format("Server responded with an unknown error code ({0}).", errorCodeAttribute.Code.ToString())));
                    }
                }
            }

            return null;
        }

        private void ProcessServerResponse(SendRequestSuccessArgs successArgs)
        {
            // Only Binding and Allocate responses go on to processing; any other message matched
            // to a server transaction is ignored here.
            if (successArgs.Response is Stun.BindingResponse || successArgs.Response is Stun.Turn.AllocateResponse)
            {
                DoProcessServerResponse(successArgs);
            }
        }

        /// <summary>
        /// Handles a matched server response and returns true only for a valid success from the
        /// targeted address. A success creates relayed and/or server reflexive candidates. An error
        /// is either retried by issuing a fresh ServerBind or ServerAllocate, or ends in
        /// FinaliseGathering. The transaction is removed on every path; for error 440
        /// NextIpAllocateRequest removes it.
        /// </summary>
        private bool DoProcessServerResponse(SendRequestSuccessArgs successArgs)
        {
            var item = successArgs.Item;
            // The scheduled item's state is the SendMessageArgs of the original request, holding
            // the target address, the message, the relay password and the reflexive-candidate
            // flag.
            var sendRequestArgs = (SendMessageArgs)item.State;
            Error serverError = null;
            serverError = ValidateResponse(sendRequestArgs, successArgs.Response, successArgs.RemoteAddress);
            bool isAllocateRequest = successArgs.Response is Stun.Turn.AllocateResponse;
            String serverMethod = "STUN";
            if (isAllocateRequest)
            {
                serverMethod = "TURN";
            }

            if (serverError == null)
            {
                // A success that came from an address other than the one the request was sent to
                // is dropped without creating candidates.
                if (!successArgs.RemoteAddress.Equals(sendRequestArgs.Address))
                {
                    var message = string.Format("{2} server response source {0} does not match targeted endpoint {1}.", successArgs.RemoteAddress.ToString(), sendRequestArgs.Address.ToString(), serverMethod);
                    _Log.Debug(LogContext, message);
                    RemoveTransaction(item);
                    return false;
                }

                String srflxIpAddress = null; int srflxPort = 0;
                // XOR-MAPPED-ADDRESS is preferred and MAPPED-ADDRESS is the fallback. With
                // neither, srflxIpAddress stays null and srflxPort stays 0.
                Stun.XorMappedAddressAttribute xorMappedAddressAttribute = successArgs.Response.GetXorMappedAddress();
                if (xorMappedAddressAttribute != null)
                {
                    srflxIpAddress = xorMappedAddressAttribute.IPAddress;
                    srflxPort = xorMappedAddressAttribute.Port;
                }
                else
                {
                    var mappedAddressAttribute = successArgs.Response.GetMappedAddress();
                    if (mappedAddressAttribute != null)
                    {
                        srflxIpAddress = mappedAddressAttribute.IPAddress;
                        srflxPort = mappedAddressAttribute.Port;
                    }
                }

                if (isAllocateRequest)
                {
                    try
                    {
                        Stun.Turn.AllocateRequest request = (Stun.Turn.AllocateRequest)sendRequestArgs.Message;
                        String relayPassword = sendRequestArgs.RelayPassword;
                        // Username, realm and nonce are taken from the request that was sent, with
                        // empty strings when absent. They are passed to the relayed candidate
                        // together with the server address, transaction manager and timeout used
                        // by its refresh schedule.
                        String relayUsername = request.GetUsername() == null ? String.Empty : request.GetUsername().Value;
                        Stun.Turn.XorRelayedAddressAttribute xorRelayedAddressAttribute = successArgs.Response.GetXorRelayedAddress();
                        Stun.Turn.LifetimeAttribute lifetimeAttribute = successArgs.Response.GetLifetime();
                        String relayRealm = request.GetRealm() == null ? String.Empty : request.GetRealm().Value;
                        String relayNonce = request.GetNonce() == null ? String.Empty : request.GetNonce().Value;

                        // A wildcard relayed address is replaced by the IP the response came from,
                        // so the candidate carries a concrete address.
                        if (TransportAddress.IsAny(xorRelayedAddressAttribute.IPAddress))
                        {
                            xorRelayedAddressAttribute.IPAddress = successArgs.RemoteAddress.IPAddress;
                        }

                        var localRelayedFoundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.Relayed, xorRelayedAddressAttribute.IPAddress, successArgs.RemoteAddress, this.Protocol);
                        var localCandidate = new LocalRelayedCandidate(Lock, localRelayedFoundation, this.Protocol, xorRelayedAddressAttribute.IPAddress, xorRelayedAddressAttribute.Port, xorMappedAddressAttribute.IPAddress, xorMappedAddressAttribute.Port, lifetimeAttribute.Lifetime, relayUsername, relayPassword, relayNonce, relayRealm, sendRequestArgs.Address, this.TransactionManager, this.GatherOptions.StunRequestTimeout, this.LogContext)
                        {
                            AdapterSpeed = Socket.AdapterSpeed,
                            DispatchStunMessage = SendStunMessage,
                            DispatchApplicationData = SendApplicationData,
                            OnRelayStateChanged = ProcessRelayedCandidateStateChanged,
                            RelayProtocol = Protocol
                        };

                        // Measures the round trip to the relay from this response. A negative
                        // value means no usable sample, and the candidate's RTT fields are left
                        // unset. Otherwise the last RTT is stored and folded into the smoothed
                        // RTT.
                        var time = Scheduler.GetCurrentTime();
                        var relayServerRtt = TransactionManager.CalculateInstantaneousRtt(false, successArgs, true, time);
                        if (relayServerRtt >= 0)
                        {
                            localCandidate.LastRelayServerRoundTripTime = relayServerRtt;
                            localCandidate.SmoothedRelayServerRoundTripTime = TransactionManager.CalculateSmoothedRtt(relayServerRtt, localCandidate.SmoothedRelayServerRoundTripTime);
                        }

                        // The relayed candidate is announced before its refresh transactions are
                        // scheduled.
                        RaiseLocalCandidate(localCandidate);

                        localCandidate.StartScheduleRefreshTransactions();
                    }
                    catch (System.Exception e)
                    {
                        // Any exception while building the relayed candidate is only logged, so
                        // the server reflexive step below still runs.
                        var error = new Error(ErrorCode.IceLocalRelayedDatagramCandidateError, e);
                        _Log.Debug(LogContext, string.Format("Datagram Socket Manager: Could not process TURN server response: {0}", error.GetDescription()));
                    }
                }

                // For a TURN request this flag carries the raiseStun value, so one Allocate
                // response can yield both a relayed and a server reflexive candidate. The
                // reflexive candidate is based on the host candidate and sends application data
                // through the host's dispatcher.
                if (sendRequestArgs.RaiseServerReflexiveCandidates)
                {
                    try
                    {
                        var localSelfSrflxFoundation = Candidate.GenerateLocalCandidateFoundation(CandidateType.ServerReflexive, LocalHostCandidate.IPAddress, successArgs.RemoteAddress, this.Protocol);
                        var localSelfSrflxCandidate = new LocalReflexiveCandidate(Lock, localSelfSrflxFoundation, this.Protocol, srflxIpAddress, srflxPort, CandidateType.ServerReflexive, Socket.LocalIPAddress, Socket.LocalPort, null)
                        {
                            AdapterSpeed = Socket.AdapterSpeed,
                            DispatchStunMessage = SendStunMessage,
                            DispatchApplicationData = LocalHostCandidate.DispatchApplicationData,
                            RelayProtocol = Protocol,
                            LocalHostBaseCandidate = LocalHostCandidate
                        };

                        RaiseLocalCandidate(localSelfSrflxCandidate);
                    }
                    catch (System.Exception e)
                    {
                        var error = new Error(ErrorCode.IceLocalServerReflexiveCandidateError, e);
                        _Log.Debug(LogContext, string.Format("Datagram Socket Manager: Could not process STUN server response: {0}", error.GetDescription()));
                    }
                }
            }
            else
            {
                // STUN challenge response being handled below.
                String nonce = null;
                String realm = null;
                IntegerHolder previousSentStunRequests = null;
                int sentStunRequestsCount = 0;
                // The number of requests already sent to this server address decides below whether
                // another attempt is allowed. An address with no entry counts as zero.
                if (NumberOfStunRequests.TryGetValue(sendRequestArgs.Address.IPAddress, out previousSentStunRequests))
                {
                    sentStunRequestsCount = previousSentStunRequests.Value;
                }

                // A 401 challenge is answered only when the request carried neither nonce nor
                // realm. A request that already had them and is rejected with 401 again falls
                // through to the last else branch, and gathering is finalised.
                if (isAllocateRequest &&
                   serverError.Code == ErrorCode.StunUnauthorized &&
                   sendRequestArgs.Message.GetNonce() == null &&
                   sendRequestArgs.Message.GetRealm() == null)
                {
                    var unauthorizedItem = (Stun.UnauthorizedStunError)serverError;
                    if (unauthorizedItem.Nonce != null)
                    {
                        nonce = unauthorizedItem.Nonce.Value;
                    }

                    if (unauthorizedItem.Realm != null)
                    {
                        realm = unauthorizedItem.Realm.Value;
                    }
                }
                else if (isAllocateRequest &&
                    serverError.Code == ErrorCode.StunStaleNonce)
                {
                    // A stale nonce supplies the server's new nonce and realm. The retry itself
                    // happens further down, and only if the attempt count allows it.
                    var staleNonceItem = (Stun.StaleNonceError)serverError;
                    if (staleNonceItem.Nonce != null)
                    {
                        nonce = staleNonceItem.Nonce.Value;
                    }

                    if (staleNonceItem.Realm != null)
                    {
                        realm = staleNonceItem.Realm.Value;
                    }

                    String which = "";
                    if (sentStunRequestsCount < GatherOptions.TurnAllocateRequestLimit)
                    {
                        which = " Further attempts to establish server allocation will be made with an updated nonce.";
                    }
                    var message = string.Format("{3} server {0} reports error {1}.{2}", successArgs.RemoteAddress.ToString(), serverError.GetDescription(), which, serverMethod);
                    _Log.Debug(LogContext, message);
                }
                else if (serverError.Code == ErrorCode.StunTryAlternate)
                {
                    var tryAlternateItem = (Stun.TryAlternateStunError)serverError;
                    // The request args are pointed at the alternate server in place.
                    // ipAddressPreSwap below therefore reads the alternate address, and any retry
                    // goes there. The attempt count was read for the first server.
                    sendRequestArgs.Address = new TransportAddress(tryAlternateItem.AlternateServer.IPAddress, tryAlternateItem.AlternateServer.Port);
                    var which = "";
                    if (sentStunRequestsCount < GatherOptions.TurnAllocateRequestLimit)
                    {
                        if (isAllocateRequest)
                        {
                            which = " Attempts to establish server allocation with a new server will be made.";
                        }
                        else
                        {
                            which = " Attempts to establish server binding with a new server will be made.";
                        }
                    }
                    var message = string.Format("{2} server sent an instruction to try an alternate server {0}.{1}.", sendRequestArgs.Address.ToString(), which, serverMethod);
                    _Log.Debug(LogContext, message);
                }
                else if (serverError.Code == ErrorCode.StunAddressFamilyNotSupported)
                {
                    // Error 440 moves straight to the next address in the server's list with a
                    // fresh Allocate request that carries no nonce or realm.
                    var failargs = (SendMessageArgs)item.State;
                    Log.Debug(LogContext, string.Format("TURN server {0} reports error 440. Address family not supported.", failargs.Address.ToString()));
                    NextIpAllocateRequest(item);
                    return false;
                }
                else
                {
                    String which = "";
                    // An allocation mismatch raises OnAllocationMismatchException only while
                    // attempts remain. Both branches still finalise gathering and drop this
                    // transaction.
                    if (isAllocateRequest && serverError.Code == ErrorCode.StunTurnAllocationMismatch)
                    {
                        if (sentStunRequestsCount < GatherOptions.TurnAllocateRequestLimit)
                        {
                            which = string.Format("TURN allocate request to {0} from {1}: allocation mismatch detected. Further attempts to establish server allocation will be made.", successArgs.RemoteAddress.ToString(), this.Socket.LocalIPAddress);
                            _Log.Debug(LogContext, which);
                            OnAllocationMismatchException?.Invoke(this);
                        }
                        else
                        {
                            which = string.Format("TURN allocate request to {0} from {1}: allocation mismatch detected. No further attempts to establish server allocation will be made.", successArgs.RemoteAddress.ToString(), this.Socket.LocalIPAddress);
                            _Log.Debug(LogContext, which);
                        }
                    }
                    else
                    {
                        which = string.Format("{2} server {0} reports error {1}.", successArgs.RemoteAddress.ToString(), serverError.GetDescription(), serverMethod);
                        _Log.Debug(LogContext, which);
                    }
                    FinaliseGathering(serverError);
                    RemoveTransaction(item);
                    return false;
                }

                // Prepare the send request args.
                var ipAddressPreSwap = sendRequestArgs.Address.IPAddress;
                bool raiseSrflxSwap = false;
                bool stunSwap = false;
                // A Binding request retries the same address while its count is below
                // StunBindingRequestLimit, and an Allocate request while its count is below
                // TurnAllocateRequestLimit. For example, with a limit of 3 and 2 requests sent,
                // the same address is tried again with the new nonce and realm.
                bool turnSwap = !isAllocateRequest && sentStunRequestsCount < GatherOptions.StunBindingRequestLimit;
                bool turnAllocateSwap = isAllocateRequest && sentStunRequestsCount < GatherOptions.TurnAllocateRequestLimit;
                // Once the limit is reached, the next address from _OrderedIPAddresses is used
                // instead, and nonce and realm are cleared because they came from the previous
                // server. For example, with limit 3, three requests sent to A and the list A, B,
                // the retry goes to B. At the last address nothing is found and gathering is
                // finalised.
                String ipAddressPostSwap = ipAddressPreSwap;

                // Attempt to find ordered IP address.
                if (!turnSwap && !turnAllocateSwap && _OrderedIPAddresses.TryGetValue(ipAddressPreSwap, out ipAddressPostSwap))
                {
                    stunSwap = !isAllocateRequest;
                    raiseSrflxSwap = isAllocateRequest;
                    nonce = null;
                    realm = null;
                }

                // Re-send STUN challenge response.
                if (turnSwap || stunSwap || turnAllocateSwap || raiseSrflxSwap)
                {
                    if (!String.IsNullOrEmpty(nonce))
                    {
                        sendRequestArgs.Message.SetNonce(new Stun.NonceAttribute(nonce));
                    }

                    if (!String.IsNullOrEmpty(realm))
                    {
                        sendRequestArgs.Message.SetRealm(new Stun.RealmAttribute(realm));
                    }

                    if (isAllocateRequest)
                    {
                        // The new transaction reuses the original username, the possibly swapped
                        // address and the same callbacks, so its response also arrives through
                        // ProcessServerResponse. The old transaction is removed afterwards.
                        ServerAllocate(sendRequestArgs.Message.GetUsername().Value, sendRequestArgs.RelayPassword, ipAddressPostSwap, sendRequestArgs.Address.Port, sendRequestArgs.RaiseServerReflexiveCandidates, nonce, realm, SendServerAllocateStunMessage, ProcessServerResponse, SendAllocateRequestTimedout);
                    }
                    else
                    {
                        ServerBind(new TransportAddress(ipAddressPostSwap, sendRequestArgs.Address.Port), nonce, SendServerBindStunMessage, ProcessServerResponse, SendBindingRequestTimedout);
                    }
                    RemoveTransaction(item);
                    return false;
                }
                else
                {
                    // Can't recover.
                    FinaliseGathering(serverError);
                    RemoveTransaction(item);
                    return false;
                }
            }
            RemoveTransaction(item);

            return true;
        }

        /// <summary>
        /// Acts only when IsGathering is false. If any local candidate was raised, a manager still
        /// in Gathering becomes Complete and the error is discarded. With no candidates, the error
        /// is stored and the state becomes Failed.
        /// </summary>
        private void FinaliseGathering(Error err)
        {
            if (!IsGathering)
            {
                //if we have some candidates, just complete gathering
                if (LocalCandidates != null && LocalCandidates.Count > 0) {
                    lock (Lock) {
                        if (State == IceGatheringState.Gathering)
                        {
                            State = IceGatheringState.Complete;
                        }
                    }

                } else {
                    this.Error = err;
                    State = IceGatheringState.Failed;
                }
            }
        }

        /// <summary>
        /// Parses an incoming packet as STUN. A TURN Data indication is unwrapped: its DATA payload
        /// becomes the buffer, its XOR-PEER-ADDRESS becomes the sender, relayed is set to true, and
        /// the payload is parsed again. A null return with relayed true therefore means relayed
        /// application data. Any other message, a non-STUN packet or a swallowed exception leaves
        /// the buffer and address unchanged with relayed false.
        /// </summary>
        private Stun.Message PostProcess(DataBuffer buffer, TransportAddress address, out DataBuffer newBuffer, out TransportAddress newAddress, out bool relayed)
        {
            Stun.Message message = null;
            try
            {
                message = Stun.Message.ReadFrom(buffer);
                if (message != null && message is Stun.Turn.DataIndication)
                {
                    Stun.Turn.DataAttribute dataAttribute = message.GetData();
                    Stun.Turn.XorPeerAddressAttribute xorPeerAddressAttribute = message.GetXorPeerAddress();

                    newBuffer = dataAttribute.Data;
                    newAddress = new TransportAddress(xorPeerAddressAttribute.IPAddress, xorPeerAddressAttribute.Port);
                    relayed = true;

                    message = Stun.Message.ReadFrom(newBuffer);
                    return message;
                }
            }
            catch { }

            newBuffer = buffer;
            newAddress = address;
            relayed = false;
            return message;
        }

        private void SendServerBindStunMessage(ScheduledItem item)
        {
            var args = (SendMessageArgs)item.State;
            SendStunMessage(args);
        }

        private void SendServerAllocateStunMessage(ScheduledItem item)
        {
            var args = (SendMessageArgs)item.State;
            var message = args.Message;
            // Each invocation of the scheduled Allocate item writes its invocation count into a
            // transmit counter attribute before sending. Repeated sends of the same message
            // therefore carry different counter values.
            var attempts = item.InvocationCount;

            message.SetTransactionTransmitCounter(new Stun.TransactionTransmitCounterAttribute(attempts));

            SendStunMessage(args);
        }

        /// <summary>
        /// A send failure goes to the request's OnFailure callback, or is logged when there is
        /// none. Once the manager is Closed, failures are not reported at all.
        /// </summary>
        private void SendStunMessage(SendMessageArgs context)
        {
            Error error = null;
            if (!TryDispatchStunMessage(context, out error))
            {
                if (State != IceGatheringState.Closed)
                {
                    var onFailure = context.OnFailure;
                    var args = new SendRequestFailureArgs { CandidatePairId = context.CandidatePairId, Error = error, Address = context.Address, TurnRelay = context.TurnRelay };
                    if (onFailure != null)
                    {
                        onFailure(args);
                    }
                    else
                    {
                        _Log.Debug(LogContext, String.Format("Unable to send request: {0}", error.GetDescription()));
                    }
                }
            }
        }

        /// <summary>
        /// After a Binding timeout, a new request without a nonce goes to the next address in the
        /// server's list, but only if Server is set and such an address exists. This transaction is
        /// removed in either case.
        /// </summary>
        private void SendBindingRequestTimedout(ScheduledItem item)
        {
            var args = (SendMessageArgs)item.State;

            var localAddress = LocalTransportAddress;
            var localAddressStr = localAddress == null ? String.Empty : localAddress.ToString();
            _Log.Warn(LogContext, String.Format("Binding request from {1} to {0} timed out.", args.Address.ToString(), localAddressStr));

            var ipAddressPreSwap = args.Address.IPAddress;
            if (Server != null)
            {
                String ipAddressPostSwap = null;
                if (_OrderedIPAddresses.TryGetValue(ipAddressPreSwap, out ipAddressPostSwap))
                {
                    ServerBind(new TransportAddress(ipAddressPostSwap, args.Address.Port), null, SendServerBindStunMessage, ProcessServerResponse, SendBindingRequestTimedout);
                }
            }
            RemoveTransaction(item);
        }

        private void SendAllocateRequestTimedout(ScheduledItem item)
        {
            var args = (SendMessageArgs)item.State;

            var localAddress = LocalTransportAddress;
            var localAddressStr = localAddress == null ? String.Empty : localAddress.ToString();
            _Log.Warn(LogContext, String.Format("Allocate request from {1} to {0} timed out.", args.Address.ToString(), localAddressStr));

            NextIpAllocateRequest(item);
        }

        /// <summary>
        /// Shared by the Allocate timeout and the 440 error path: the next listed address gets a
        /// fresh Allocate request with no nonce or realm, so a new challenge starts. The current
        /// transaction is removed in either case.
        /// </summary>
        private void NextIpAllocateRequest(ScheduledItem item)
        {
            var args = (SendMessageArgs)item.State;

            var ipAddressPreSwap = args.Address.IPAddress;
            if (Server != null)
            {
                String ipAddressPostSwap = null;
                if (_OrderedIPAddresses.TryGetValue(ipAddressPreSwap, out ipAddressPostSwap))
                {
                    ServerAllocate(args.Message.GetUsername().Value, args.RelayPassword, ipAddressPostSwap, args.Address.Port, args.RaiseServerReflexiveCandidates, null, null, SendServerAllocateStunMessage, ProcessServerResponse, SendAllocateRequestTimedout);
                }
            }
            RemoveTransaction(item);
        }

        /// <summary>
        /// Writes the message into a pooled buffer sized by GetLength. TurnPreProcess, given the
        /// request's TurnRelay, produces the bytes and the destination that are actually sent. The
        /// pooled buffer is freed in the finally block, including when an exception is thrown. A
        /// closed socket, a send error or any exception returns false with an error.
        /// </summary>
        private bool TryDispatchStunMessage(SendMessageArgs e, out Error error)
        {
            try
            {
                if (SocketIsClosed)
                {
                    error = new Error(ErrorCode.SocketClosed, new System.Exception("Datagram socket is closed."));
                    return false;
                }
                else
                {
                    var buffer = _DataBufferPool.Take(e.Message.GetLength());
                    try
                    {
                        e.Message.WriteTo(buffer);

                        DataBuffer newBuffer = null;
                        TransportAddress destinationAddress = e.Address;
                        TurnPreProcess(buffer, destinationAddress, e.TurnRelay, out newBuffer, out destinationAddress);

                        if (!Socket.IsClosed)
                        {
                            error = Socket.Send(newBuffer, destinationAddress.IPAddress, destinationAddress.Port);
                            // Any error returned by Send is replaced by a generic SocketSendError,
                            // so the socket's own error detail is not passed on.
                            if (error != null)
                            {
                                error = new Error(ErrorCode.SocketSendError, new System.Exception("Unspecified socket send failure."));
                                return false;
                            }
                        }
                        error = null;
                        return true;
                    }
                    finally
                    {
                        buffer.Free();
                    }
                }
            }
            catch (System.Exception ex)
            {
                error = new Error(ErrorCode.SocketSendError, ex);
                _Log.Error(LogContext, String.Format("Could not send message: {0}", ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Sends payload data to the specified destination address.
        /// <remarks>
        /// This API must be in manner that does not depend on STUN or TURN messaging.
        /// This method is used by the ICE job to verify connectivity.
        /// </remarks>
        /// </summary>
        /// <param name="buffer">The payload data to send.</param>
        /// <param name="remote">The remote destination.</param>
        /// <param name="turnRelay">Specifies the address of the TURN relay if present.</param>
        protected override Error SendApplicationData(DataBuffer buffer, Candidate remote, TransportAddress turnRelay)
        {
            // Application data is refused before Start and after the manager is closing, closed or
            // failed. These guards return an error without changing state. A closed socket or a
            // send exception below does mark the manager Failed.
            if (State == IceGatheringState.Closed || State == IceGatheringState.Closing || State == IceGatheringState.Failed || State == IceGatheringState.New)
            {
                return new Error(ErrorCode.SocketManagerInvalidState, String.Format("Attempt to send message while Datagram Socket Manager in {0} state.", State.ToString()));
            }

            if (remote == null)
            {
                return new Error(ErrorCode.SocketManagerInvalidState, "Attempted to send payload data to null candidate.");
            }

            if (buffer == null)
            {
                return new Error(ErrorCode.SocketManagerInvalidState, "Attempted to send null payload data.");
            }

            if (SocketIsClosed)
            {
                Error = new Error(ErrorCode.SocketClosed, new System.Exception("Could not send application data: socket is closed."));
                State = IceGatheringState.Failed;
                return Error;
            }

            try
            {
                var destinationAddress = remote.TransportAddress;
                DataBuffer newBuffer = null;
                TurnPreProcess(buffer, destinationAddress, turnRelay, out newBuffer, out destinationAddress);
                if (!Socket.IsClosed)
                {
                    // When TurnPreProcess returns a destination object other than the candidate's
                    // own address, the send is logged as going over the relay.
                    if (!ReferenceEquals(destinationAddress, remote.TransportAddress))
                    {
                        _Log.Verbose(LogContext, string.Format("Sending over relay address {0} to remote address {1}", destinationAddress.ToString(), remote.TransportAddress.ToString()));
                    }
                    return Socket.Send(newBuffer, destinationAddress.IPAddress, destinationAddress.Port);
                }

                Error = new Error(ErrorCode.SocketClosed, new System.Exception("Could not send application data: socket is not open."));
                State = IceGatheringState.Failed;
                return Error;
            }
            catch (System.Exception ex)
            {
                if(_Log.IsDebugEnabled) _Log.Debug(this.LogContext, "Could not send on socket.", ex);
                Error = new Error(ErrorCode.SocketSendError, ex);
                State = IceGatheringState.Failed;
                return Error;
            }
        }

        /// <summary>
        /// Closes the underlying datagram socket. This API does NOT lock, and should only be used under lock.
        /// </summary>
        protected override void CloseSocket()
        {
            // Only an open socket is closed. The messages for a missing or already closed socket
            // are logged only while the manager is not terminating.
            var socket = this.Socket;
            if (socket != null && !socket.IsClosed)
            {
                socket.Close();
                _Log.Debug(LogContext, String.Format("Closed socket for socket manager {0}.", Id));
            }
            else if (socket == null && !IsTerminatingOrTerminated)
            {
                _Log.Debug(LogContext, String.Format("Could not close socket for socket manager {0}: no socket instantiated - nothing to close.", Id));
            }
            else if (socket.IsClosed && !IsTerminatingOrTerminated)
            {
                _Log.Debug(LogContext, String.Format("Could not close socket for socket manager {0}: socket already closed.", Id));
            }
        }

        internal override string LocalIpAddress
        {
            get
            {
                // Without a socket, the local IP reads as an empty string and the local port below
                // reads as 0.
                if(Socket != null)
                {
                    return Socket.LocalIPAddress;
                }
                return string.Empty;
            }
        }
        internal override int LocalPort
        {
            get
            {
                if(Socket != null)
                {
                    return Socket.LocalPort;
                }
                return 0;
            }
        }

        internal override long AdapterSpeed
        {
            get
            {
                // The speed was copied from the socket into the host candidate in Start, so this
                // reads 0 until Start has run.
                if(LocalHostCandidate != null)
                {
                    return LocalHostCandidate.AdapterSpeed;
                }
                return 0;
            }
        }

        /// <summary>
        /// Begin listening on the underlying datagram socket.
        /// </summary>
        private void DoListen()
        {
            // Posts one asynchronous receive, and ListenReceiveSuccess calls DoListen again to
            // keep the loop going. With no socket or a closed one, this manager's transactions are
            // removed and the state becomes Closed unless it is already Closed or Failed.
            var socket = this.Socket;
            if (socket != null && !SocketIsClosed)
            {
                socket.ReceiveAsync(ListenReceiveSuccess, ListenReceiveFailure);
            }
            else
            {
                this.TransactionManager.Remove(this.Id);
                lock (this.Lock)
                {
                    if (this.State != IceGatheringState.Closed && this.State != IceGatheringState.Failed)
                    {
                        this.State = IceGatheringState.Closed;
                    }
                }
            }

        }

        private void ListenReceiveSuccess(DataBuffer buffer, string remoteIPAddress, int remotePort)
        {
            bool relayed = false;
            var remoteAddress = new TransportAddress(remoteIPAddress, remotePort);
            // PostProcess replaces buffer and remoteAddress with the unwrapped payload and peer
            // address for relayed packets. remoteIPAddress and remotePort still hold the relay
            // server's address.
            Stun.Message message = this.PostProcess(buffer, remoteAddress, out buffer, out remoteAddress, out relayed);

            // A non-STUN packet goes to OnIncomingData against the host candidate, or, for relayed
            // data, against the relayed candidate registered for that relay server.
            if (message == null)
            {
                var localCandidate = this.LocalHostCandidate;
                if (relayed)
                {
                    // The lookup key is the relay server's address as formatted by
                    // TransportAddress.ToString. An unknown relay logs an error and the packet is
                    // dropped.
                    TransportAddress localServerReflexive = new TransportAddress(remoteIPAddress, remotePort);
                    LocalRelayedCandidate localRelayedCandidate = null;
                    if (!LocalRelayedCandidates.TryGetValue(localServerReflexive.ToString(), out localRelayedCandidate))
                    {
                        _Log.Error(LogContext, String.Format("Could not find local server relayed candidate matching incoming binding request for remote IP {0} and relay server {1}:{2}.", remoteAddress.IPAddress, remoteIPAddress, remotePort.ToString()));
                        return;
                    }
                    localCandidate = localRelayedCandidate;
                }

                if (buffer != null)
                {
                    OnIncomingData(buffer, localCandidate, remoteAddress);
                }
            }
            else
            {
                // Pending transactions are keyed by the Base64 text of the transaction ID, so the
                // response is matched on that key.
                var key = Base64.EncodeBuffer(message.TransactionId);

                var sendRequestSuccessArgs = new SendRequestSuccessArgs
                {
                    RemoteAddress = remoteAddress,
                    Response = message,
                    Relayed = relayed
                };

                // Only a Binding request that matches no pending transaction is passed to
                // OnStunRequest, together with the candidate it arrived on. Any other unmatched
                // STUN message is dropped.
                if (!TransactionManager.TryTriggerOnResponse(key, sendRequestSuccessArgs) && message is Stun.BindingRequest)
                {
                    var localCandidate = this.LocalHostCandidate;
                    if (relayed)
                    {
                        TransportAddress localServerReflexive = new TransportAddress(remoteIPAddress, remotePort);
                        LocalRelayedCandidate localRelayedCandidate = null;
                        if (!LocalRelayedCandidates.TryGetValue(localServerReflexive.ToString(), out localRelayedCandidate))
                        {
                            _Log.Error(LogContext, String.Format("Could not find local server relayed candidate matching incoming binding request for remote IP {0} and relay server {1}:{2}.", remoteAddress.IPAddress, remoteIPAddress, remotePort.ToString()));
                            return;
                        }
                        localCandidate = localRelayedCandidate;
                    }

                    OnStunRequest?.Invoke(message, localCandidate, remoteAddress);
                }
            }

            // The next receive is posted unless the manager has ended as Closed or Failed.
            if (this.State != IceGatheringState.Closed && this.State != IceGatheringState.Failed)
            {
                this.DoListen();
            }
        }

        /// <summary>
        /// A receive error ends the manager: its transactions are removed and the socket is closed,
        /// and no further receive is posted. Unless the manager is already Closed or Closing, the
        /// state becomes Failed with a SocketReceiveError.
        /// </summary>
        private void ListenReceiveFailure(System.Exception ex)
        {
            lock (this.Lock)
            {
                this.TransactionManager.Remove(this.Id);

                this.CloseSocket();
                if (this.State != IceGatheringState.Closed && this.State != IceGatheringState.Closing)
                {
                    this.Error = new Error(ErrorCode.SocketReceiveError, ex);
                    this.State = IceGatheringState.Failed;
                }
            }
        }

        /// <summary>
        /// Gathers a NAT binding and/or relayed local candidate on the specified server.
        /// </summary>
        /// <param name="server">The server on which to bind.</param>
        /// <param name="policy">Specifies whether to gather all candidates or only relayed.</param>
        public void GatherLocalNonHostCandidates(IceServer server, IceGatherPolicy policy)
        {
            // A server without addresses is rejected before the lock, leaving Server, the failover
            // map and the state unchanged.
            if (server.IPAddresses == null || server.IPAddresses.Length == 0)
            {
                _Log.Debug(this.LogContext, "Datagram socket manager cannot gather non-local candidates: server IP addresses not supplied.");
                return;
            }
            lock (Lock)
            {
                this.Server = server;

                // Builds the failover chain in _OrderedIPAddresses. Entries from earlier servers
                // stay, and an IP that is already present gets its new successor.
                for (int i = 0; i < server.IPAddresses.Length; i++)
                {
                    if (server.IPAddresses.Length > i + 1)
                    {
                        _OrderedIPAddresses[server.IPAddresses[i]] = server.IPAddresses[i + 1];
                    }
                }
                // New or Complete becomes Gathering, and Closed aborts. Any other state, such as
                // Gathering or Failed, continues without a state change.
                if (State == IceGatheringState.New || State == IceGatheringState.Complete)
                {
                    State = IceGatheringState.Gathering;
                }
                else if (State == IceGatheringState.Closed)
                {
                    _Log.Error(LogContext, "Datagram socket manager in closed state when attempting to gather local candidates");
                    return;
                }
            }

            // Server reflexive candidates are wanted only under the All and NoHost policies. A
            // TURN server is sent an Allocate request under any policy.
            var raiseStun = policy == IceGatherPolicy.All || policy == IceGatherPolicy.NoHost;
            // Requests start at Server.IPAddress; other entries of IPAddresses are reached only
            // through the failover lookups.
            if (Server.IPAddress != null)
            {
                GatherLocalNonHostCandidatesForAddress(Server.IPAddress, server, raiseStun);
            }

            // If IsGathering reports false after the request was issued, a manager still in
            // Gathering is marked Complete here.
            if (!IsGathering)
            {
                lock (Lock)
                {
                    if (State == IceGatheringState.Gathering)
                    {
                        State = IceGatheringState.Complete;
                    }
                }
            }
        }

        /// <summary>
        /// Sends nothing unless the host candidate exists and its address type matches the server
        /// address's type. A TURN server gets an Allocate request, which also yields a server
        /// reflexive candidate when raiseStun is true. A STUN-only server gets a Binding request
        /// only when raiseStun is true.
        /// </summary>
        private void GatherLocalNonHostCandidatesForAddress(string serverIp, IceServer server, bool raiseStun)
        {
            var localIpAddress = this.LocalHostCandidate == null ? null : this.LocalHostCandidate.IPAddress;
            if (localIpAddress == null || serverIp == null || LocalNetwork.GetAddressType(localIpAddress) != LocalNetwork.GetAddressType(serverIp))
            {
                return;
            }

            if (server.IsTurn && serverIp != null)
            {
                ServerAllocate(server.Username, server.Password, serverIp, server.Port, raiseStun, null, null, SendServerAllocateStunMessage, ProcessServerResponse, SendAllocateRequestTimedout);
            }

            else if (server.IsStun && raiseStun && serverIp != null)
            {
                ServerBind(new TransportAddress(serverIp, server.Port), null, SendServerBindStunMessage, ProcessServerResponse, SendBindingRequestTimedout);
            }
        }
    }
}
