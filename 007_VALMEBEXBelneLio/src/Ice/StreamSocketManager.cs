/*
 * Runs ICE candidate gathering against a TURN server over one TCP or TLS stream socket. Start
 * checks that the local and server addresses share an IP family and connects. On connect it starts
 * the receive loop and sends an Allocate request through ServerAllocate. Received bytes collect in
 * a circular buffer and are cut into STUN messages, unwrapping Data indications. Responses go to
 * pending transactions and then to DoProcessServerResponse, which builds a LocalRelayedCandidate
 * or retries with a new nonce, realm or server. The members share State, Error and Lock, and most
 * failure paths set Error and then move State to Failed.
 */
using System;
using VALMEBEX.BelneLio.Stun;
using VALMEBEX.BelneLio.Stun.Turn;

namespace VALMEBEX.BelneLio.Ice
{
	class StreamSocketManager : SocketManager
	{
		/// <summary>
		/// Supplies the buffers that outgoing STUN messages are written into in
		/// TryDispatchStunMessage, which frees each one in a finally block once SendAsync has been
		/// issued.
		/// </summary>
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(StreamSocketManager));

		private static ILog _Log = BelneLio.Log.GetLogger(typeof(DatagramSocketManager));

		private IScheduler _Scheduler
		{
			get;
			set;
		}

		public StreamSocket Socket
		{
			get;
			private set;
		}

		public string ServerIPAddress 
        {
			get;
			private set; 
        }

		public object Context { get; set; }

		/// <summary>
		/// Passes a null log context and a null server address down the chain, so ServerIPAddress
		/// falls back to the server's resolved address.
		/// </summary>
		public StreamSocketManager(object lockObject, StreamSocket socket, TransactionManager manager, IceServer server, IScheduler scheduler) : this(lockObject, socket, manager, server, scheduler, null)
		{
		}

		/// <summary>
		/// Passes a null server address, so the constructor below takes the server's own IPAddress.
		/// </summary>
		public StreamSocketManager(object lockObject, StreamSocket socket, TransactionManager manager, IceServer server, IScheduler scheduler, LogContext context) : this(lockObject, socket, manager, server, scheduler, null, context)
		{
		}

		/// <summary>
		/// Protocol is read from server.IsSecure before any other check, so a null server throws
		/// here. The socket's receive callbacks are wired before any read is posted.
		/// </summary>
		public StreamSocketManager(Object lockObject, StreamSocket socket, TransactionManager manager, IceServer server, IScheduler scheduler, string serverIpAddress, LogContext context) : base(lockObject, manager, context)
		{
			Protocol = server.IsSecure ? ProtocolType.Tls : ProtocolType.Tcp;

			if (socket == null)
			{
				throw new System.Exception("Socket cannot be null.");
			}
			Socket = socket;
			// These callbacks are set only once. Each completion decides whether to post the next
			// read, which keeps the receive loop alive.
			Socket.OnReceiveSuccess = new Action1<DataBuffer>(ProcessReceiveSuccess);
			Socket.OnReceiveFailure = new Action2<System.Exception, bool>(ProcessReceiveFailure);

			Server = server;
			
			_Scheduler = scheduler;

			ServerIPAddress = serverIpAddress;
			// An explicit address wins. Otherwise the server's resolved address is used, and Start
			// fails with SocketIPError if neither is set.
			if (serverIpAddress == null)
            {
				ServerIPAddress = Server == null ? null : Server.IPAddress;
            }
		}

		/// <summary>
		/// Handed to every SendAsync in this class. The setter ignores values below -1, so setting
		/// -5 leaves the previous value in place.
		/// </summary>
		private int _StreamSendTimeout = -1;

		internal int StreamSendTimeout
		{
			get
			{
				return _StreamSendTimeout;
			}
			set
			{
				if (value >= -1)
				{
					_StreamSendTimeout = value;
				}
			}
		}

		public LocalRelayedCandidate LocalRelayedCandidate
		{
			get;
			private set;
		}

		/// <summary>
		/// Closes only an open socket. The other branches only log, and only while the manager is
		/// not terminating.
		/// </summary>
		protected override void CloseSocket()
		{
			var socket = Socket;
			if (socket != null && !socket.IsClosed)
			{ 
				socket.Close();
				_Log.Debug(LogContext, String.Format("Closed socket for socket manager {0}.", Id));
			} 
			else if (socket == null && this.IsTerminatingOrTerminated == false)
			{
				_Log.Debug(LogContext, String.Format("Could not close socket for socket manager {0}: no socket instantiated - nothing to close.", Id));
			} 
			else if (socket.IsClosed && this.IsTerminatingOrTerminated == false)
			{
				_Log.Debug(LogContext, String.Format("Could not close socket for socket manager {0}: socket already closed.", Id));
			}
		}
    
		/// <summary>
		/// Falls back to 0, or to an empty address below, when there is no socket.
		/// OnTurnServerConnectedFailure puts these values into its error text.
		/// </summary>
		internal override int LocalPort
		{
			get 
			{
				if (Socket != null)
				{
					return Socket.LocalPort;
				}
				return 0; 
			}
		}

		internal override string LocalIpAddress
		{
			get 
			{
				if (Socket != null)
				{
					return Socket.LocalIPAddress;
				}
				return string.Empty;
			}
		}

		internal override long AdapterSpeed
		{
			get 
			{
				if (Socket != null)
				{
					return Socket.AdapterSpeed;
				}
				return 0;
			}
		}

		/// <summary>
		/// A closed socket ends the loop through RaiseClose, which moves State to Failed. A null
		/// socket falls through to Receive.
		/// </summary>
		private void DoReceive()
		{
			var socket = Socket;
			if (socket != null && socket.IsClosed)
			{
				RaiseClose();
				return;
			}
			Receive();
		}

		/// <summary>
		/// Parse exceptions are swallowed, so one bad frame does not stop reading. The next read is
		/// posted only while State is neither Closed nor Failed, so any move to those states ends
		/// the loop.
		/// </summary>
		internal void ProcessReceiveSuccess(DataBuffer buffer)
		{
			try
			{
				if (State != IceGatheringState.Closed && State != IceGatheringState.Failed)
				{
					ProcessBuffer(buffer);		
				}
			}
			catch (System.Exception)
			{
				// ignore.
			}
			if (State != IceGatheringState.Closed && State != IceGatheringState.Failed)
			{
				DoReceive();
			}
		}

		/// <summary>
		/// A timeout records no error and the loop posts another read. Any other failure stores
		/// SocketReceiveError and sets Failed, and that also stops the loop.
		/// </summary>
		internal void ProcessReceiveFailure(System.Exception exception, bool timedOut)
		{
			if (!timedOut)
			{
				Error = new Error(
					ErrorCode.SocketReceiveError,
					exception);

				State = IceGatheringState.Failed;
			}

			if (State != IceGatheringState.Closed && State != IceGatheringState.Failed)
			{
				DoReceive();
			}
		}
		
		/// <summary>
		/// If posting the read throws, the socket is closed and RaiseClose records SocketClosed, so
		/// the manager fails rather than stalling.
		/// </summary>
		private void Receive()
		{
			try
			{
				Socket.ReceiveAsync(0);
			}
			catch (System.Exception exception)
			{
				if (_Log.IsDebugEnabled)
				{
					_Log.Debug(LogContext, $"Could not receive on server TCP socket. {exception.Message}");
				}
				Socket.Close();
				RaiseClose();
			}
		}

		/// <summary>
		/// This buffer is used to process TCP-like framing data from streaming network sockets.
		/// </summary>
		private CircularDataBuffer _ReceiveBuffer = CircularDataBuffer.Create(5000);

		/// <summary>
		/// Appending and framing run under Lock, so the shared circular buffer is not changed by
		/// other locked work partway through a parse.
		/// </summary>
		private void ProcessBuffer(DataBuffer buffer)
		{
			lock (Lock)
			{
				_ReceiveBuffer.AppendDataBuffer(buffer);
				ProcessTcpReceive(_ReceiveBuffer);
			}

			if (Socket.IsClosed)
			{
				RaiseClose();
			}
		}

		/// <summary>
		/// Each pass copies all unread bytes and parses one message from the front, then discards
		/// that message's length. For example, with a 28-byte message followed by 10 more bytes,
		/// the first pass discards 28. If the remaining 10 bytes yield no message, the loop breaks
		/// and they wait for the next receive.
		/// </summary>
		private void ProcessTcpReceive(CircularDataBuffer receiveBuffer)
		{
			do
			{
				var length = 0;
				var processed = ProcessBuffer(DataBuffer.Wrap(receiveBuffer.ToArray()),
					out length);
				if (!processed)
				{
					break;
				}
				receiveBuffer.Discard(length);
			}
			while (receiveBuffer.Length != 0);
		}

		/// <summary>
		/// 0xC0 keeps the top two bits of the first byte. ProcessBuffer treats 00 as STUN and 01
		/// (0x40) as channel data.
		/// </summary>
		private byte RequestBitmask = BitAssistant.CastByte(0xC0);

		/// <summary>
		/// Returns true only when the STUN path consumed a message. readLength is then the byte
		/// count to discard. Any other prefix returns false, so ProcessTcpReceive stops and keeps
		/// those bytes.
		/// </summary>
		internal bool ProcessBuffer(DataBuffer buffer, out int readLength)
        {
			readLength = 0;
			if (buffer.Length > 0)
			{

				// For example, a first byte of 0x41 gives 0x41 & 0xC0 = 0x40 (channel data), and
				// 0x01 gives 0 (STUN).
				var tlsMux = BitAssistant.CastByte(buffer.Read8(0)) & RequestBitmask;
				var isStun = tlsMux == 0;
				var isTurnChannelData = tlsMux == 0x40;
				var consumed = false;
				if (isStun)
				{
					consumed |= Process(buffer, out readLength);
				} 
				else if (isTurnChannelData)
                {

					var availableLength = buffer.Length;

				}
				return consumed;
			}
			return false;
		}

		/// <summary>
		/// The remote address starts as the socket's peer. PostProcess may swap it for the peer
		/// inside a Data indication and mark the data as relayed. Returns false only for a closed
		/// socket or bytes that parse to nothing.
		/// </summary>
		private bool Process(DataBuffer buffer, out int readLength)
		{
			readLength = 0;
			var relayed = false;
			var socket = Socket;
			TransportAddress address = null;
			Stun.Message message = null;
			DataBuffer newBuffer = null;
			if (socket != null && !socket.IsClosed)
			{
				address = new TransportAddress(socket.RemoteIPAddress, socket.RemotePort);
				message = PostProcess(buffer, address, out newBuffer, out address, out relayed, out readLength);
			} 
			else
			{
				return false;
			}

			// The transaction ID is Base64-encoded because TransactionManager keys its pending
			// requests by that string.
			var transactionId = message == null ? null : Base64.EncodeBuffer(message.TransactionId);

			var sendRequestSuccessArgs = new SendRequestSuccessArgs();
			sendRequestSuccessArgs.RemoteAddress = address;
			sendRequestSuccessArgs.Response = message;
			sendRequestSuccessArgs.Relayed = relayed;

			// A true result from TryTriggerOnResponse means a pending request took the message.
			// Only unmatched messages that are BindingRequests reach OnStunRequest, along with the
			// current relayed candidate.
			if (transactionId == null || !TransactionManager.TryTriggerOnResponse(transactionId, sendRequestSuccessArgs))
			{
				if (message != null && message is BindingRequest)
				{
					var stunRequestHandler = OnStunRequest;
					if (stunRequestHandler != null)
					{
						stunRequestHandler(message, LocalRelayedCandidate, address);
					}
				}
			}

			// Any parsed message counts as consumed, even if nothing handled it, so its bytes are
			// discarded.
			if (message != null)
			{
				return true;
			}

			// newBuffer differs from buffer only when a Data indication was unwrapped and its
			// payload parsed to null without throwing. That payload goes to the application with
			// the peer address.
			if (newBuffer != buffer)
			{
				// Not recognized by STUN or TURN application - hand off to app callback.
				OnIncomingData(newBuffer, LocalRelayedCandidate, address);
				return true;
			} 
			return false;
		}

		/// <summary>
		/// readLength always comes from the outer parse, so the stream advances by the whole framed
		/// message even when the returned message is the inner one.
		/// </summary>
		private Stun.Message PostProcess(DataBuffer buffer, TransportAddress address, out DataBuffer newBuffer, out TransportAddress newAddress, out bool relayed, out int readLength)
		{
			Stun.Message message = null;
			readLength = 0;
			try
			{
				message = Stun.Message.ReadFrom(buffer, 0, out readLength);
				if (message is DataIndication)
				{
					var data = message.GetData();
					var address2 = message.GetXorPeerAddress();
					newBuffer = data.Data;
					newAddress = new TransportAddress(address2.IPAddress, address2.Port);
					relayed = true;
					// If this inner parse throws, the catch falls through and resets newBuffer,
					// the address and relayed to the outer values. message is then still the
					// DataIndication itself.
					message = Stun.Message.ReadFrom(newBuffer);
					return message;
				}
			} catch (System.Exception)
            {
				// Ignore - SCTP yields STUN false positives.
            }
			// In the non-indication and failure paths the outputs mirror the inputs, which lets
			// Process detect that no payload was unwrapped.
			newBuffer = buffer;
			newAddress = address;
			relayed = false;
			return message;
		}

		/// <summary>
		/// Returns false when the response source does not match the target, or when the error is
		/// terminal. Returns true when the response was handled, a retry was scheduled, or the
		/// retry limit turned it into a failure.
		/// </summary>
		private bool DoProcessServerResponse(SendRequestSuccessArgs successArgs)
		{
			var stunResponse = successArgs.Response;
			var sourceTransportAddress = successArgs.RemoteAddress;
			var scheduledItem = successArgs.Item;
			// item.State holds the SendMessageArgs the request was scheduled with. Its Address can
			// be rewritten below for a try-alternate retry.
			var context = (SendMessageArgs)scheduledItem.State;

			var error = ValidateResponse(context, stunResponse, sourceTransportAddress);
			// The protocol string only labels log messages.
			var isTurn = stunResponse is AllocateResponse;
			var protocol = "STUN";
			if (isTurn)
            {
				if (Server.IsSecure)
				{
					protocol = "TURNS";
				}
				else
				{
					protocol = "TURN";
				}
			}

			if (error == null)
			{
				// A response from any endpoint other than the one targeted is dropped with its
				// transaction, and State is not changed.
				if (!sourceTransportAddress.Equals(context.Address))
				{
					var err = $"{protocol} server response source {sourceTransportAddress} does not match targeted endpoint {context.Address}.";
					_Log.Debug(LogContext, err);
					RemoveTransaction(scheduledItem);
					return false;
				}

				// XOR-mapped is preferred, with plain mapped as the fallback. If neither exists,
				// serverMappedAddress stays null and the candidate constructor throws inside the
				// try, so only a debug log records it.
				var mappedAddress = stunResponse.GetXorMappedAddress();
				TransportAddress serverMappedAddress = null;
				if (mappedAddress != null)
				{
					serverMappedAddress = new TransportAddress(mappedAddress.IPAddress, mappedAddress.Port);
				}
				else
				{
					var mapped = stunResponse.GetMappedAddress();
					if (mapped != null)
					{
						serverMappedAddress = new TransportAddress(mapped.IPAddress, mapped.Port);
					}
				}

				if (isTurn)
				{
					// Request Candidate generation
					try
					{
						// Extract relay data
						var request = (AllocateRequest)context.Message;
						var password = context.RelayPassword;
						// Credentials come from the request actually sent, which includes any
						// nonce and realm added by an earlier retry. Missing values become empty
						// strings.
						var username = request.GetUsername() == null ? string.Empty : request.GetUsername().Value;
						var relayedAddress = stunResponse.GetXorRelayedAddress();
						var lifetime = stunResponse.GetLifetime();
						var relayRealm = request.GetRealm() == null ? string.Empty : request.GetRealm().Value;
						var relayNonce = request.GetNonce() == null ? string.Empty : request.GetNonce().Value;

						// A wildcard relayed address is replaced with the IP the response came
						// from.
						if (TransportAddress.IsAny(relayedAddress.IPAddress))
						{
							relayedAddress.IPAddress = sourceTransportAddress.IPAddress;
						}

						// The foundation and the candidate use UDP as their transport, while
						// RelayProtocol records the TCP or TLS link to the server. The candidate
						// sends through this manager's SendStunMessage and SendApplicationData.
						var candidateFoundation = Candidate.GenerateLocalCandidateFoundation(
							CandidateType.Relayed, relayedAddress.IPAddress, sourceTransportAddress, ProtocolType.Udp);
						// Create a relayed candidate.

						var relayCandidate = new LocalRelayedCandidate(
							Lock,
							candidateFoundation,
							ProtocolType.Udp,
							relayedAddress.IPAddress, // local relay IP
							relayedAddress.Port, // local relay port
							serverMappedAddress.IPAddress, // server mapped IP
							serverMappedAddress.Port, // server mapped port
							lifetime.Lifetime,
							username,
							password,
							relayNonce,
							relayRealm,
							context.Address,
							TransactionManager,
							GatherOptions.StunRequestTimeout,
							LogContext
						)
						{
							AdapterSpeed = Socket.AdapterSpeed,
							DispatchStunMessage = SendStunMessage,
							DispatchApplicationData = SendApplicationData,
							OnRelayStateChanged = ProcessRelayedCandidateStateChanged,
							RelayProtocol = Protocol
						};

						// The RTT is taken from this allocate transaction. A negative value means
						// it could not be measured, and the candidate's RTT fields are then left
						// as they were.
						var now = Scheduler.GetCurrentTime();
						var instantaneousRtt = TransactionManager.CalculateInstantaneousRtt(
							false, successArgs, true, now);
						if (instantaneousRtt >= 0)
						{
							relayCandidate.LastRelayServerRoundTripTime = instantaneousRtt;
							relayCandidate.SmoothedRelayServerRoundTripTime =
								TransactionManager.CalculateSmoothedRtt(instantaneousRtt,
									relayCandidate.SmoothedRelayServerRoundTripTime);
						}

						// The candidate is stored before it is raised, so handlers and later
						// received data see it. Refresh scheduling starts only after that.
						this.LocalRelayedCandidate = relayCandidate;
						RaiseLocalCandidate(relayCandidate);
						relayCandidate.StartScheduleRefreshTransactions();
					}
					catch (System.Exception ex)
					{
						var err = new Error(
							ErrorCode.IceLocalRelayedDatagramCandidateError,
							ex);
						_Log.Debug(LogContext, $"Stream Socket Manager: Could not process TURN server response: {err.GetDescription()}");
					}
				}
				// On success the transaction is removed whether or not the candidate could be
				// built.
				RemoveTransaction(scheduledItem);
				
			}
			else
			{
				string nonce = null;
				string realm = null;

				// Counts requests per server IP. A missing entry means 0 attempts.
				IntegerHolder attempts = null;
				var allocateAttemptsToIpAddress = 0;
				if (NumberOfStunRequests.TryGetValue(context.Address.IPAddress, out attempts))
				{
					allocateAttemptsToIpAddress = attempts.Value;
				}
				

				// Nonce and realm are taken from a 401 only when the request had neither. A 401 to
				// a request that already carried them falls through to the final branch and is
				// terminal.
				if (isTurn && error.Code == ErrorCode.StunUnauthorized && context.Message.GetNonce() == null &&
				    context.Message.GetRealm() == null)
				{
					var unauthorized = (UnauthorizedStunError)error;
					if (unauthorized.Nonce != null)
					{
						nonce = unauthorized.Nonce.Value;
					}

					if (unauthorized.Realm != null)
					{
						realm = unauthorized.Realm.Value;
					}
				}
				else if (error.Code == ErrorCode.StunStaleNonce)
				{
					var staleNonce = (StaleNonceError)error;
					if (staleNonce.Nonce != null)
					{
						nonce = staleNonce.Nonce.Value;
					}

					if (staleNonce.Realm != null)
					{
						realm = staleNonce.Realm.Value;
					}
					var errRetrying = "";
					if (allocateAttemptsToIpAddress < GatherOptions.TurnAllocateRequestLimit)
					{
						errRetrying = " Further attempts to establish server allocation will be made with an updated nonce.";
					}
					var err = $"{protocol} server {sourceTransportAddress} reports error {error.GetDescription()}.{errRetrying}";
					_Log.Debug(LogContext, err);
				}
				else if (error.Code == ErrorCode.StunTryAlternate)
				{
					// Rewriting context.Address sends the retry to the alternate server. This also
					// changes the endpoint that later responses must come from.
					var alternate = (TryAlternateStunError)error;
					context.Address = new TransportAddress(alternate.AlternateServer.IPAddress, alternate.AlternateServer.Port);
					var errRetrying = "";
					if (allocateAttemptsToIpAddress < GatherOptions.TurnAllocateRequestLimit)
					{
						if (isTurn)
						{
							errRetrying = " Attempts to establish server allocation with a new server will be made.";
						}
						else
						{
							errRetrying = " Attempts to establish server binding with a new server will be made.";
						}
					}
					var err = $"{protocol} server sent an instruction to try an alternate server {context.Address}.{errRetrying}.";
					_Log.Debug(LogContext, err);
				}
				else 
				{
					// Every other code is terminal. An allocation mismatch also notifies
					// OnAllocationMismatchException before State becomes Failed.
					var err = "";
					if (error.Code == ErrorCode.StunTurnAllocationMismatch)
                    {
						err = $"TURN allocate request to {sourceTransportAddress} from {Socket.LocalIPAddress}: allocation mismatch detected.";

						var allocationMismatchHandler = OnAllocationMismatchException;
						if (allocationMismatchHandler != null)
						{
							allocationMismatchHandler(this);
						}
					} 
					else
					{
						err = $"{protocol} server {sourceTransportAddress} reports error {error.GetDescription()}.";
					}
					_Log.Debug(LogContext, err);
					RemoveTransaction(scheduledItem);

					Error = error;

					State = IceGatheringState.Failed;
					return false;
				}

				// The retry budget is per server IP. With a limit of 3, a count of 2 retries and a
				// count of 3 fails with the error. Only TURN issues a fresh ServerAllocate, while
				// a STUN request just gets the new nonce or realm.
				if (allocateAttemptsToIpAddress < GatherOptions.TurnAllocateRequestLimit)
				{
					if (!String.IsNullOrEmpty(nonce))
					{
						context.Message.SetNonce(new NonceAttribute(nonce));
					}

					if (!String.IsNullOrEmpty(realm))
					{
						context.Message.SetRealm(new RealmAttribute(realm));
					}

					if (isTurn)
					{
						ServerAllocate(context.Message.GetUsername().Value,
							context.RelayPassword,
							context.Address.IPAddress,
							context.Address.Port,
							false /* removeServerResources */,
							nonce,
							realm,
							SendAllocateMessage,
							ProcessServerResponse,
							SendAllocateTimedOut);
					}
					RemoveTransaction(scheduledItem);
				}
				else
				{
					Error = error;
					State = IceGatheringState.Failed;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Static and stateless. Checks run in order: binding response type, transaction ID match,
		/// then error code mapping. Null means success.
		/// </summary>
		internal static Error ValidateResponse(SendMessageArgs sendRequestArgs, Stun.Message response, TransportAddress remoteAddress)
		{
			if (sendRequestArgs.Message is BindingRequest && !(response is BindingResponse))
			{
				return new Error(ErrorCode.StunInvalidResponseType,
					new System.Exception("Client generated a Stun Binding Request but received a message of the type other than Binding Response."));
			}

			if (!sendRequestArgs.Message.TransactionId.SequenceEquals(response.TransactionId))
			{
				return new Error(
					ErrorCode.StunInvalidTransactionId,
					new System.Exception(String.Format(
						"Response transaction ID {0} does not match request transaction ID {1}.",
						response.TransactionId.ToHexString(), sendRequestArgs.Message.TransactionId.ToHexString())));
			}

			if (response.MessageType == Stun.MessageType.ErrorResponse)
			{
				var code = response.GetErrorCode();
				if (code == null)
				{
					return new Error(ErrorCode.StunInvalidErrorCode,
						new System.Exception("Error response received, but no error code was supplied."));
				}

				// Returns a typed error for known codes, such as the UnauthorizedStunError that
				// DoProcessServerResponse casts to, or null otherwise.
				var error = Stun.Error.CreateStunError(code.Code, response);

				if (error != null)
				{
					return error;
				}

				return new Error(ErrorCode.StunUnknownStunErrorCode,
					new System.Exception(String.Format("Server responded with an unknown error code ({0}).", code.Code.ToString())));
			}
			return null;
		}

		/// <summary>
		/// Closed is never overwritten with Failed. The receive buffer is freed after the lock is
		/// released.
		/// </summary>
		private void RaiseClose()
		{
			lock (Lock)
			{
				if (State != IceGatheringState.Closed)
				{
					Error = new Error(
						ErrorCode.SocketClosed,
						new System.Exception("Socket closed."));

					State = IceGatheringState.Failed;
				}
			}
			_ReceiveBuffer.Free();
		}

		/// <summary>
		/// Refuses to send in New, Closing, Closed or Failed. A null remote or buffer is logged and
		/// returns null, not an error. SendAsync gets no callbacks, so a later send failure is not
		/// reported here.
		/// </summary>
		protected override Error SendApplicationData(DataBuffer buffer, Candidate remote, TransportAddress turnRelay)
		{
			if (State == IceGatheringState.Closed || State == IceGatheringState.Closing || State == IceGatheringState.Failed || State == IceGatheringState.New)
			{
				return new Error(ErrorCode.SocketManagerInvalidState, $"Attempt to send message while Stream Socket Manager in {State.ToString()} state.");
		        }

			if (remote == null)
			{
				_Log.Error(LogContext, "Attempted to send payload data to null candidate.");
				return null;
			}

			if (buffer == null)
			{
				_Log.Error(LogContext, "Attempted to send null payload data.");
				return null;
			}

			var localSocket =  Socket;
			if (localSocket == null)
			{
				Error = new Error(ErrorCode.SocketClosed,
					new System.Exception("Could not send application data: socket is closed."));
				State = IceGatheringState.Failed;
				return Error;
			}
			try
			{
				var destinationAddress = remote.TransportAddress;
				DataBuffer resultBuffer = null;
				// TurnPreProcess may wrap the payload for the relay and change its destination
				// address.
				TurnPreProcess(buffer, destinationAddress, turnRelay, out resultBuffer, out destinationAddress);

				if (!localSocket.IsClosed)
				{
					localSocket.SendAsync(resultBuffer, StreamSendTimeout, null, null);
					return null;
				} 
				Error = new Error(ErrorCode.SocketClosed,
					new System.Exception("Could not send application data: socket is not open."));
				State = IceGatheringState.Failed;
				return Error;
			}
			catch (System.Exception exception)
			{
				if (_Log.IsDebugEnabled)
				{
					_Log.Debug(LogContext, "Could not send on socket.", exception);
				}
				Error = new Error(ErrorCode.SocketSendError, exception);
				State = IceGatheringState.Failed;
				return Error;
			}
		}

		/// <summary>
		/// Throws if already Gathering or Complete. Returns false when validation fails. Otherwise
		/// it starts an asynchronous connect, and the outcome arrives in
		/// OnTurnServerConnectedSuccess or OnTurnServerConnectedFailure.
		/// </summary>
		public override bool Start(GatherOptions options) 
		{
			var start = true;

			lock (Lock)
			{
				if (State == IceGatheringState.Gathering || State == IceGatheringState.Complete)
				{
					var error = string.Format("Could not start Stream Socket Manager {1}: it is in {0} state.",
						State.ToString(),
						Id);
					_Log.Debug(LogContext, error);
					throw new System.Exception(error);
				} 

				try
				{
					GatherOptions = options;

					var localAddress = Socket == null ? null : Socket.LocalIPAddress;
					var remoteAddress = ServerIPAddress;

					string          localIpString = null;
					if (localAddress != null)
					{
						if (LocalNetwork.GetAddressType(localAddress) == AddressType.IPv6)
						{
							// IPv6 addresses are bracketed as "[address]:port" so the port is not
							// read as part of the address. The string is used only in error
							// messages.
							localIpString = "[" + localAddress + "]:" + Socket.LocalPort.ToString();
						}
						else
						{
							localIpString = localAddress + ":" + Socket.LocalPort.ToString();
						}
					}
					if (localIpString == null || remoteAddress == null)
					{
						var errorString = localIpString == null ? "Local socket ip address not set" : remoteAddress == null ? "Server socket ip address not set." :
							$"Local socket {localIpString} IP version does not match remote server {remoteAddress} IP version.";
						_Log.Debug(LogContext, errorString);
						Error = new Error(ErrorCode.SocketIPError, new System.Exception(errorString));
						State = IceGatheringState.Failed;
						return false;
					}
					else if (LocalNetwork.GetAddressType(localAddress) !=
					         LocalNetwork.GetAddressType(remoteAddress))
					{
						var errorString = $"Local socket {localIpString} IP version does not match remote server {remoteAddress} IP version.";
						_Log.Debug(LogContext, errorString);
						Error = new Error(ErrorCode.SocketIPError, new System.Exception(errorString));
						State = IceGatheringState.Failed;
						return false;
					}

					if (State == IceGatheringState.New || State == IceGatheringState.Complete)
					{
						State = IceGatheringState.Gathering;
					}
					else if (State == IceGatheringState.Closed)
					{
						_Log.Error(LogContext, "Stream socket manager in closed state when attempting to gather local candidates");
						return false;
					}

					// Only TURN servers are supported here. Any other server, or a missing
					// address, fails with IceInvalidServerAssignmentError.
					if (Server.IsTurn && remoteAddress != null)
					{
                    	Socket.ConnectAsync(Server.Host, remoteAddress, Server.Port, options.TcpConnectTimeout,
                        	(Action0)OnTurnServerConnectedSuccess,
                        	(Action2<System.Exception, bool>)OnTurnServerConnectedFailure);
					} 
					else
					{
						Error = new Error(ErrorCode.IceInvalidServerAssignmentError,
							new System.Exception("Invalid TURN server assigned or server not resolved."));
						_Log.Error(LogContext, string.Format("Could not allocate on TURN server: {0}",
							Error.GetDescription()));
						State = IceGatheringState.Failed;
						start = false;
					}
				}
				catch (System.Exception exception)
				{
					// Logs and rethrows without changing State.
					var error = string.Format("Could not start Stream Socket Manager {0}:{1}.", Id, exception.ToString());
					_Log.Debug(LogContext, error);
					throw;
				}
			}

			return start;
		}

		/// <summary>
		/// Runs under Lock. The first read is posted before the Allocate is sent so the response
		/// can be read. The first Allocate carries no nonce or realm, so the expected 401 supplies
		/// them.
		/// </summary>
		private void OnTurnServerConnectedSuccess()
		{
			lock (Lock)
			{
				if (State != IceGatheringState.Failed)
				{
					DoReceive();
					ServerAllocate(Server.Username, Server.Password, ServerIPAddress, Server.Port,
						false /* removeServerResources */,
						null, null, 
						SendAllocateMessage,
						ProcessServerResponse,
						SendAllocateTimedOut);
				}
			}
		}
		
		/// <summary>
		/// The transaction is removed first. The timeout is then reported through the
		/// connect-failure path, which sets Failed unless the manager is already closing, closed or
		/// failed.
		/// </summary>
		private void SendAllocateTimedOut(ScheduledItem item)
		{
			RemoveTransaction(item);
			if (State != IceGatheringState.Closing && State != IceGatheringState.Closed && State != IceGatheringState.Failed)
			{
				var state = (SendMessageArgs) item.State;
				_Log.Warn(LogContext,
					string.Format("Allocate request to {0}:{1} timed out.",
						state.Address.IPAddress,
						state.Address.Port));
					        OnTurnServerConnectedFailure(null, true);
			}
		}

		/// <summary>
		/// The state guard keeps a late failure from overwriting an earlier Error or a Closing,
		/// Closed or Failed state.
		/// </summary>
		private void OnTurnServerConnectedFailure(System.Exception ex, bool timedOut)
		{
			if (State != IceGatheringState.Closing && State != IceGatheringState.Closed && State != IceGatheringState.Failed)
			{
				var reasonString = timedOut ? "timed out": "failed";
				var port = Server.Port;
				Error = new Error(
					ErrorCode.IceLocalRelayedStreamCandidateError,
					new System.Exception(
						$"TCP TURN server connect request from {LocalIpAddress}:{LocalPort} {reasonString}.{(ex == null ? "" : " " + ex.Message)} Is a TCP socket listening on port {port.ToString()} on server {Server.Url}? Is the TURN server reachable from this interface?"));
				_Log.Warn(LogContext, Error.GetDescription());


				State = IceGatheringState.Failed;
			}
		}

		private void SendAllocateSuccess()
		{
			// Not used as TCP reads responses based on success hander
			// registered TCP socket send.
		}

		/// <summary>
		/// Matches the exact "Socket closed" message that TryDispatchStunMessage creates when the
		/// socket is closed. The request's own OnFailure is called before State becomes Failed.
		/// </summary>
		private void SendAllocateFailure(SendMessageArgs e, System.Exception exception, bool timedOut)
		{
			if (State != IceGatheringState.Closed)
			{
				if (exception.Message.Equals("Socket closed"))
				{
					Error = new Error(ErrorCode.SocketClosed, new System.Exception("Could not send allocate request over TCP connection: socket closed."));
				}
				else if (timedOut)
				{
					Error = new Error(ErrorCode.SocketSendError, new System.Exception("Could not send allocate request over TCP connection: request timed out."));
				}
				else
                {
					Error = new Error(ErrorCode.SocketSendError, exception);
				}
				var onFailure = e.OnFailure;
				var args = new SendRequestFailureArgs
				{
					CandidatePairId = e.CandidatePairId,
					Error = Error,
					Address = e.Address,
					TurnRelay = e.TurnRelay
				};
				if (onFailure != null)
				{
					onFailure(args);
				}
				else
				{
					_Log.Debug(LogContext, string.Format("Unable to send request: {0}",
						args.Error.GetDescription()));
				}
				State = IceGatheringState.Failed;
			}
		}

		/// <summary>
		/// The transmit counter is the scheduled item's invocation count, so each retransmission
		/// carries its attempt number. No relay wrapping is done because the Allocate goes straight
		/// to the server.
		/// </summary>
		private void SendAllocateMessage(ScheduledItem item)
		{
			var sendMessageArgs = (SendMessageArgs)item.State;
			var message = sendMessageArgs.Message;
			var transmitCount = item.InvocationCount;
			message.SetTransactionTransmitCounter(new TransactionTransmitCounterAttribute(transmitCount));

			SendStunMessage(sendMessageArgs,
				false,
				SendAllocateSuccess,
				SendAllocateFailure);
		}

		/// <summary>
		/// Used by the relayed candidate. preprocessForRelay is true so TurnPreProcess can wrap the
		/// message for the relay, and no callbacks are passed.
		/// </summary>
		private void SendStunMessage(SendMessageArgs context)
		{
			SendStunMessage(context, true, null, null);
		}

		private void SendStunMessage(SendMessageArgs context, bool preprocessForRelay, Action0 onSuccess, Action3<SendMessageArgs, System.Exception, bool> onFailure)
		{
			TryDispatchStunMessage(context, preprocessForRelay, onSuccess, onFailure);
        	}


		/// <summary>
		/// Sends a STUN request over the network.
		/// </summary>
		/// <param name="e">Stun Request Args.</param>
		private void TryDispatchStunMessage(SendMessageArgs e, bool preprocessForRelay, Action0 onSuccess, Action3<SendMessageArgs, System.Exception, bool> onFailure)
		{

			try
			{
				if (Socket.IsClosed)
				{
					var onFail = onFailure;
					if (onFail != null)
					{
						onFail(e, new System.Exception("Socket closed"), false);
					}	
				}
				var message = e.Message;
				// The pooled buffer is sized by the message's encoded length.
				var buffer = _DataBufferPool.Take(message.GetLength());
				try
				{
					message.WriteTo(buffer);
					var transportAddress = e.Address;

					DataBuffer resultbuffer = buffer;
					if (preprocessForRelay)
					{
						TurnPreProcess(buffer, transportAddress, e.TurnRelay, out resultbuffer, out transportAddress);
					}
					if (!Socket.IsClosed)
					{
						if (onFailure != null)
						{
							// The lambda captures e to turn the socket's two-argument failure into
							// the three-argument onFailure.
							Socket.SendAsync(resultbuffer, StreamSendTimeout,
								onSuccess, (ex, b) => { onFailure(e, ex, b);});
						}
						else
						{
							Socket.SendAsync(resultbuffer, StreamSendTimeout,
								onSuccess, null);
			    			}
					}
				}
				finally
				{
					buffer.Free();
				}
			}
			catch (System.Exception exception)
			{
				if (onFailure != null)
				{
					onFailure(e, exception, false);
				}
			}
		}

		/// <summary>
		/// Only Binding and Allocate responses reach DoProcessServerResponse, and its return value
		/// is ignored. Exceptions are logged so the receive path is not broken.
		/// </summary>
		private void ProcessServerResponse(SendRequestSuccessArgs e)
		{
			try
			{
				if (e.Response is BindingResponse)
				{
					DoProcessServerResponse(e);
				}
				else if (e.Response is AllocateResponse)
				{
					DoProcessServerResponse(e);
				} 
				else
				{
					_Log.Error(LogContext, "Currently unsupported TCP response received from server.");
				}
			}
			catch (System.Exception exception)
			{
				_Log.Error(LogContext, exception.ToString());
			}
		}
	}
} 
