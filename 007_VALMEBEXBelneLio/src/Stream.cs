using System;
using System.Collections.Generic;
using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Ice;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a media stream in a connection. A Stream is a bi-directional media delivery channel and
	/// can be used to send and receive media.
	/// </summary>
	public abstract class Stream : StreamBase {
		private EncryptionMode[] _EncryptionModes;
		internal IceRole IceRole { get; private set; }

		private List<Candidate> _LocalCandidates { get; set; }

        internal void AddLocalCandidate(Candidate candidate) {
            _LocalCandidates.Add(candidate);
        }

        internal Candidate[] GetLocalCandidates() {
            return _LocalCandidates.ToArray();
        }

        internal void EraseLocalCandidatesForComponent(int component) {
            // The loop walks a copy, because removing from a List while enumerating it throws
            // InvalidOperationException.
            var localCandidates = _LocalCandidates.ToArray();
            foreach (var c in localCandidates) {
                if (c.SdpCandidateAttribute.ComponentId == component) {
                    _LocalCandidates.Remove(c);
                }
            }
        }

		/// <summary>
		/// Contains ICE parameters for the remote party.
		/// </summary>
		public IceParameters RemoteIceParameters { get; internal set; }

		/// <summary>
		/// Contains ICE parameters for the local party.
		/// </summary>
		public IceParameters LocalIceParameters { get; internal set; }

		internal abstract Sdp.MediaDescription CreateSdpMediaDescription(Sdp.Message sdpMessage, bool supportSdes, bool isOffer, bool isRenegotiation, BundlePolicy bundlePolicy);

		/// <summary>
		/// Determines whether DTLS should be used to establish keys for this stream when the connection is
		/// created.
		/// </summary>
		public bool UseDtls { get; set; } 

		/// <summary>
		/// Determines whether SDES should be used to establish keys for this stream when the connection is
		/// created.
		/// </summary>
		public virtual bool UseSdes { get; set; }

		/// <summary>
		/// Gets or sets the encryption algorithms to support for streams of this connection if encryption is enabled. The
		/// first specified cipher suite will be used if the encryption policy allows it, otherwise the following one will
		/// be used, etc...  This property has precedence over the EncryptionMode property. Setting this property to 
		/// Null will disable encryption. Default is [Aes128Strong].
		/// </summary>
		public EncryptionMode[] EncryptionModes {
			get { return _EncryptionModes; }
			set {
				// Null and empty arrays are rejected, so _EncryptionModes always has at least one
				// element once the constructor has run. EncryptionMode reads index 0.
				if (value == null || value.Length == 0) {
					throw new Exception("At least one encryption mode must be specified.");
				}
				// Only a single-element [Null] array disables encryption. A Null mixed with other
				// modes is stored unchanged.
				if (value.Length == 1 && value[0] == EncryptionMode.Null) {
					DisableEncryption();
				} else {
					_EncryptionModes = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets the encryption algorithm to support for streams of this connection if encryption is enabled.
		/// Setting this property to Null will disable encryption. Default is [Aes128Strong].
		/// </summary>
		public EncryptionMode EncryptionMode
        {
			get { return EncryptionModes[0]; }
			set {
				if (value != EncryptionMode.Null) {
					EncryptionModes = new EncryptionMode[] { value };
				} else {
					DisableEncryption();
				}
			}
		}

		internal BundlePolicy BundlePolicy { get; set; }

		/// <summary>
		/// Determines the encryption policy used for negotiation.
		/// </summary>
		public EncryptionPolicy EncryptionPolicy {
			get {
				return _EncryptionPolicy;
			}
			set {
				// Application streams accept only Required; any other value throws before anything
				// is stored. Disabled also clears the modes and UseDtls/UseSdes, and setting
				// Required again later does not restore them.
				if (Type != StreamType.Application) {
					_EncryptionPolicy = value;
				} else {
					if (value != EncryptionPolicy.Required) {
						throw new Exception("Data streams require encryption.");
					} else {
						_EncryptionPolicy = value;
					}
				}

				if (value == EncryptionPolicy.Disabled) {
					DisableEncryption();
				}
			}
		}

		private EncryptionPolicy _EncryptionPolicy = EncryptionPolicy.Required;

		/// <summary>
		/// This writes the backing field, not the property, because the EncryptionPolicy setter
		/// calls this method for Disabled and would recurse. It also skips that setter's
		/// application-stream check.
		/// </summary>
		private void DisableEncryption() {
			_EncryptionPolicy = EncryptionPolicy.Disabled;
			_EncryptionModes = new EncryptionMode[1] { EncryptionMode.Null };

			UseDtls = false;
			UseSdes = false;
		}

		/// <summary>
		///     Determines the SDES policy used for negotiation.
		/// </summary>
		public SdesPolicy SdesPolicy {
			get {
				return _SdesPolicy;
			}
			set {
				_SdesPolicy = value;
			}
		}
		private SdesPolicy _SdesPolicy = SdesPolicy.Negotiated;

		internal DataBuffer LocalCryptoKey
        {
			get
            {
				// The cast throws InvalidCastException if the manager is another
				// MediaDescriptionManagerBase subtype. The same applies to the three getters below
				// and to UpdateProperties.
				var mediaDescriptionManager = (MediaDescriptionManager)MediaDescriptionManager;
				return mediaDescriptionManager.LocalCryptoKey;
			}
		}

		internal DataBuffer RemoteCryptoKey
		{
			get
			{
				var mediaDescriptionManager = (MediaDescriptionManager)MediaDescriptionManager;
				return mediaDescriptionManager.RemoteCryptoKey;
			}
		}

		internal DataBuffer LocalCryptoSalt
		{
			get
			{
				var mediaDescriptionManager = (MediaDescriptionManager)MediaDescriptionManager;
				return mediaDescriptionManager.LocalCryptoSalt;
			}
		}

		internal DataBuffer RemoteCryptoSalt
		{
			get
			{
				var mediaDescriptionManager = (MediaDescriptionManager)MediaDescriptionManager;
				return mediaDescriptionManager.RemoteCryptoSalt;
			}
		}

		private DtlsParameters _LocalDtlsParameters;

		internal DtlsParameters LocalDtlsParameters {
			get {
				return _LocalDtlsParameters;
			}
			// The new parameters reach the transports only while unbundled. Bundled streams share
			// BundleCoreTransport, which is left untouched.
			set {
				_LocalDtlsParameters = value;
				var rtpTransport = CoreTransportRtp;
				var rtcpTransport = CoreTransportRtcp;
				if (!Bundled) {
					if (rtpTransport != null) {
						rtpTransport.DtlsTransport.LocalParameters = _LocalDtlsParameters;
					}
					if (rtcpTransport != null) {
						rtcpTransport.DtlsTransport.LocalParameters = _LocalDtlsParameters;
					}
				}
			}
		}

		internal DtlsParameters RemoteDtlsParameters { get; set; }

		internal CoreTransport BundleCoreTransport { get; set; }

		internal CoreTransport[] RedundantCoreTransports { get { return _RedundantCoreTransports.ToArray(); } }
		private List<CoreTransport> _RedundantCoreTransports = new List<CoreTransport>();

		internal CoreTransport CoreTransportRtp {
			get { return _CoreTransportRtp; }
			// Local ICE parameters are copied into the gatherer only when the transport changes. A
			// later LocalIceParameters assignment does not propagate;
			// AssignLocalParametersToCoreTransports does that.
			set {
				if (_CoreTransportRtp != value) {
					_CoreTransportRtp = value;
					if (value != null && !Bundled) {
						_CoreTransportRtp.Gatherer.LocalParameters = LocalIceParameters;
					}
				}
			}
		}

		internal CoreTransport CoreTransportRtcp {
			get { return _CoreTransportRtcp; }
			set {
				if (_CoreTransportRtcp != value) {
					_CoreTransportRtcp = value;
					if (value != null && !Bundled) {
						_CoreTransportRtcp.Gatherer.LocalParameters = LocalIceParameters;
					}
				}
			}
		}

		private CoreTransport _CoreTransportRtp;
		private CoreTransport _CoreTransportRtcp;

		/// <summary>
		/// Creates a Stream object.
		/// </summary>
		/// <param name="type">Determines the stream media type.</param>
		public Stream(StreamType type) : base(type) {
			_LocalCandidates = new List<Candidate>();
            
			// Setting EncryptionMode fills _EncryptionModes. Application streams default to DTLS
			// only; the other types use both DTLS and SDES.
			EncryptionMode = EncryptionMode.Aes128Strong;
			if (type == StreamType.Application) {
				UseSdes = false;
			} else {
				UseSdes = true;
			}
			UseDtls = true;
			Disabled = false;
		}

		internal virtual void Close() {
			// Transports are detached first, so the null LocalDtlsParameters set below is not
			// pushed into their DTLS transports.
			CoreTransportRtcp = null;
			CoreTransportRtp = null;
			LocalIceParameters = null;
			LocalDtlsParameters = null;
		}

		/// <summary>
		/// Remote parameters are copied as well. Only the LocalDtlsParameters assignment pushes
		/// into transports.
		/// </summary>
		internal void CopyLocalParameters(Stream otherStream) {
			LocalIceParameters = otherStream.LocalIceParameters;
			LocalDtlsParameters = otherStream.LocalDtlsParameters;
			RemoteIceParameters = otherStream.RemoteIceParameters;
			RemoteDtlsParameters = otherStream.RemoteDtlsParameters;
		}

		/// <summary>
		/// Both parameter sets are pushed into each unbundled transport, skipping null transports,
		/// gatherers or DTLS transports.
		/// </summary>
		internal void AssignLocalParametersToCoreTransports() {
			if (!Bundled) {
				var coreTransports = new CoreTransport[] {
					CoreTransportRtp,
					CoreTransportRtcp
				};

				foreach (var t in coreTransports) {
					if (t != null) {
						var gatherer = t.Gatherer;
						var transport = t.DtlsTransport;

						if (gatherer != null) {
							gatherer.LocalParameters = LocalIceParameters;
						}
						if (transport != null) {
							transport.LocalParameters = LocalDtlsParameters;
						}
					}
				}
			}
		}

		internal void UpdateProperties(bool isRenegotiation, bool isOffer, bool isLocal) {
			var mediaDescriptionManager = (MediaDescriptionManager)MediaDescriptionManager;

			if (!isRenegotiation) {
				var connAlreadyBundled = mediaDescriptionManager.Bundled;
				// && binds tighter than ||, so this reads as MaxBundle OR (MaxCompatibility AND
				// NOT a local offer). With an already-bundled connection under MaxCompatibility, a
				// local offer stays unbundled, while a remote offer or a local answer bundles. If
				// Bundled was already true and this yields false, the Bundled setter throws.
				Bundled = connAlreadyBundled && (BundlePolicy == BundlePolicy.MaxBundle || BundlePolicy == BundlePolicy.MaxCompatibility && (!isOffer || !isLocal));
				if (!Bundled) {
					UseDtls = mediaDescriptionManager.UseDtls;
					UseSdes = mediaDescriptionManager.UseSdes;
					// This must run after UseDtls/UseSdes. A Null mode calls DisableEncryption,
					// which sets both back to false.
					EncryptionMode = mediaDescriptionManager.EncryptionMode;
                    RemoteDtlsParameters = mediaDescriptionManager.RemoteDtlsParameters;
                    var rtpTransport = CoreTransportRtp;
                    var rtcpTransport = CoreTransportRtcp;
                    if (rtpTransport != null) {
                        rtpTransport.IceTransport.SingleRemoteCandidateForIceBypass = mediaDescriptionManager.PrimaryRemoteCandidateFromMLine;
                    }

                    if (rtcpTransport != null) {
                        var secondaryCandidate = mediaDescriptionManager.SecondaryRemoteCandidateFromMLine;
                        if (secondaryCandidate != null) {
                            // A secondary candidate with no address takes the primary candidate's
                            // address. This changes the candidate object returned by the manager.
                            if (String.IsNullOrEmpty(secondaryCandidate.IPAddress)) {
                                var primaryCandidate = mediaDescriptionManager.PrimaryRemoteCandidateFromMLine;
                                if (primaryCandidate != null) {
                                    secondaryCandidate.IPAddress = primaryCandidate.IPAddress;
                                }
                            }

                            rtcpTransport.IceTransport.SingleRemoteCandidateForIceBypass = mediaDescriptionManager.SecondaryRemoteCandidateFromMLine;
                        }
                    }
                    IceRole = mediaDescriptionManager.IceRole;
					// This does not update the gatherers; call
					// AssignLocalParametersToCoreTransports for that.
					LocalIceParameters = mediaDescriptionManager.LocalIceParameters;
					RemoteIceParameters = mediaDescriptionManager.RemoteIceParameters;
					EnableIceForInternalTransports(mediaDescriptionManager.EnableIceForInternalTransports);
                    MediaStreamIdentification = mediaDescriptionManager.MediaStreamIdentifier;
                }
			}

			// Only renegotiation offers replay cached settings. The base ProcessCachedSettings
			// does nothing.
			if (isRenegotiation) {
				if (isOffer) {
					ProcessCachedSettings();
				}
			}
		}

        internal void PopulateProperties(MediaDescriptionRequirements requirements) {
            requirements.StreamId = Id;
            requirements.StreamType = Type;
            var coreTransport = CoreTransportRtp;
            // useIce stays false without an RTP transport or with ICE off, and IcePolicy is then
            // left untouched.
            var useIce = false;
            if (coreTransport != null) {
                requirements.LikelyTransportAddress = ObtainLikelyTransportAddress(coreTransport);

                var iceTransport = coreTransport.IceTransport;
                if (iceTransport != null && iceTransport.UseIce) {
                    useIce = true;
                    requirements.IcePolicy = coreTransport.IceTransport.IcePolicy;
                }
            }

            requirements.UseIce = useIce;
            requirements.LocalIceParameters = LocalIceParameters;
            // This is a copy, so later candidate changes do not alter the requirements.
            requirements.IceCandidates = GetLocalCandidates();
            requirements.Disabled = Disabled;
            requirements.EncryptionPolicy = EncryptionPolicy;
            requirements.SdesPolicy = SdesPolicy;
            requirements.DtlsParameters = LocalDtlsParameters;
            requirements.UseDtls = UseDtls;
            requirements.UseSdes = UseSdes;
            requirements.EncryptionModes = EncryptionModes;
            requirements.BundlePolicy = BundlePolicy;
            requirements.MediaStreamIdentifier = MediaStreamIdentification;
		}

		internal TransportAddress ObtainLikelyTransportAddress(CoreTransport coreTransport) {
			var gatherer = coreTransport != null ? coreTransport.Gatherer : null;
			// These placeholder values are returned when there is no gatherer or default local
			// candidate.
			var ipAddress = "0.0.0.0";
			var port = 9;
			if (gatherer != null) {
				var defaultCandidate = gatherer.DefaultLocalCandidate;
				if (defaultCandidate != null) {
					ipAddress = defaultCandidate.IPAddress;
					port = defaultCandidate.Port;
				}
			}
			return new TransportAddress(ipAddress, port);
		}

		private void EnableIceForInternalTransports(bool enable) {
			var rtpTransport = CoreTransportRtp;
			var rtcpTransport = CoreTransportRtcp;

			if (rtpTransport != null && rtpTransport.IceTransport != null) {
				rtpTransport.IceTransport.UseIce = enable;
			}

			if (rtcpTransport != null && rtcpTransport.IceTransport != null) {
				rtcpTransport.IceTransport.UseIce = enable;
			}
		}

		/// <summary>
		/// Raised when this stream changes its
		/// Disabled state.
		/// </summary>
		public event Action0 OnDisabledChange;

		public event Action1<object> OnDisabledChangeWithCaller;

		/// <summary>
		/// Determines the index of the MediaDescription corresponding to this Stream in the local Message in the Connection.
		/// </summary>
		public int Index { get; internal set; }

		/// <summary>
		/// Determines whether this Stream is bundled.
		/// </summary>
		internal bool Bundled {
			get { return _Bundled; }
			set {
				if (_Bundled != value) {
					_Bundled = value;
					ProcessBundledStateChanged(value);
				}
			}
		}

		/// <summary>
		/// Raises the <see cref="OnDisabledChange"/> event.
		/// </summary>
		protected void RaiseDisabledChange() {
			// Copying the delegate first keeps a concurrent unsubscribe from nulling it between
			// the check and the call. Exceptions here are not caught; they reach whoever set
			// Disabled.
			var handler = OnDisabledChange;
			if (handler != null) {
				handler();
			}
			var handler2 = OnDisabledChangeWithCaller;
			if (handler2 != null) {
				handler2(this);
			}
		}

		private bool _Disabled = false;
		private bool _Bundled;

		/// <summary>
		/// Determines whether this Stream will be disabled.
		/// </summary>
		public bool Disabled {
			get {
				return _Disabled;
			}
			set {
				// The event fires only on an actual change, so the constructor's Disabled = false
				// raises nothing.
				if (_Disabled != value) {
					_Disabled = value;
					RaiseDisabledChange();
				}
			}
		}

		/// <summary>
		/// Gets whether the direction of this Stream is unset or inactive.
		/// </summary>
		public bool Deactivated {
			get {
				var direction = Direction;
				return direction == StreamDirection.Unset || direction == StreamDirection.Inactive;
			}
			set {
				// Always throws, because the value is derived from Direction.
				throw new Exception("Streams cannot set Deactivated directly. Use SetLocal/RemoteDescription instead.");
			}
		}

		internal protected virtual void ProcessBundledStateChanged(bool bundled) {
			// Only the unbundled→bundled direction is handled. The Bundled setter calls this only
			// when the value actually changes.
			if (!bundled) {
				throw new Exception("Transitions from the stream bundled to non-bundled state are not supported.");
			}
			var coreTransportRtp = CoreTransportRtp;
			// BundleCoreTransport must be set whenever a transport is attached, because its Id is
			// read here. Replaced transports are kept in _RedundantCoreTransports. Because Bundled
			// is already true, the setter leaves the bundle transport's gatherer parameters alone.
			if (coreTransportRtp != null && coreTransportRtp.Id != BundleCoreTransport.Id) {
				_RedundantCoreTransports.Add(CoreTransportRtp);
				CoreTransportRtp = BundleCoreTransport;
			}
			var coreTransportRtcp = CoreTransportRtcp;
			if (coreTransportRtcp != null && coreTransportRtcp.Id != BundleCoreTransport.Id) {
				_RedundantCoreTransports.Add(CoreTransportRtcp);
				CoreTransportRtcp = BundleCoreTransport;
			}
		}

		internal protected virtual void ProcessCachedSettings() {
		}
	}

	/// <summary>
	/// Represents a base Stream class.
	/// <p>To receive notifications for direction changes, you should add an
	/// event listener to the the event <see cref="OnDirectionChange"/>.</p>
	/// </summary>
	public abstract class StreamBase : Dynamic, IStream {
		/// <summary>
		/// The synchronization source of a stateless (not yet bound) stream.
		/// </summary>
		public static long StatelessSynchronizationSource { get { return -1; } }

		/// <summary>
		/// Logging context.
		/// </summary>
		private LogContext _logContext;

		protected internal LogContext LogContext {
			get {
				if (_logContext == null) {
					_logContext = new LogContext();
					// The log context is created lazily, on first use.
					_logContext.StreamId = Id;
				}
				return _logContext;
			}
		}

		/// <summary>
		/// Sets the new log context.
		/// </summary>
		/// <param name="context">
		/// Log context.
		/// </param>
		internal void UpdateLogContext(LogContext context) {
			if (context != null) {
				_logContext = context.Clone();
			} else {
				_logContext = new LogContext();
			}
			// StreamId is always overwritten with this stream's Id, even when a context was
			// supplied.
			_logContext.StreamId = Id;
		}

		/// <summary>
		/// Propagates the log context to any nested objects.
		/// </summary>
		/// <param name="context">
		/// Log context.
		/// </param>
		internal virtual void PropagateLogContext(LogContext context) {
		}

		/// <summary>
		/// Generates an Id for this Stream.
		/// </summary>
		private string _Id = Utility.GenerateId();

		/// <summary>
		/// Gets the Id for this Stream.
		/// </summary>
		/// <value>
		/// A String representing the generated Id.
		/// </value>
		public string Id {
			get { return _Id; }
		}

		/// <summary>
		/// Gets or sets the application-provided identifier, which ties this Stream to an application-provided
		/// data structure.
		/// </summary>
		public string ExternalId { get; set; }

        /// <summary>
        /// Gets the media stream identification of this Stream's SDP media description.
        /// </summary>
		public string MediaDescriptionId {
			get { return MediaStreamIdentification; }
		}

		/// <summary>
		/// Holds the state machine for this stream.
		/// </summary>
		private StreamStateMachine _StateMachine;


		/// <summary>
		/// Gets the ID of the connection this stream belongs to.
		/// </summary>
		public string ConnectionId { get; internal set; }

        /// <summary>
        /// Stream category (audio/video/data).
        /// </summary>
        public StreamType Type { get; private set; }

		internal bool IsCapableOfSending {
			get {
				return DirectionCapabilities == StreamDirection.SendOnly || DirectionCapabilities == StreamDirection.SendReceive;
			}
		}

		internal bool IsCapableOfReceiving {
			get {
				return DirectionCapabilities == StreamDirection.ReceiveOnly || DirectionCapabilities == StreamDirection.SendReceive;
			}
		}

        /// <summary>
        /// This can be used by the application to associate any supplementary data to the object.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Gets or sets whether WSS should be used for media.
        /// </summary>
        public bool UseWssForMedia { get; set; }
        #region Direction change handling

        /// <summary>
        /// Event triggered by Direction change.
        /// </summary>
        public event Action0 OnDirectionChange;

        /// <summary>
        /// Raises the <see cref="OnDirectionChange"/> event.
        /// </summary>
        internal void RaiseDirectionChange() {
            var handler = OnDirectionChange;
            if (handler != null) {
                // Exceptions from application handlers are logged and not rethrown.
                try {
                    handler();
                } catch (Exception ex) {
                    Log.Error(LogContext,
                        $"Exception occurred while raising direction change to the application code for stream {Id}.",
                        ex);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the local direction includes sending.
        /// </summary>
        public bool LocalSend
		{
			get
			{
				var direction = LocalDirection;
				return direction == StreamDirection.SendReceive || direction == StreamDirection.SendOnly;
			}
			// SendReceive with false becomes ReceiveOnly. Inactive or Unset becomes SendOnly for
			// true and Inactive for false. ReceiveOnly with true becomes SendReceive. SendOnly
			// with false becomes Inactive. Every other case leaves the direction unchanged.
			set
			{
				var direction = LocalDirection;
				if (direction == StreamDirection.SendReceive)
				{
					if (!value)
					{
						LocalDirection = StreamDirection.ReceiveOnly;
					}
				}
				else
				{
					if (direction == StreamDirection.Inactive || direction == StreamDirection.Unset)
					{
						if (value)
						{
							LocalDirection = StreamDirection.SendOnly;
						} else
						{
							LocalDirection = StreamDirection.Inactive;
						}
					}
					else
					{
						if (direction == StreamDirection.ReceiveOnly)
						{
							if (value)
							{
								LocalDirection = StreamDirection.SendReceive;
							}
						}
						else
						{
							if (direction == StreamDirection.SendOnly && !value)
							{
								LocalDirection = StreamDirection.Inactive;
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Gets or sets whether the local direction includes receiving.
        /// </summary>
        public bool LocalReceive
		{
			get
			{
				var direction = LocalDirection;
				return direction == StreamDirection.SendReceive || direction == StreamDirection.ReceiveOnly;
			}
			// SendReceive with false becomes SendOnly. Inactive or Unset becomes ReceiveOnly for
			// true and Inactive for false. SendOnly with true becomes SendReceive. ReceiveOnly
			// with false becomes Inactive. Every other case leaves the direction unchanged.
			set
			{
				var direction = LocalDirection;
				if (direction == StreamDirection.SendReceive)
				{
					if (!value)
					{
						LocalDirection = StreamDirection.SendOnly;
					}
				}
				else
				{
					if (direction == StreamDirection.Inactive || direction == StreamDirection.Unset)
					{
						if (value)
						{
							LocalDirection = StreamDirection.ReceiveOnly;
						}
						else
						{
							LocalDirection = StreamDirection.Inactive;
						}
					}
					else
					{
						if (direction == StreamDirection.SendOnly)
						{
							if (value)
							{
								LocalDirection = StreamDirection.SendReceive;
							}
						}
						else
						{
							if (direction == StreamDirection.ReceiveOnly && !value)
							{
								LocalDirection = StreamDirection.Inactive;
							}
						}
					}
				}
			}
		}

        /// <summary>
        /// Gets whether the remote direction includes sending.
        /// </summary>
        public bool RemoteSend {
            get {
                var direction = RemoteDirection;
                return direction == StreamDirection.SendReceive || direction == StreamDirection.SendOnly;
            }
        }

		/// <summary>
		/// Gets whether the remote direction includes receiving.
		/// </summary>
		public bool RemoteReceive {
			get {
				var direction = RemoteDirection;
				return direction == StreamDirection.SendReceive || direction == StreamDirection.ReceiveOnly;
			}
		}

		#region Direction and modifiers constraints implementation

		internal abstract StreamDirection DirectionCapabilities { get; }
		public abstract StreamDirection Direction { get; }
		public abstract StreamDirection LocalDirection { get; set; }
		public abstract StreamDirection RemoteDirection { get; internal set; }

		public abstract Error ChangeDirection(StreamDirection newDirection);

		public abstract string Label { get; }

		internal abstract Error ProcessSdpMediaDescription(Sdp.Message sdpMessage, Sdp.MediaDescription sdpMediaDescription, int index, bool isLocalDescription, bool isOffer, bool isRenegotiation);

		public abstract TransportInfo TransportInfo { get; }

		internal abstract MediaDescriptionManagerBase MediaDescriptionManager { get; }

		#endregion

		#endregion

		#region State handling

		/// <summary>
		/// Event triggered by state change.
		/// </summary>
		public event Action0 OnStateChange;

		/// <summary>
		/// Raises the <see cref="OnStateChange"/> event.
		/// </summary>
		private void RaiseStateChange() {
			var handler = OnStateChange;
			if (handler != null) {
				try {
					handler();
				} catch (Exception ex) {
					Log
					   .Error(LogContext,
						   $"Exception occurred while raising state change to the application code for stream {Id}.",
						   ex);
				}
			}
		}

        /// <summary>
        /// Holds the object used to lock access to the stream state.
        /// </summary>
		private object _StateLock = new object();

		internal object StateLock
        {
			get {
				return _StateLock;
			}
			// SetState reads this property on each call, so a replacement lock applies from the
			// next call.
			set {
				if (_StateLock != value) {
					_StateLock = value;
					ProcessStateLockChange();
				}
			}
		}

		protected virtual void ProcessStateLockChange() {
		}

		/// <summary>
		/// If the stream is about to end.
		/// </summary>
		/// <value>
		/// true If current state is <c>Closing</c> or <c>Failing</c>
		/// </value>
		public bool IsTerminating {
			get { return State == StreamState.Closing || State == StreamState.Failing; }
		}

		/// <summary>
		/// If the stream is terminated.
		/// </summary>
		/// <value>
		/// true If current state is <c>Closed</c> or <c>Failed</c>
		/// </value>
		public bool IsTerminated {
			get { return State == StreamState.Closed || State == StreamState.Failed; }
		}

		/// <summary>
		/// If the stream is terminating or terminated.
		/// </summary>
		/// <value>
		/// true If stream <code>isTerminating</code> or <code>isTerminated</code>
		/// </value>
		public bool IsTerminatingOrTerminated {
			get { return IsTerminating || IsTerminated; }
		}
		
		/// <summary>
		/// Logs that the transition to the target state is not possible.
		/// </summary>
		/// <param name="state">Target state</param>
		private void LogInvalidStateTransition(StreamState state) {
            Log.Debug(LogContext, $"Stream {Id} state for connection {ConnectionId} is currently {State.ToString().ToLower()}. Cannot transition to {state.ToString().ToLower()} state.");
		}

        /// <summary>
        /// Gets the stream associated state.
        /// </summary>
        public StreamState State
        {
			get
            {
				return _StateMachine.State;
			}
		}

		/// <summary>
		/// Sets a state in the state machine and informs the application.
		/// </summary>
		/// <param name="state">Target state</param>
		internal bool SetState(StreamState state)
		{
			lock (StateLock)
			{
				if (!_StateMachine.Transition(state))
				{
					// A repeat of the current state, or Closing when already Closed or Failed,
					// fails quietly. Any other rejected transition is logged at debug.
					if (state == State || (state == StreamState.Closing && (State == StreamState.Closed || State == StreamState.Failed))) {
						return false;
					}
					LogInvalidStateTransition(state);
					return false;
				}
				// State is read after the transition, so this is the new state. Re-entering
				// Connected overwrites the timestamp.
				if (State == StreamState.Connected)
				{
					ConnectedTimestamp = ManagedStopwatch.GetTimestamp();
				}
				if (Log.IsInfoEnabled) {
					if (State == StreamState.Connected) {
						Log.Info(
							LogContext,
							$"{Type.ToString()} stream {Id} for connection {ConnectionId} took {_StateMachine.LastStateMillis.ToString()}ms to connect (connectivity checks and secure key exchange).");
					}

					Log
					   .Info(LogContext,
						   $"Setting {Type.ToString().ToLower()} stream {Id} state for connection {ConnectionId} to {State.ToString().ToLower()}.");
				}
				// Emit state change on the stream
				RaiseStateChange();
				// Process new state
				ProcessStateChange();
			}
			return true;
		}

		protected long ConnectedTimestamp { get; private set; }
		/// <summary>
		/// Processes state transitions.
		/// </summary>
		protected virtual void ProcessStateChange() {
		}

		#endregion

		/// <summary>
		/// Creates a new Stream.
		/// </summary>
		/// <param name="type">Stream category (audio/video/data).</param>
		public StreamBase(StreamType type) {
			Type = type;
			// -1 means the stream has never reached Connected. The value comes from GetTimestamp,
			// not GetTimestampMillis.
			ConnectedTimestamp = -1;
			// The state machine is created here, before anything can read State.
			_StateMachine = new StreamStateMachine();
		}

        private string _MediaStreamIdentification;

        internal string MediaStreamIdentification {
            get {
                return _MediaStreamIdentification;
            }
            set {
                // The hook runs only on an actual change. It gets the previous value, which is
                // null on the first assignment.
                if (_MediaStreamIdentification != value) {
                    var oldValue = _MediaStreamIdentification;
                    _MediaStreamIdentification = value;
                    ProcessUpdateToMediaStreamIdentification(oldValue);
                }
            }
        }

        protected internal virtual void ProcessUpdateToMediaStreamIdentification(string oldValue) {
        }

        internal bool LocalCouldBenefitFromTrasnportCC { get; set; }
        internal virtual void RemoveSupportForTransportCCInDescription() {
        }

        /// <summary>
        /// Gets a <code>String</code> representation of this stream.
        /// </summary>
        /// <returns>A <code>String</code> representation of this stream.</returns>
        public override String ToString() {
            return Label;
        }
	}
}
