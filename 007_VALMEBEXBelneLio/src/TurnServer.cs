/*
 * Runs a TURN relay on top of the STUN server. It sorts incoming frames into channel data or STUN
 * messages, and dispatches allocate, refresh, create-permission, channel-bind and send requests.
 * Each request is checked against a rotating nonce and then authenticated through a
 * caller-supplied callback. Allocations are kept in two maps under one lock: one keyed by the
 * client's transport address, the other by the relay port. Relay sockets come from a wrapping port
 * counter, and optional next-port reservations expire after a timer. Peer traffic goes back to the
 * client as channel data or data indications, and can be handed straight to another local
 * allocation.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	public class TurnServer : StunServer {

		/// <summary>
		/// Shared buffer pool used for outgoing channel-data frames and data indications; each
		/// taken buffer is freed right after the send call.
		/// </summary>
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(TurnServer));

		/// <summary>
		/// Masks the top two bits of a frame's first byte: 0x00 marks a STUN message, and 0x40
		/// (bits 01) marks channel data, whose channel numbers 0x4000–0x7FFE all start with bytes
		/// 0x40–0x7F.
		/// </summary>
		private byte RequestBitmask = 0xC0;
		private int _AllocationPortMin = 49152;
		private int _AllocationPortMax = 65535;
		/// <summary>
		/// Each live allocation appears once in both maps. The client-address map is keyed by the
		/// TransportAddress ToString() form, and the local-port map by the relay port.
		/// RemoveAllocation keeps the two in step.
		/// </summary>
		private Dictionary<int, Turn.Allocation> AllocationsByLocalPort = new Dictionary<int, Turn.Allocation>();
		private Dictionary<string, Turn.Allocation> AllocationsByClientAddress = new Dictionary<string, Turn.Allocation>();
		private object AllocationsLock = new object();
		/// <summary>
		/// Reserved next-higher relay sockets, keyed by the Base64 form of their 8-byte token.
		/// Entries leave when an allocate request redeems them, when their 30-second timer fires,
		/// or on Stop.
		/// </summary>
		private Dictionary<string, DatagramSocket> Reservations = new Dictionary<string, DatagramSocket>();
		private object ReservationsLock = new object();
		private Function1<TurnAuthArgs, TurnAuthResult> AuthCallback;
		private TimeoutTimer NonceTimer;
		/// <summary>
		/// Static, so every server instance serializes on the same lock when advancing its own
		/// NextUdpPort counter.
		/// </summary>
		private static object NextUdpPortLock = new object();
		private const int SecondsPerMinute = 60;
		private long _DefaultAllocateLifetime = 600L;
		private long _MaxAllocateLifetime = 3600L;
		private long _DefaultRefreshLifetime = 600L;
		private long _MaxRefreshLifetime = 3600L;
		/// <summary>
		/// Next relay port to try. Zero means not yet seeded, and the first allocation sets it to
		/// AllocationPortMin.
		/// </summary>
		private int NextUdpPort;
		private string[] _ForbiddenPeerCidrs = new string[0];
		/// <summary>
		/// Parsed form of _ForbiddenPeerCidrs, index for index; IsForbiddenPeerAddress matches
		/// against it.
		/// </summary>
		private IPNetwork[] _ForbiddenPeerNetworks = new IPNetwork[0];

		/// <summary>
		/// Get the nonce.
		/// </summary>
		public string Nonce { get; private set; }

		/// <summary>
		/// Get or set the realm.
		/// </summary>
		public string Realm { get; set; }

		protected override string Label {
			get { return "TURN"; }
		}

		/// <summary>
		/// Gets the minimum port number to use for allocation ports.
		/// </summary>
		public int AllocationPortMin {
			get { return _AllocationPortMin; }
			set {
				// Each bound is checked on its own here; Start rejects a minimum above the
				// maximum.
				if (value <= 0 || value >= 65536) {
					throw new Exception("Value must be greater than 0 and less than 65,536.");
				}
				_AllocationPortMin = value;
			}
		}

		/// <summary>
		/// Gets the maxmimum port number to use for allocation ports.
		/// </summary>
		public int AllocationPortMax {
			get { return _AllocationPortMax; }
			set {
				if (value <= 0 || value >= 65536) {
					throw new Exception("Value must be greater than 0 and less than 65,536.");
				}
				_AllocationPortMax = value;
			}
		}

		/// <summary>
		/// Gets the number of allocations.
		/// </summary>
		public int AllocationCount {
			get {
				lock (AllocationsLock) {
					return AllocationsByClientAddress.Count;
				}
			}
		}

		/// <summary>
		/// Gets or sets the default allocation lifetime in seconds (Minimum = Default = 600 seconds, Maximum = 3600 seconds).
		/// </summary>
		public long DefaultAllocateLifetime {
			get { return _DefaultAllocateLifetime; }
			// Clamped against the maximum in effect now, so a setting of 100 becomes 600 and 9000
			// becomes 3600 under defaults. A later change to MaxAllocateLifetime does not re-clamp
			// this value.
			set { _DefaultAllocateLifetime = MathAssistant.Min(MaxAllocateLifetime, MathAssistant.Max(MinAllocateLifetime, value)); }
		}

		/// <summary>
		/// Gets or sets whether default allocation lifetime should be forced, or use the smaller of the requested value. (Minimum = Default = false)
		/// </summary>
		public bool ForceDefaultAllocateLifetime { get; set; }

		/// <summary>
		/// Gets the default minimum allocation lifetime in seconds (Minimum = 600 seconds).
		/// </summary>
		public long MinAllocateLifetime {
			get { return 10L * SecondsPerMinute; }
		}

		/// <summary>
		/// Gets or sets the default maximum allocation lifetime in seconds (Minimum = 600 seconds, Maximum = 3600 seconds).
		/// </summary>
		public long MaxAllocateLifetime {
			get { return _MaxAllocateLifetime; }
			// Only the 600-second floor is enforced, and the default lifetime is not re-clamped
			// when this changes.
			set { _MaxAllocateLifetime = MathAssistant.Max(MinAllocateLifetime, value); }
		}

		/// <summary>
		/// Gets or sets the default allocation refresh lifetime in seconds (Minimum = Default = 600 seconds, Maximum = 3600 seconds).
		/// </summary>
		public long DefaultRefreshLifetime {
			get { return _DefaultRefreshLifetime; }
			// Same clamping as DefaultAllocateLifetime, but against the refresh bounds.
			set { _DefaultRefreshLifetime = MathAssistant.Min(MaxRefreshLifetime, MathAssistant.Max(MinRefreshLifetime, value)); }
		}

		/// <summary>
		/// Gets or sets whether default refresh lifetime should be forced, or use the smaller of the requested value. (Minimum = Default = false)
		/// </summary>
		public bool ForceDefaultRefreshLifetime { get; set; }

		/// <summary>
		/// Gets the default minimum refresh lifetime in seconds (Minimum = 600 seconds).
		/// </summary>
		public long MinRefreshLifetime {
			get { return 10L * SecondsPerMinute; }
		}

		/// <summary>
		/// Gets or sets the default maximum refresh lifetime in seconds (Minimum = 600 seconds, Maximum = 3600 seconds).
		/// </summary>
		public long MaxRefreshLifetime {
			get { return _MaxRefreshLifetime; }
			set { _MaxRefreshLifetime = MathAssistant.Max(MinRefreshLifetime, value); }
		}

		/// <summary>
		/// Gets whether stale nonce security is to be used.
		/// </summary>
		public bool StaleNonceSecurity { get; set; }

		/// <summary>
		/// Gets a set of CIDR networks to which clients will not be able to send data.
		/// </summary>
		public string[] ForbiddenPeerCidrs {
			get { return _ForbiddenPeerCidrs; }
			set {
				// Null becomes an empty list. All entries are parsed before either field is
				// assigned, so a Parse exception leaves the previous list and networks in place.
				var cidrs = value ?? new string[0];
				var count = cidrs.Length;
				var networks = new IPNetwork[count];
				for (var i = 0; i < count; i++) {
					networks[i] = IPNetwork.Parse(cidrs[i]);
				}
				_ForbiddenPeerCidrs = cidrs;
				_ForbiddenPeerNetworks = networks;
			}
		}

		/// <summary>
		/// Create an instance.
		/// </summary>
		public TurnServer(Function1<TurnAuthArgs, TurnAuthResult> authCallback) {
			Realm = GenerateRealm();
			AuthCallback = authCallback;
			// Runs the setter so that both forbidden arrays start empty and matched in length.
			ForbiddenPeerCidrs = null;
		}

		/// <summary>
		/// Start the server asynchronously.
		/// </summary>
		/// <param name="udpAddresses">The UDP server addresses.</param>
		/// <param name="tcpAddresses">The TCP server addresses.</param>
		public override bool Start(ServerAddress[] udpAddresses, ServerAddress[] tcpAddresses, ServerAddress[] tlsAddresses) {
			// Checked before base.Start so a bad range fails without opening any listeners.
			if (AllocationPortMin > AllocationPortMax) {
				throw new Exception("AllocationPortMin cannot be greater than AllocationPortMax.");
			}
			if (base.Start(udpAddresses, tcpAddresses, tlsAddresses)) {
				// The first nonce is issued only after the base listeners start; ProcessNonce also
				// arms the hourly renewal timer.
				ProcessNonce();
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Stop the server asynchronously.
		/// </summary>
		public override bool Stop() {
			if (base.Stop()) {
				// NonceTimer is set by the ProcessNonce call in Start. Reservations are closed
				// before allocations, and each cleanup takes its own lock.
				NonceTimer.Stop();
				RemoveReservations();
				RemoveAllocations();
				return true;
			} else {
				return false;
			}
		}

		/// <summary>
		/// Fires when the nonce timer expires; ProcessNonce then issues a fresh nonce and arms a
		/// new one-hour timer, so rotation continues until Stop.
		/// </summary>
		private void NonceTimerCallback(object state) {
			ProcessNonce();
		}

		/// <summary>
		/// Replaces Nonce and starts a new 3,600,000 ms (one hour) timer. Requests carrying the old
		/// nonce then fail CheckNonce with 438 when StaleNonceSecurity is on. A timer start failure
		/// is only logged, which ends rotation.
		/// </summary>
		private void ProcessNonce() {
			Nonce = GenerateNonce();
			if (Log.IsInfoEnabled && StaleNonceSecurity) {
				Log.Info(string.Format("Nonce updated. ({0})", Nonce));
			}
			NonceTimer = new TimeoutTimer(NonceTimerCallback, null);
			try {
				NonceTimer.Start(3600000);
			} catch (Exception ex) {
				Log.Error("Could not start nonce timer.", ex);
			}
		}

		/// <summary>
		/// Base64 of a fresh GUID's 16 bytes, giving a 24-character value.
		/// </summary>
		private string GenerateNonce() {
			return Base64.Encode(Guid.NewGuid().ToByteArray());
		}

		/// <summary>
		/// The first 16 characters of a Base64-encoded GUID; set once per instance unless Realm is
		/// assigned.
		/// </summary>
		private string GenerateRealm() {
			return Base64.Encode(Guid.NewGuid().ToByteArray()).Substring(0, 16);
		}

		/// <summary>
		/// Splits framing before STUN parsing. Channel data needs a 4-byte header plus the declared
		/// payload: with length 5, total is 9, and on TCP readLength is padded to 12 so the stream
		/// stays 4-byte aligned. Incomplete channel frames and first bytes with top bits 10 or 11
		/// return false with readLength 0.
		/// </summary>
		protected override bool ProcessBuffer(DataBuffer buffer, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress, out int readLength) {

			if (buffer.Length > 0) {
				var type = buffer.Read8(0) & RequestBitmask;

				if (type == 0x40 && buffer.Length >= sizeof(UInt16) * 2) { // first two bits match the magic cookie
					var channelNumber = buffer.Read16(0);
					var channelDataLength = buffer.Read16(sizeof(UInt16));
					var totalLength = channelDataLength + (sizeof(UInt16) * 2);
					if (totalLength <= buffer.Length) {
						ProcessChannelData(buffer.Subset(sizeof(UInt16) * 2, channelDataLength), channelNumber, remoteAddress);
						readLength = totalLength;
						if (tcpServerSocket != null) {
							var padding = readLength % 4;
							if (padding > 0) {
								readLength = readLength + (4 - padding);
							}
						}
						return true;
					}
				} else if (type == 0x00 /* first two bits are zero */) {
					return base.ProcessBuffer(buffer, udpServerSocket, tcpServerSocket, localAddress, remoteAddress, out readLength);
				}
			}
			readLength = 0;
			return false;
		}

		/// <summary>
		/// Routes TURN request types to their handlers and everything else to the STUN base. Send
		/// indications produce no response, so null is returned. Any exception becomes a
		/// server-error response with its message, and the request's transaction transmit counter
		/// is echoed when present.
		/// </summary>
		protected override Stun.Message Process(Stun.Message request, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress) {

			var onUdpServerSocket = tcpServerSocket == null;
			var onSecureServerSocket = !onUdpServerSocket && tcpServerSocket.Secure;

			var prefix = GetPrefix(onUdpServerSocket, onSecureServerSocket);
			var xmited = string.Empty;

			Stun.Message response = null;
			try {
				byte[] longTermKeyBytes = null;

				if (request is Stun.Turn.SendIndication) {
					ProcessSendIndication((Stun.Turn.SendIndication)request, remoteAddress);
				} else if (request is Stun.Turn.AllocateRequest) {
					if (Log.IsVerboseEnabled) {
						Log.Verbose(string.Format("{0}Processing UDP allocate request from {1}{2}.", prefix, remoteAddress.ToString(), xmited));
					}
					response = ProcessAllocateRequest((Stun.Turn.AllocateRequest)request, ProtocolType.Udp, udpServerSocket, tcpServerSocket, localAddress, remoteAddress, out longTermKeyBytes);
					if (Log.IsVerboseEnabled) {
						Log.Verbose(string.Format("{0}Processed UDP allocate request from {1}{2}.", prefix, remoteAddress.ToString(), xmited));
					}
				} else if (request is Stun.Turn.RefreshRequest) {
					if (Log.IsVerboseEnabled) {
						Log.Verbose(string.Format("{0}Processing UDP refresh request from {1}{2}.", prefix, remoteAddress.ToString(), xmited));
					}
					response = ProcessRefreshRequest((Stun.Turn.RefreshRequest)request, remoteAddress, out longTermKeyBytes);
					if (Log.IsVerboseEnabled) {
						Log.Verbose(string.Format("{0}Processed UDP refresh request from {1}{2}.", prefix, remoteAddress.ToString(), xmited));
					}
				} else if (request is Stun.Turn.CreatePermissionRequest) {
					if (Log.IsVerboseEnabled) {
						Log.Verbose(string.Format("{0}Processing UDP create-permission request from {1}{2}.", prefix, remoteAddress.ToString(), xmited));
					}
					response = ProcessCreatePermissionRequest((Stun.Turn.CreatePermissionRequest)request, remoteAddress, out longTermKeyBytes);
					if (Log.IsVerboseEnabled) {
						Log.Verbose(string.Format("{0}Processed UDP create-permission request from {1}{2}.", prefix, remoteAddress.ToString(), xmited));
					}
				} else if (request is Stun.Turn.ChannelBindRequest) {
					if (Log.IsVerboseEnabled) {
						Log.Verbose(string.Format("{0}Processing UDP channel-bind request from {1}{2}.", prefix, remoteAddress.ToString(), xmited));
					}
					response = ProcessChannelBindRequest((Stun.Turn.ChannelBindRequest)request, remoteAddress, out longTermKeyBytes);
					if (Log.IsVerboseEnabled) {
						Log.Verbose(string.Format("{0}Processed UDP channel-bind request from {1}{2}.", prefix, remoteAddress.ToString(), xmited));
					}
				} else {
					response = base.Process(request, udpServerSocket, tcpServerSocket, localAddress, remoteAddress);
				}

				// A handler sets the key once authentication has produced one. Integrity is added
				// before the fingerprint, so the fingerprint comes last and covers it.
				if (longTermKeyBytes != null) {
					response.SetMessageIntegrity(new Stun.MessageIntegrityAttribute(longTermKeyBytes));
					response.SetFingerprint(new Stun.FingerprintAttribute());
				}
			} catch (Exception ex) {
				response = CreateExceptionResponse(request, remoteAddress, new Stun.ServerError(ex.Message));
			}

			if (response != null) {
				var ttc = request.GetTransactionTransmitCounter();
				if (ttc != null) {
					response.SetTransactionTransmitCounter(ttc);
				}
			}

			return response;
		}

		/// <summary>
		/// For 401 (unauthorized) and 438 (stale nonce) errors, adds the current nonce and realm so
		/// the client can build credentials and retry; other codes pass through unchanged.
		/// </summary>
		protected override Stun.Message CreateExceptionResponse(Stun.Message request, TransportAddress remoteAddress, Stun.Error error) {
			var response = base.CreateExceptionResponse(request, remoteAddress, error);

			switch (error.StunCode) {
				case 401:
				case 438:
					if (Nonce != null) {
						response.SetNonce(new Stun.NonceAttribute(Nonce));
					}
					if (Realm != null) {
						response.SetRealm(new Stun.RealmAttribute(Realm));
					}
					break;
			}

			return response;
		}

		/// <summary>
		/// Maps the nonce check onto an error: a missing nonce gives 401, a mismatched one gives
		/// 438, and null means proceed.
		/// </summary>
		internal Stun.Error CheckNonce(Stun.Message request, TransportAddress remoteAddress, TurnAuthOperation operation) {
			var missingNonce = false;
			if (CheckNonce(request, out missingNonce) == false) {
				if (missingNonce) {
					if (Log.IsDebugEnabled) {
						Log.Debug(string.Format("Could not process {0} request for {1} - missing nonce.", GetOperationName(operation), remoteAddress.ToString()));
					}
					return new Stun.UnauthorizedStunError();
				}
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("Could not process {0} request for {1} - stale nonce.", GetOperationName(operation), remoteAddress.ToString()));
				}
				return new Stun.StaleNonceError();
			} else {
				return null;
			}
		}

		/// <summary>
		/// With StaleNonceSecurity off, every request passes and missingNonce is false. With it on,
		/// the request's nonce must equal the current Nonce exactly, so one issued before the last
		/// rotation fails.
		/// </summary>
		internal bool CheckNonce(Stun.Message request, out bool missingNonce) {
			if (StaleNonceSecurity) {
				var reqNonce = request.GetNonce();
				if (reqNonce == null) {
					missingNonce = true;
					return false;
				} else {
					missingNonce = false;
					return reqNonce.Value == Nonce;
				}
			} else {
				missingNonce = false;
				return true;
			}
		}

		/// <summary>
		/// A failure is logged as a warning only when credentials were present. A request without
		/// them, such as a client's first try, just gets the 401 challenge.
		/// </summary>
		internal Stun.Error Authenticate(Stun.Message request, TransportAddress remoteAddress, TurnAuthOperation operation, out byte[] longTermKeyBytes) {
			var missingCredentials = false;
			if (TryAuthenticate(request, operation, out missingCredentials, out longTermKeyBytes) == false) {
				if (missingCredentials == false && Log.IsWarnEnabled) {
					Log.Warn(string.Format("Could not process {0} request for {1} - authentication failed.", GetOperationName(operation), remoteAddress.ToString()));
				}
				return new Stun.UnauthorizedStunError();
			} else {
				return null;
			}
		}

		/// <summary>
		/// Needs USERNAME, REALM and MESSAGE-INTEGRITY all present. The callback's Password, if
		/// set, is turned into a long-term key from username, realm and password; otherwise its
		/// LongTermKeyBytes is used as given. A null callback or null result fails with a null key.
		/// </summary>
		internal bool TryAuthenticate(Stun.Message request, TurnAuthOperation operation, out bool missingCredentials, out byte[] longTermKeyBytes) {
			var username = request.GetUsername();
			var realm = request.GetRealm();
			var integrity = request.GetMessageIntegrity();
			if (username == null || realm == null || integrity == null) {
				missingCredentials = true;
				longTermKeyBytes = null;
				return false;
			} else {
				missingCredentials = false;
				var callback = AuthCallback;
				if (callback != null) {
					var result = callback(new TurnAuthArgs(username.Value, realm.Value, operation));
					if (result != null) {
						if (result.Password != null) {
							longTermKeyBytes = Stun.Utility.CreateLongTermKey(username.Value, realm.Value, result.Password);
						} else {
							longTermKeyBytes = result.LongTermKeyBytes;
						}
						return integrity.IsValid(longTermKeyBytes);
					} else {
						longTermKeyBytes = null;
						return false;
					}
				} else {
					longTermKeyBytes = null;
					return false;
				}
			}
		}

		/// <summary>
		/// Runs after authentication. It requires the request's username and realm to equal the
		/// ones the allocation was created with, so other valid credentials cannot act on someone
		/// else's allocation.
		/// </summary>
		private bool Authorize(Turn.Allocation allocation, Stun.Message request) {
			var username = request.GetUsername();
			var realm = request.GetRealm();
			var integrity = request.GetMessageIntegrity();
			if (username == null || realm == null || integrity == null) {
				return false;
			} else {
				return allocation.Username == username.Value && allocation.Realm == realm.Value;
			}
		}

		/// <summary>
		/// Operations without a case here, including ChannelBind, are logged as "Unknown".
		/// </summary>
		private string GetOperationName(TurnAuthOperation operation) {
			switch (operation) {
				case TurnAuthOperation.Allocate:
					return "Allocate";
				case TurnAuthOperation.CreatePermission:
					return "Create-Permission";
				case TurnAuthOperation.Refresh:
					return "Refresh";
				default:
					return "Unknown";
			}
		}

		/// <summary>
		/// Overload for callers that do not need the allocation.
		/// </summary>
		private Stun.Message ProcessAllocateRequest(Stun.Turn.AllocateRequest request, ProtocolType protocolType, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress, out byte[] longTermKeyBytes) {
			Turn.Allocation allocation = null;
			return ProcessAllocateRequest(request, protocolType, udpServerSocket, tcpServerSocket, localAddress, remoteAddress, out longTermKeyBytes, out allocation);
		}

		/// <summary>
		/// Order matters: nonce check, authentication, then everything else under AllocationsLock.
		/// Holding the lock makes the existence check and the insertion into both maps one step, so
		/// two concurrent requests from one client cannot both create an allocation.
		/// </summary>
		private Stun.Message ProcessAllocateRequest(Stun.Turn.AllocateRequest request, ProtocolType protocolType, DatagramSocket udpServerSocket, StreamSocket tcpServerSocket, ServerAddress localAddress, TransportAddress remoteAddress, out byte[] longTermKeyBytes, out Turn.Allocation allocation) {

			Stun.Error error = null;

			longTermKeyBytes = null;
			allocation = null;

			error = CheckNonce(request, remoteAddress, TurnAuthOperation.Allocate);
			if (error != null) {
				return CreateExceptionResponse(request, remoteAddress, error);
			}

			error = Authenticate(request, remoteAddress, TurnAuthOperation.Allocate, out longTermKeyBytes);
			if (error != null) {
				return CreateExceptionResponse(request, remoteAddress, error);
			}

			var requestedTransportAttribute = request.GetRequestedTransport();
			var reservationTokenAttribute = request.GetReservationToken();
			var evenPortAttribute = request.GetEvenPort();
			var lifetimeAttribute = request.GetLifetime();
			var usernameAttribute = request.GetUsername();
			var realmAttribute = request.GetRealm();
			request.GetMessageIntegrity();

			lock (AllocationsLock) {

				// allocation already exists: the server MUST return a 437 (Allocation Mismatch) error

				Turn.Allocation existingAllocation = null;
				if (TryGetAllocationByClientAddress(remoteAddress, out existingAllocation)) {
					// A repeat with the same transaction ID is treated as a retransmission and
					// gets the original success response. A different ID from the same client
					// address gets 437.
					if (!existingAllocation.TransactionId.SequenceEquals(request.TransactionId)) {
						var message = string.Format("Could not process allocate request for {0} - allocation already exists (mismatch).", remoteAddress.ToString());
						if (Log.IsDebugEnabled) {
							Log.Debug(message);
						}
						error = new Stun.Turn.AllocationMismatchError(message);
						return CreateExceptionResponse(request, remoteAddress, error);
					} else {
						var localPort = existingAllocation.LocalPort;
						if (Log.IsDebugEnabled) {
							Log.Debug(string.Format("Socket already allocated on port {0} for {1}.", localPort.ToString(), remoteAddress.ToString()));
						}
						allocation = existingAllocation;
						return CreateAllocateResponse(request, existingAllocation, remoteAddress);
					}
				}

				// client MUST include REQUESTED-TRANSPORT

				if (requestedTransportAttribute == null) {
					if (Log.IsDebugEnabled) {
						Log.Debug(string.Format("Could not process allocate request for {0} - no requested transport.", remoteAddress.ToString()));
					}
					return CreateExceptionResponse(request, remoteAddress, new Stun.BadRequestError());
				}

				// protocol MUST be UDP

				if (requestedTransportAttribute.Protocol != Stun.Turn.RequestedTransportAttribute.UdpProtocol) {
					var message = string.Format("Could not process allocate request for {0} - requested transport protocol is not UDP.", remoteAddress.ToString());
					if (Log.IsDebugEnabled) {
						Log.Debug(message);
					}
					return CreateExceptionResponse(request, remoteAddress, new Stun.Turn.UnsupportedTransportProtocolError(message));
				}

				// reservation token cannot be sent with even-port attribute

				if (reservationTokenAttribute != null && evenPortAttribute != null) {
					if (Log.IsDebugEnabled) {
						Log.Debug(string.Format("Could not process allocate request for {0} - reservation token cannot be sent with even-port attribute.", remoteAddress.ToString()));
					}
					return CreateExceptionResponse(request, remoteAddress, new Stun.BadRequestError());
				}

				// Example: a requested 60 seconds becomes max(600, 60) = 600, and 7200 becomes
				// min(3600, 7200) = 3600. With ForceDefaultAllocateLifetime set, the requested
				// value is ignored.
				var lifetime = DefaultAllocateLifetime;
				if (lifetimeAttribute != null && ForceDefaultAllocateLifetime == false) {
					lifetime = MathAssistant.Min(MaxAllocateLifetime, MathAssistant.Max(MinAllocateLifetime, lifetimeAttribute.Lifetime));
				}

				DatagramSocket udpSocket = null;

				// reservation token used. retrieve reserved port and reservation token

				if (reservationTokenAttribute != null) {
					// Redeeming removes the reservation. An unknown or already expired token
					// leaves udpSocket null, so a fresh port is allocated instead of failing.
					var tokenString = Base64.EncodeBuffer(reservationTokenAttribute.Token);
					lock (ReservationsLock) {
						if (Reservations.TryGetValue(tokenString, out udpSocket)) {
							Reservations.Remove(tokenString);
						}
					}
				}

				DataBuffer byteReservationToken = null;
				// byteReservationToken stays null when a reserved socket was redeemed, so that
				// response carries no new token.
				if (udpSocket == null) {
					// reservation token not used. allocate new port and reservation token.
					udpSocket = AllocateUdpSocket(localAddress, evenPortAttribute, remoteAddress, out byteReservationToken);
				}
				// Null only after AllocateUdpSocket has exhausted its attempts.
				if (udpSocket == null) {
					return CreateExceptionResponse(request, remoteAddress, new Stun.Turn.InsufficientCapacityError());
				}

				if (protocolType == ProtocolType.Tcp) {
					allocation = new Turn.UdpAllocation(
						udpServerSocket,
						tcpServerSocket,
						request.TransactionId,
						byteReservationToken,
						udpSocket,
						remoteAddress,
						usernameAttribute.Value,
						realmAttribute.Value,
						lifetime,
						OnUdpDataReceived, OnAllocationExpired
					);
				} else {
					allocation = new Turn.UdpAllocation(
						udpServerSocket,
						tcpServerSocket,
						request.TransactionId,
						byteReservationToken,
						udpSocket,
						remoteAddress,
						usernameAttribute.Value,
						realmAttribute.Value,
						lifetime,
						OnUdpDataReceived, OnAllocationExpired
					);
				}
				// Registered in both maps before StartReceiving, so traffic arriving on the relay
				// socket finds the allocation through either lookup.
				AllocationsByClientAddress[remoteAddress.ToString()] = allocation;
				AllocationsByLocalPort[allocation.LocalPort] = allocation;

				((Turn.UdpAllocation)allocation).StartReceiving();

				return CreateAllocateResponse(request, allocation, remoteAddress);
			}
		}

		private Stun.Turn.AllocateResponse CreateAllocateResponse(Stun.Turn.AllocateRequest request, Turn.Allocation allocation, TransportAddress remoteAddress) {
			var response = new Stun.Turn.AllocateResponse(request.TransactionId, true);

			// The relayed address advertised is the first public IP if any, else the bound local
			// IP, with the relay port. TryGetAllocationByServerAddress matches against that same
			// pair.
			var serverAddress = Utility.FirstOrDefault(allocation.PublicIPAddresses) ?? allocation.LocalIPAddress;
			var serverPort = allocation.LocalPort;

			response.SetXorRelayedAddress(new Stun.Turn.XorRelayedAddressAttribute(serverAddress, serverPort, request.TransactionId));
			response.SetLifetime(new Stun.Turn.LifetimeAttribute(allocation.LastLifetime));
			// A token is present only when this allocation reserved the next port with EVEN-PORT.
			if (allocation.Reservation != null) {
				response.SetReservationToken(new Stun.Turn.ReservationTokenAttribute(allocation.Reservation));
			}
			response.SetXorMappedAddress(new Stun.XorMappedAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port, request.TransactionId));
			response.SetMappedAddress(new Stun.MappedAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port));
			return response;
		}

		/// <summary>
		/// Makes up to 100 attempts, each at the next counter port, so busy ports are skipped.
		/// Exhausting them returns null, and the caller answers with insufficient capacity.
		/// </summary>
		private DatagramSocket AllocateUdpSocket(ServerAddress localAddress, Stun.Turn.EvenPortAttribute evenPort, TransportAddress remoteAddress, out DataBuffer reservation) {
			for (var i = 0; i < 100; i++) {
				DatagramSocket socket;
				if (TryAllocateUdpSocket(localAddress, evenPort, remoteAddress, out socket, out reservation)) {
					return socket;
				}
			}
			reservation = null;
			return null;
		}

		private bool TryAllocateUdpSocket(ServerAddress localAddress, Stun.Turn.EvenPortAttribute evenPort, TransportAddress remoteAddress, out DatagramSocket socket, out DataBuffer reservation) {
			var port = 0;
			// Example with defaults: NextUdpPort 49153 with EVEN-PORT is bumped to 49154, which is
			// used, and the counter then moves to 49155. Past AllocationPortMax it wraps to
			// AllocationPortMin.
			lock (NextUdpPortLock) {
				if (NextUdpPort == 0) {
					NextUdpPort = AllocationPortMin;
				}
				if (evenPort != null && (NextUdpPort % 2) != 0) {
					NextUdpPort++;
				}
				if (NextUdpPort > AllocationPortMax) {
					NextUdpPort = AllocationPortMin;
				}
				port = NextUdpPort;
				NextUdpPort++;
			}

			CreateUdpSocket(new ServerAddress(localAddress.IPAddress, port, localAddress.PublicIPAddresses), out socket);
			if (socket == null) {
				reservation = null;
				return false;
			} else {
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("UDP socket allocated on port {0} for {1}.", port.ToString(), remoteAddress.ToString()));
				}
				// When the next-higher port cannot be reserved, the helper closes the already
				// bound socket and this attempt fails.
				if (evenPort != null && evenPort.ReserveNextHigher) {
					// reserve next higher port
					return TryAllocateUdpSocketReservation(localAddress, remoteAddress, port + 1, socket, out reservation);
				} else {
					reservation = null;
					return true;
				}
			}
		}

		/// <summary>
		/// Binds port+1 and stores it under a random 8-byte token. The redeeming allocate request
		/// must arrive within the 30,000 ms timer, or ExpireReservedUdpSocket closes it.
		/// </summary>
		private bool TryAllocateUdpSocketReservation(ServerAddress localAddress, TransportAddress remoteAddress, int port, DatagramSocket socket, out DataBuffer reservation) {
			DatagramSocket reservedSocket = null;
			CreateUdpSocket(new ServerAddress(localAddress.IPAddress, port, localAddress.PublicIPAddresses), out reservedSocket);
			if (reservedSocket == null) {
				try { socket.Close(); } catch { }
				reservation = null;
				return false;
			} else {
				reservation = DataBuffer.Allocate(8, false);
				LockedRandomizer.NextBytes(reservation.Data);
				var tokenString = Base64.EncodeBuffer(reservation);
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("UDP socket reservation {0} created on port {1} for {2}.", tokenString, port.ToString(), remoteAddress.ToString()));
				}
				lock (ReservationsLock) {
					Reservations[tokenString] = reservedSocket;
				}
				var timeout = new TimeoutTimer(ExpireReservedUdpSocket, tokenString);
				timeout.Start(30000);
				return true;
			}
		}

		/// <summary>
		/// Timer callback carrying the token string. If the token was already redeemed or cleared
		/// by Stop, the lookup misses and nothing is closed or logged.
		/// </summary>
		private void ExpireReservedUdpSocket(object state) {
			var tokenString = (string)state;
			DatagramSocket socket = null;
			lock (ReservationsLock) {
				if (Reservations.TryGetValue(tokenString, out socket)) {
					Reservations.Remove(tokenString);
				}
			}
			if (socket != null) {
				try {
					socket.Close();
				} catch (Exception) {
					// don't care; socket is removed and can't be reclaimed
				} finally {
					if (Log.IsWarnEnabled) {
						Log.Warn(string.Format("UDP socket reservation {0} has expired and been removed.", tokenString));
					}
				}
			}
		}

		/// <summary>
		/// Uses the CreateDatagramSocket factory when it is set and returns a socket, otherwise a
		/// plain UdpSocket of the matching IP family. Public IPs are copied onto the socket before
		/// binding. On a failed bind the socket is closed and the out value is null.
		/// </summary>
		private void CreateUdpSocket(ServerAddress address, out DatagramSocket socket) {
			var isIPv6 = LocalNetwork.GetAddressType(address.IPAddress) == AddressType.IPv6;
			socket = null;
			if (CreateDatagramSocket != null) {
				socket = CreateDatagramSocket(new DatagramSocketCreateArgs(isIPv6));
			}
			if (socket == null) {
				socket = new UdpSocket(isIPv6);
			}
			socket.PublicIPAddresses = address.PublicIPAddresses;			
			var addressInUse = false;
			if (socket.Bind(address.IPAddress, address.Port, out addressInUse) == false) {
				try { socket.Close(); } catch { }
				socket = null;
				if (addressInUse) {
					Log.Warn("Could not bind UDP allocation socket. Socket address is in use.");
				} else {
					Log.Warn("Could not bind UDP allocation socket.");
				}
			}
		}

		/// <summary>
		/// Receive callback passed to each UdpAllocation; forwards to OnPacketDataReceived.
		/// </summary>
		private void OnUdpDataReceived(Turn.UdpAllocation allocation, TransportAddress remoteAddress, DataBuffer buffer) {
			OnPacketDataReceived(allocation, remoteAddress, buffer);
			return;

		}

		/// <summary>
		/// Relays peer data back to the client. A bound channel wins and sends a ChannelData frame.
		/// Otherwise the peer's IP must hold a permission, which sends a data indication; without
		/// one the packet is dropped. Replies go over the UDP listener when the allocation has one,
		/// else over its TCP connection.
		/// </summary>
		private void OnPacketDataReceived(Turn.UdpAllocation allocation, TransportAddress remoteAddress, DataBuffer buffer) {

			var serverSocket = allocation.UdpServerSocket;
			var tcpSocket = allocation.TcpServerSocket;

			var channelNumber = allocation.HasChannelBindingAddress(remoteAddress);
			if (channelNumber != 0) {

				// send channel data

				var totalLength = sizeof(UInt16) * 2 + buffer.Length;
				// Example: a 10-byte payload gives 4 + 10 = 14 bytes, padded to 16 on TCP; UDP
				// sends 14.
				if (tcpSocket != null) {
					var padding = totalLength % 4;
					if (padding > 0) {
						totalLength = totalLength + (4 - padding);
					}
				}

				var sendBuffer = _DataBufferPool.Take(totalLength, false);
				sendBuffer.Write16(channelNumber, 0);
				sendBuffer.Write16(buffer.Length, sizeof(UInt16));
				sendBuffer.Write(buffer, sizeof(UInt16) * 2);

				if (serverSocket != null) {
					serverSocket.Send(sendBuffer, allocation.ClientAddress.IPAddress, allocation.ClientAddress.Port);
				} else if (tcpSocket != null) {
					tcpSocket.SendAsync(sendBuffer, StreamSendTimeout, null, null);
				}

				sendBuffer.Free();

			} else {
				// check permission
				if (allocation.HasPermission(remoteAddress.IPAddress)) {

					// send data indication

					var indication = new Stun.Turn.DataIndication();
					// The indication's own transaction ID is used to XOR the peer address.
					indication.SetXorPeerAddress(new Stun.Turn.XorPeerAddressAttribute(remoteAddress.IPAddress, remoteAddress.Port, indication.TransactionId));
					indication.SetData(new Stun.Turn.DataAttribute(buffer));

					var totalLength = indication.GetLength();
					var sendBuffer = _DataBufferPool.Take(totalLength);
					indication.WriteTo(sendBuffer, 0);

					if (serverSocket != null) {
						serverSocket.Send(sendBuffer, allocation.ClientAddress.IPAddress, allocation.ClientAddress.Port);
					} else if (tcpSocket != null) {
						tcpSocket.SendAsync(sendBuffer, StreamSendTimeout, null, null);
					}

					sendBuffer.Free();
				}
			}
		}

		/// <summary>
		/// Expiry callback from an allocation; it finds the entry by client address under the lock
		/// and removes it from both maps.
		/// </summary>
		private void OnAllocationExpired(TransportAddress remoteAddress) {
			lock (AllocationsLock) {
				Turn.Allocation allocation = null;
				if (AllocationsByClientAddress.TryGetValue(remoteAddress.ToString(), out allocation)) {
					RemoveAllocation(allocation);
					if (Log.IsDebugEnabled) {
						Log.Debug(string.Format("Socket allocation for {0} has expired and been removed.", remoteAddress.ToString()));
					}
				}
			}
		}

		/// <summary>
		/// A LIFETIME of 0 is a deallocation: the allocation is removed and the response reports
		/// lifetime 0. Any other value, or none, extends the allocation by the clamped refresh
		/// lifetime.
		/// </summary>
		internal Stun.Message ProcessRefreshRequest(Stun.Turn.RefreshRequest request, TransportAddress remoteAddress, out byte[] longTermKeyBytes) {

			Stun.Error error = null;

			longTermKeyBytes = null;

			error = CheckNonce(request, remoteAddress, TurnAuthOperation.Refresh);
			if (error != null) {
				return CreateExceptionResponse(request, remoteAddress, error);
			}

			error = Authenticate(request, remoteAddress, TurnAuthOperation.Refresh, out longTermKeyBytes);
			if (error != null) {
				return CreateExceptionResponse(request, remoteAddress, error);
			}

			var lifetimeAttribute = request.GetLifetime();
			var deallocateRequest = lifetimeAttribute != null && lifetimeAttribute.Lifetime == 0L;

			Turn.Allocation allocation = null;
			Stun.Turn.RefreshResponse response = null;

			lock (AllocationsLock) {

				// allocation doesn't exist: the server MUST return a 437 (Allocation Mismatch) error

				if (TryGetAllocationByClientAddress(remoteAddress, out allocation) == false) {
					var message = string.Format("Could not process refresh request for {0} - allocation does not exist (mismatch).", remoteAddress.ToString());
					error = new Stun.Turn.AllocationMismatchError(message);
					// A missing allocation is not logged for a deallocation request, since it may
					// already have expired or been removed.
					if (!deallocateRequest && Log.IsDebugEnabled) {
						Log.Debug(message);
					}
					return CreateExceptionResponse(request, remoteAddress, error);
				} else {

					// allocation must exist with matching 5-tuple
					if (Authorize(allocation, request) == false) {
						var message = string.Format("Could not process refresh request for {0} - authorization failed.", remoteAddress.ToString());
						error = new Stun.Turn.WrongCredentialsError(message);
						if (Log.IsDebugEnabled) {
							Log.Debug(message);
						}
						return CreateExceptionResponse(request, remoteAddress, error);
					}

					if (deallocateRequest) {
						if (Log.IsDebugEnabled) {
							Log.Debug(string.Format("Deallocating socket for {0} by request.", remoteAddress.ToString()));
						}
						RemoveAllocation(allocation);
					}
				}
			}

			// Refresh runs after the lock is released, on the allocation found under it.
			if (!deallocateRequest) {
				var lifetime = DefaultRefreshLifetime;
				if (lifetimeAttribute != null && ForceDefaultRefreshLifetime == false) {
					lifetime = MathAssistant.Min(MaxRefreshLifetime, MathAssistant.Max(MinRefreshLifetime, lifetimeAttribute.Lifetime));
				}
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("Extending allocation expiration for {0} by {1} seconds.", remoteAddress.ToString(), lifetime.ToString()));
				}
				allocation.Refresh(lifetime);
			}

			response = new Stun.Turn.RefreshResponse(request.TransactionId, true);
			if (!deallocateRequest) {
				response.SetLifetime(new Stun.Turn.LifetimeAttribute(allocation.LastLifetime));
			} else {
				response.SetLifetime(new Stun.Turn.LifetimeAttribute(0));
			}

			return response;
		}

		/// <summary>
		/// Collects every XOR-PEER-ADDRESS attribute, matched by exact type, and adds or extends a
		/// permission on the IP of each. Ports are ignored, and with none present the request gets
		/// 400.
		/// </summary>
		internal Stun.Message ProcessCreatePermissionRequest(Stun.Turn.CreatePermissionRequest request, TransportAddress remoteAddress, out byte[] longTermKeyBytes) {

			Stun.Error error = null;

			longTermKeyBytes = null;

			error = CheckNonce(request, remoteAddress, TurnAuthOperation.CreatePermission);
			if (error != null) {
				return CreateExceptionResponse(request, remoteAddress, error);
			}

			error = Authenticate(request, remoteAddress, TurnAuthOperation.CreatePermission, out longTermKeyBytes);
			if (error != null) {
				return CreateExceptionResponse(request, remoteAddress, error);
			}

			var xorPeerAddresses = new List<Stun.Turn.XorPeerAddressAttribute>();
			foreach (var attribute in request.Attributes) {
				if (attribute.GetType() == typeof(Stun.Turn.XorPeerAddressAttribute)) {
					xorPeerAddresses.Add((Stun.Turn.XorPeerAddressAttribute)attribute);
				}
			}
			if (xorPeerAddresses.Count == 0) {
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("Could not process create-permission request for {0} - no peer addresses.", remoteAddress.ToString()));
				}
				return CreateExceptionResponse(request, remoteAddress, new Stun.BadRequestError());
			}

			Turn.Allocation allocation = null;
			lock (AllocationsLock) {
				if (TryGetAllocationByClientAddress(remoteAddress, out allocation) == false) {
					var message = string.Format("Could not process create-permission request for {0} - allocation does not exist (mismatch).", remoteAddress.ToString());
					error = new Stun.Turn.AllocationMismatchError(message);
					if (Log.IsDebugEnabled) {
						Log.Debug(message);
					}
					return CreateExceptionResponse(request, remoteAddress, error);
				} else {
					if (Authorize(allocation, request) == false) {
						var message = string.Format("Could not process create-permission request for {0} - authorization failed.", remoteAddress.ToString());
						error = new Stun.Turn.WrongCredentialsError(message);
						if (Log.IsDebugEnabled) {
							Log.Debug(message);
						}
						return CreateExceptionResponse(request, remoteAddress, error);
					}

					foreach (var xorPeerAddress in xorPeerAddresses) {
						// True is logged as a new permission, false as an extension of an existing
						// one.
						if (allocation.AddPermission(xorPeerAddress.IPAddress)) {
							if (Log.IsDebugEnabled) {
								Log.Debug(string.Format("Adding {0}:{1} allocation permission for {2}.", xorPeerAddress.IPAddress, xorPeerAddress.Port.ToString(), remoteAddress.ToString()));
							}
						} else {
							if (Log.IsDebugEnabled) {
								Log.Debug(string.Format("Extending {0}:{1} allocation permission for {2}.", xorPeerAddress.IPAddress, xorPeerAddress.Port.ToString(), remoteAddress.ToString()));
							}
						}
					}
				}
			}

			var response = new Stun.Turn.CreatePermissionResponse(request.TransactionId, true);

			return response;
		}

		/// <summary>
		/// Binds a channel number to a peer transport address on the client's allocation. It
		/// rejects a missing peer address, a peer in a forbidden network, and a missing or
		/// out-of-range channel number before touching allocations.
		/// </summary>
		internal Stun.Message ProcessChannelBindRequest(Stun.Turn.ChannelBindRequest request, TransportAddress remoteAddress, out byte[] longTermKeyBytes) {

			Stun.Error error = null;

			longTermKeyBytes = null;

			error = CheckNonce(request, remoteAddress, TurnAuthOperation.ChannelBind);
			if (error != null) {
				return CreateExceptionResponse(request, remoteAddress, error);
			}

			error = Authenticate(request, remoteAddress, TurnAuthOperation.ChannelBind, out longTermKeyBytes);
			if (error != null) {
				return CreateExceptionResponse(request, remoteAddress, error);
			}

			var xorPeerAddress = request.GetXorPeerAddress();
			if (xorPeerAddress == null) {
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("Could not process channel-bind request for {0} - no peer addresses.", remoteAddress.ToString()));
				}
				return CreateExceptionResponse(request, remoteAddress, new Stun.BadRequestError());
			}

			IPNetwork forbiddenNetwork = null;
			if (IsForbiddenPeerAddress(xorPeerAddress.IPAddress, out forbiddenNetwork)) {
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("Could not process channel-bind request for {0} - peer address {1} belongs to forbidden network {2}.", remoteAddress.ToString(), xorPeerAddress.IPAddress, forbiddenNetwork.ToString()));
				}
				return CreateExceptionResponse(request, remoteAddress, new Stun.Turn.ForbiddenError());
			}

			// Valid channel numbers run from 0x4000 to 0x7FFE. ProcessBuffer only routes channel
			// data whose first byte falls in 0x40–0x7F, which matches this range.
			var channelNumberAttribute = request.GetChannelNumber();

			if (channelNumberAttribute == null) {
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("Could not process channel-bind request for {0} - no channel number.", remoteAddress.ToString()));
				}
				return CreateExceptionResponse(request, remoteAddress, new Stun.BadRequestError());
			}

			// channel number must be within the valid range
			if (channelNumberAttribute.ChannelNumber < 0x4000 || channelNumberAttribute.ChannelNumber > 0x7FFE) {
				if (Log.IsDebugEnabled) {
					Log.Debug(string.Format("Could not process channel-bind request for {0} - invalid channel number.", remoteAddress.ToString()));
				}
				return CreateExceptionResponse(request, remoteAddress, new Stun.BadRequestError());
			}

			Turn.Allocation allocation = null;
			lock (AllocationsLock) {
				if (TryGetAllocationByClientAddress(remoteAddress, out allocation) == false) {
					var message = string.Format("Could not process channel-bind request for {0} - allocation does not exist (mismatch).", remoteAddress.ToString());
					error = new Stun.Turn.AllocationMismatchError(message);
					if (Log.IsDebugEnabled) {
						Log.Debug(message);
					}
					return CreateExceptionResponse(request, remoteAddress, error);
				} else {
					if (Authorize(allocation, request) == false) {
						var message = string.Format("Could not process channel-bind request for {0} - authorization failed.", remoteAddress.ToString());
						error = new Stun.Turn.WrongCredentialsError(message);
						if (Log.IsDebugEnabled) {
							Log.Debug(message);
						}
						return CreateExceptionResponse(request, remoteAddress, error);
					}

					// A non-null error from the allocation is sent back as the response in place
					// of success.
					error = allocation.AddChannelBinding(new TransportAddress(xorPeerAddress.IPAddress, xorPeerAddress.Port), channelNumberAttribute.ChannelNumber, remoteAddress);
					if (error != null) {
						return CreateExceptionResponse(request, remoteAddress, error);
					}
				}
			}

			var response = new Stun.Turn.ChannelBindResponse(request.TransactionId, true);

			return response;
		}

		/// <summary>
		/// When false, data addressed to another allocation's relayed address on this server is
		/// handed to it directly instead of going out through the socket.
		/// </summary>
		public bool DisableBypass { get; set; }

		/// <summary>
		/// Sends a send indication's payload to its peer without any response. Indications missing
		/// peer or data, aimed at a forbidden network, or from a client with no allocation are
		/// dropped. It returns the allocation used, or null.
		/// </summary>
		internal Turn.Allocation ProcessSendIndication(Stun.Turn.SendIndication indication, TransportAddress remoteAddress) {
			Turn.Allocation allocation = null;
			var xorPeerAddress = indication.GetXorPeerAddress();
			var data = indication.GetData();
			if (xorPeerAddress != null && data != null) {
				IPNetwork forbiddenNetwork = null;
				if (IsForbiddenPeerAddress(xorPeerAddress.IPAddress, out forbiddenNetwork)) {
					if (Log.IsDebugEnabled) {
						Log.Debug(string.Format("Could not process send indication for {0} - peer address {1} belongs to forbidden network {2}.", remoteAddress.ToString(), xorPeerAddress.IPAddress, forbiddenNetwork.ToString()));
					}
					return null;
				} else {
					lock (AllocationsLock) {
						if (TryGetAllocationByClientAddress(remoteAddress, out allocation) == false) {
							allocation = null;
						}
					}
					if (allocation != null) {
						SendDataToPeer(data.Data, new TransportAddress(xorPeerAddress.IPAddress, xorPeerAddress.Port), allocation, remoteAddress, false);
					} else {
						if (Log.IsDebugEnabled) {
							Log.Debug(string.Format("Could not send data for {0} - no allocation.", remoteAddress.ToString()));
						}
					}
				}
			}
			return allocation;
		}

		/// <summary>
		/// Relays one ChannelData payload to the peer bound to channelNumber on the sender's
		/// allocation; unknown allocations or channels are logged and dropped.
		/// </summary>
		private void ProcessChannelData(DataBuffer buffer, int channelNumber, TransportAddress remoteAddress) {
			Turn.Allocation allocation = null;
			lock (AllocationsLock) {
				if (TryGetAllocationByClientAddress(remoteAddress, out allocation) == false) {
					allocation = null;
				}
			}
			if (allocation != null) {
				var peerAddress = allocation.HasChannelBindingNumber(channelNumber);
				if (peerAddress != null) {
					SendDataToPeer(buffer, peerAddress, allocation, remoteAddress, true);
				} else {
					if (Log.IsWarnEnabled) {
						Log.Warn(string.Format("Could not channel-send {0} data for {1} - no channel binding.", channelNumber.ToString(), remoteAddress.ToString()));
					}
				}
			} else {
				if (Log.IsWarnEnabled) {
					Log.Warn(string.Format("Could not channel-send data for {0} - no allocation.", remoteAddress.ToString()));
				}
			}
		}

		/// <summary>
		/// With bypass, the receiving allocation sees the data as coming from the sender's relayed
		/// address: first public IP or local IP, plus relay port. Its own permission and channel
		/// checks then apply to that address.
		/// </summary>
		private void SendDataToPeer(DataBuffer buffer, TransportAddress peerAddress, Turn.Allocation allocation, TransportAddress remoteAddress, bool channel) {
			Exception exception = null;
			Turn.Allocation peerAllocation = null;
			lock (AllocationsLock) {
				if (TryGetAllocationByServerAddress(peerAddress, out peerAllocation) == false) {
					peerAllocation = null;
				}
			}
			if (DisableBypass == false && peerAllocation != null) {
				// bypass actual network socket
				var peerAllocationPublicAddress = new TransportAddress(Utility.FirstOrDefault(allocation.PublicIPAddresses) ?? allocation.LocalIPAddress, allocation.LocalPort);
				OnPacketDataReceived((Turn.UdpAllocation)peerAllocation, peerAllocationPublicAddress, buffer);
			} else {
				// Failures are only logged, and the channel flag picks the log message.
				if (((Turn.UdpAllocation)allocation).SendData(buffer, peerAddress, out exception) == false) {
					if (Log.IsWarnEnabled) {
						if (channel) {
							Log.Warn(string.Format("Could not channel-send {0} data for {1}).", peerAddress.ToString(), remoteAddress.ToString()), exception);
						} else {
							Log.Warn(string.Format("Could not send {0} data for {1}.", peerAddress.ToString(), remoteAddress.ToString()), exception);
						}
					}
				}
			}
		}

		/// <summary>
		/// Expired allocations are removed as they are looked up, so callers never get one. Callers
		/// that already hold AllocationsLock can re-enter it, because C# locks are reentrant.
		/// </summary>
		private bool TryGetAllocationByClientAddress(TransportAddress clientAddress, out Turn.Allocation allocation) {
			string clientAddressString = clientAddress.ToString();
			lock (AllocationsLock) {
				if (AllocationsByClientAddress.TryGetValue(clientAddressString, out allocation)) {
					if (allocation.IsExpired) {
						RemoveAllocation(allocation);
						if (Log.IsWarnEnabled) {
							Log.Warn(string.Format("Socket allocation for {0} has expired and been removed.", allocation.ClientAddress.ToString()));
						}
						allocation = null;
						return false;
					} else {
						return true;
					}
				}
			}
			allocation = null;
			return false;
		}

		/// <summary>
		/// Finds the allocation by port first, then requires the IP to equal one of its public IPs,
		/// or its local IP when it has none. A port match with a different IP returns false.
		/// </summary>
		private bool TryGetAllocationByServerAddress(TransportAddress serverAddress, out Turn.Allocation allocation) {
			lock (AllocationsLock) {
				if (AllocationsByLocalPort.TryGetValue(serverAddress.Port, out allocation)) {
					if (allocation.IsExpired) {
						RemoveAllocation(allocation);
						if (Log.IsWarnEnabled) {
							Log.Warn(string.Format("Socket allocation for {0} has expired and been removed.", allocation.ClientAddress.ToString()));
						}
						allocation = null;
						return false;
					} else {
						var publicIPs = allocation.PublicIPAddresses;
						if (publicIPs == null || publicIPs.Length == 0) {
							publicIPs = new string[] { allocation.LocalIPAddress };
						}
						foreach (var publicIP in publicIPs) {
							if (serverAddress.IPAddress == publicIP) {
								return true;
							}
						}
					}
				}
			}
			allocation = null;
			return false;
		}

		/// <summary>
		/// Removes the entry from both maps before closing it, so lookups stop finding it even if
		/// Close throws; exceptions from Close are ignored.
		/// </summary>
		private void RemoveAllocation(Turn.Allocation allocation) {
			string clientAddressString = allocation.ClientAddress.ToString();
			lock (AllocationsLock) {
				AllocationsByClientAddress.Remove(clientAddressString);
				AllocationsByLocalPort.Remove(allocation.LocalPort);
				try {
					allocation.Close();
				} catch (Exception) {
					// don't care; we're removing it
				}
			}
		}

		private void RemoveAllocations() {
			lock (AllocationsLock) {
				// Keys are copied first because RemoveAllocation removes from the dictionary,
				// which would break a live enumeration of it.
				var clientAddressStrings = new List<string>();
				foreach (var clientAddressString in AllocationsByClientAddress.Keys) {
					clientAddressStrings.Add(clientAddressString);
				}
				foreach (var clientAddressString in clientAddressStrings) {
					RemoveAllocation(AllocationsByClientAddress[clientAddressString]);
				}
			}
		}

		private void RemoveReservations() {
			lock (ReservationsLock) {
				// Each reserved socket is closed, ignoring errors, and the map is cleared once at
				// the end. Pending expiry timers then find nothing.
				var tokenStrings = new List<string>();
				foreach (var tokenString in Reservations.Keys) {
					tokenStrings.Add(tokenString);
				}
				foreach (var tokenString in tokenStrings) {
					try {
						Reservations[tokenString].Close();
					} catch (Exception) {
						// don't care; we're removing it
					}
				}
				Reservations.Clear();
			}
		}

		internal bool IsForbiddenPeerAddress(string ipAddress, out IPNetwork forbiddenNetwork) {
			// Returns the first matching network; with an empty list, no address is forbidden.
			foreach (var network in _ForbiddenPeerNetworks) {
				if (network.Matches(ipAddress)) {
					forbiddenNetwork = network;
					return true;
				}
			}
			forbiddenNetwork = null;
			return false;
		}

	}

}
