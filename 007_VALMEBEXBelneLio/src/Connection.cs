/*
 * Drives one peer connection through its whole life. It builds a gatherer, ICE, DTLS and bundle
 * transport per stream, or one shared set under MaxBundle. It runs offer/answer through the
 * session description manager and moves from Initializing through Connecting to Connected once
 * every remaining transport is secured. Transport events arrive through handlers wired in
 * AttachCoreTransport and CreateDataTransports; each handler takes ConnectionLock and ignores
 * transports already removed from _CoreTransports. Without trickle ICE, offers and answers wait in
 * _PendingDescribeActions until gathering ends. With WebSocket media, offer/answer is refused, a
 * WssWebSocketConnection carries the media, and closing or failing runs Teardown at most once.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A peer connection: offer/answer through the session description manager, then the ICE, DTLS and SCTP
	/// transports of its audio, video and data streams (or media over a WebSocket media server when asked to).
	/// The media streams run their RTP engines over these transports once the connection is connected.
	/// </summary>
	public class Connection : ConnectionBase<Connection, Stream, AudioStream, VideoStream, DataStream, DataChannel>
	{
		private static readonly ILog _log = Log.GetLogger(typeof(Connection));

		/// <summary>
		/// Guards _DefaultLocalDtlsCertificates, which every connection shares, so two connections
		/// reading the default at once do not both generate a certificate.
		/// </summary>
		private static readonly object _DefaultCertificatesLock = new object();
		private static DtlsCertificate[] _DefaultLocalDtlsCertificates;

		/// <summary>
		/// SCTP settings for every data stream's association: 1024 outbound and 1024 inbound
		/// streams and a receiver window of 128 * 1024 = 131072. They are passed unchanged to each
		/// Sctp.Transport in CreateDataTransports.
		/// </summary>
		private const int _SctpOutboundStreams = 1024;
		private const int _SctpInboundStreams = 1024;
		private const long _SctpReceiverWindow = 128 * 1024;

		#region Fields

		/// <summary>
		/// Holds all streams in the order added, plus one list per kind; AddStream keeps the lists
		/// in step, and the Streams properties return array copies.
		/// </summary>
		private readonly List<Stream> _Streams = new List<Stream>();
		private readonly List<AudioStream> _AudioStreams = new List<AudioStream>();
		private readonly List<VideoStream> _VideoStreams = new List<VideoStream>();
		private readonly List<DataStream> _DataStreams = new List<DataStream>();

		private SessionDescriptionManager _SessionDescriptionManager;

		private readonly bool _UseWebSocketsForMedia;
		private WssWebSocketConnection _WssConnection;

		/// <summary>
		/// Created and started in Initialize and stopped last in Teardown. Every gatherer, ICE and
		/// SCTP transport is built on it, so it must exist before CreateTransports runs.
		/// </summary>
		private SchedulerMulti _Scheduler;
		/// <summary>
		/// _CoreTransports holds the transports still in use, and _SecuredCoreTransports those past
		/// ICE and, where used, DTLS. StopCoreTransport removes a transport from both lists, and
		/// the handlers check membership so that events from a stopped transport are ignored.
		/// </summary>
		private readonly List<CoreTransport> _CoreTransports = new List<CoreTransport>();
		private readonly List<CoreTransport> _SecuredCoreTransports = new List<CoreTransport>();

		/// <summary>
		/// Local candidates gathered under trickle ICE before the connection reaches Connecting;
		/// DoSendCachedLocalCandidates drains them.
		/// </summary>
		private readonly List<Candidate> _CachedLocalCandidates = new List<Candidate>();
		/// <summary>
		/// Describe actions waiting for gathering to finish, kept with their promises so that
		/// Teardown can reject them; UpdateGatheringState runs the actions and clears both lists.
		/// </summary>
		private readonly List<Action0> _PendingDescribeActions = new List<Action0>();
		private readonly List<Promise<SessionDescription>> _PendingDescribePromises = new List<Promise<SessionDescription>>();

		/// <summary>
		/// _Initialized, _TransportsStarted and _TornDown make Initialize, StartTransports and
		/// Teardown each run once. _PeerClosed is set when the peer ends DTLS, so that later ICE
		/// changes do not fail the connection.
		/// </summary>
		private bool _Initialized;
		private bool _TransportsStarted;
		private bool _TornDown;
		private bool _PeerClosed;
		/// <summary>
		/// Set by the first description applied while signalling is New. It picks the ICE role: the
		/// offerer is Controlling and the answerer is Controlled.
		/// </summary>
		private bool _IsOfferer;
		private long _IceTieBreaker;

		/// <summary>
		/// Non-null only while a disconnect countdown runs; see StartDisconnectedTimer.
		/// </summary>
		private TimeoutTimer _DisconnectedTimer;

		private IceConnectionState _IceConnectionState = IceConnectionState.New;
		private IceGatheringState _GatheringState = IceGatheringState.New;

		private DtlsCertificate[] _LocalDtlsCertificates;

		/// <summary>
		/// -1 means no simulated round-trip time is applied.
		/// </summary>
		private int _TestRoundTripTime = -1;
		private Function1<DataBuffer, DataBuffer> _TestReceivedRtpBuffer;
		private Function1<DataBuffer, DataBuffer> _TestSendingRtpBuffer;

		#endregion

		/// <summary>
		/// Creates a connection for the given streams.
		/// </summary>
		/// <param name="sharedLock">The lock shared with the owner of the connection.</param>
		/// <param name="connectionId">The connection ID (null to generate one).</param>
		/// <param name="streams">The audio, video and data streams.</param>
		/// <param name="useWebSocketsForMedia">Whether media goes over a WebSocket media server instead of WebRTC.</param>
		public Connection(object sharedLock, string connectionId, Stream[] streams, bool useWebSocketsForMedia)
			: base(sharedLock ?? new object(), connectionId)
		{
			// The base call above substitutes a new private lock when sharedLock is null. With the
			// default Required multiplex policy, CreateTransports builds no separate RTCP
			// transport unless the policy is changed before Initialize.
			_UseWebSocketsForMedia = useWebSocketsForMedia;
			MediaProtocol = useWebSocketsForMedia ? MediaProtocol.WebSockets : MediaProtocol.WebRTC;
			DiagnosticsConfig = new Diagnostics.Config.DiagnosticsConfig();

			MultiplexPolicy = MultiplexPolicy.Required;
			IcePolicy = IcePolicy.Negotiated;
			// ICE timing defaults: 1000 ms keep-alives, a 10000 ms STUN timeout with 7 binding and
			// 3 TURN allocate requests, and a 10000 ms TCP connect timeout.
			KeepAliveInterval = 1000;
			StunRequestTimeout = 10000;
			StunBindingRequestLimit = 7;
			TurnAllocateRequestLimit = 3;
			TcpConnectTimeout = 10000;

			// The DTLS server accepts versions 1.0 through 1.2, while the client uses 1.2. ECDHE
			// suites are listed before the plain RSA ones.
			DtlsServerMinVersion = DtlsProtocolVersion.Dtls10;
			DtlsServerMaxVersion = DtlsProtocolVersion.Dtls12;
			DtlsClientVersion = DtlsProtocolVersion.Dtls12;
			DtlsCipherSuites = new DtlsCipherSuite[]
			{
				DtlsCipherSuite.EcdheEcdsaAes128GcmSha256,
				DtlsCipherSuite.EcdheEcdsaAes128CbcSha256,
				DtlsCipherSuite.EcdheEcdsaAes128Sha,
				DtlsCipherSuite.EcdheRsaAes128GcmSha256,
				DtlsCipherSuite.EcdheRsaAes128CbcSha256,
				DtlsCipherSuite.EcdheRsaAes128Sha,
				DtlsCipherSuite.RsaAes128GcmSha256,
				DtlsCipherSuite.RsaAes128CbcSha256,
				DtlsCipherSuite.RsaAes128Sha
			};

			_SessionDescriptionManager = new SessionDescriptionManager();

			// A null array and null entries are skipped, so a stream's first Index is its position
			// among the non-null streams.
			if (streams != null)
			{
				foreach (var stream in streams)
				{
					if (stream != null)
					{
						AddStream(stream);
					}
				}
			}
		}

		private void AddStream(Stream stream)
		{
			// The index starts as the stream's position in _Streams; UpdateStreamIndexes later
			// replaces it with the position of the stream's m-section in the local description.
			// The stream shares ConnectionLock, so its state changes are serialized with the
			// connection's.
			stream.Index = _Streams.Count;
			stream.ConnectionId = Id;
			stream.StateLock = ConnectionLock;
			stream.BundlePolicy = BundlePolicy;
			stream.UpdateLogContext(LogContext);

			_Streams.Add(stream);
			// Each stream is also filed by its type. Any type other than audio, video or
			// application throws.
			if (stream.Type == StreamType.Audio)
			{
				_AudioStreams.Add((AudioStream)stream);
			}
			else if (stream.Type == StreamType.Video)
			{
				_VideoStreams.Add((VideoStream)stream);
			}
			else if (stream.Type == StreamType.Application)
			{
				_DataStreams.Add((DataStream)stream);
			}
			else
			{
				throw new Exception(string.Format("Unsupported stream type {0}.", stream.Type.ToString()));
			}

			RegisterStreamWithSessionDescriptionManager(stream);
		}

		protected override Connection Instance => this;

		internal override SessionDescriptionManagerBase<Stream, AudioStream, VideoStream, DataStream, DataChannel> SessionDescriptionManager
		{
			get => _SessionDescriptionManager;
			set => _SessionDescriptionManager = (SessionDescriptionManager)value;
		}

		#region Streams

		public override Stream[] Streams => _Streams.ToArray();

		public override AudioStream[] AudioStreams => _AudioStreams.ToArray();

		public override VideoStream[] VideoStreams => _VideoStreams.ToArray();

		public override DataStream[] DataStreams => _DataStreams.ToArray();

		#endregion

		#region Configuration

		/// <summary>
		/// Gets the diagnostics configuration handed to the RTP engine.
		/// </summary>
		public Diagnostics.Config.DiagnosticsConfig DiagnosticsConfig { get; private set; }

		/// <summary>
		/// Gets or sets the RTCP multiplexing policy.
		/// </summary>
		public MultiplexPolicy MultiplexPolicy { get; set; }

		/// <summary>
		/// Gets or sets the ICE policy (whether connectivity checks are required, negotiated or disabled).
		/// </summary>
		public IcePolicy IcePolicy { get; set; }

		/// <summary>
		/// Gets or sets the ICE keep-alive interval, in milliseconds.
		/// </summary>
		public int KeepAliveInterval { get; set; }

		/// <summary>
		/// Gets or sets the local IP addresses to gather from (null for all).
		/// </summary>
		public string[] PrivateIPAddresses { get; set; }

		/// <summary>
		/// Gets or sets the single local IP address to gather from.
		/// </summary>
		public string PrivateIPAddress
		{
			get
			{
				// Only the first address is reported. Setting a single address replaces the whole
				// list, and setting null clears it.
				var addresses = PrivateIPAddresses;
				return addresses == null || addresses.Length == 0 ? null : addresses[0];
			}
			set => PrivateIPAddresses = value == null ? null : new string[] { value };
		}

		/// <summary>
		/// Gets or sets the local port range for ICE.
		/// </summary>
		public IcePortRange IcePortRange { get; set; }

		/// <summary>
		/// Gets or sets the address types (IPv4, IPv6) to gather.
		/// </summary>
		public AddressType[] IceAddressTypes { get; set; }

		/// <summary>
		/// Gets or sets the TCP connect timeout for TURN over TCP/TLS, in milliseconds.
		/// </summary>
		public int TcpConnectTimeout { get; set; }

		/// <summary>
		/// Gets or sets the number of TURN allocate requests to send before giving up.
		/// </summary>
		public int TurnAllocateRequestLimit { get; set; }

		/// <summary>
		/// Gets or sets the number of STUN binding requests to send before giving up.
		/// </summary>
		public int StunBindingRequestLimit { get; set; }

		/// <summary>
		/// Gets or sets the STUN request timeout, in milliseconds.
		/// </summary>
		public int StunRequestTimeout { get; set; }

		/// <summary>
		/// Gets or sets a function that creates the UDP sockets used by ICE.
		/// </summary>
		public Function1<DatagramSocketCreateArgs, DatagramSocket> CreateDatagramSocket { get; set; }

		/// <summary>
		/// Gets or sets a function that creates the TCP/TLS sockets used by ICE.
		/// </summary>
		public Function1<StreamSocketCreateArgs, StreamSocket> CreateStreamSocket { get; set; }

		/// <summary>
		/// Gets the local ICE role.
		/// </summary>
		public IceRole IceRole
		{
			get
			{
				// Once any ICE transport has left New, the role that transport reports is
				// returned. Before that, the role is derived from _IsOfferer.
				lock (ConnectionLock)
				{
					foreach (var coreTransport in _CoreTransports)
					{
						if (coreTransport.IceTransport != null && coreTransport.IceTransport.State != Ice.TransportState.New)
						{
							return coreTransport.IceTransport.Role;
						}
					}
				}
				return _IsOfferer ? IceRole.Controlling : IceRole.Controlled;
			}
		}

		/// <summary>
		/// Gets or sets the minimum DTLS version of the local DTLS server.
		/// </summary>
		public DtlsProtocolVersion DtlsServerMinVersion { get; set; }

		/// <summary>
		/// Gets or sets the maximum DTLS version of the local DTLS server.
		/// </summary>
		public DtlsProtocolVersion DtlsServerMaxVersion { get; set; }

		/// <summary>
		/// Gets or sets the DTLS version of the local DTLS client.
		/// </summary>
		public DtlsProtocolVersion DtlsClientVersion { get; set; }

		/// <summary>
		/// Gets or sets the DTLS cipher suites.
		/// </summary>
		public DtlsCipherSuite[] DtlsCipherSuites { get; set; }

		/// <summary>
		/// Gets or sets the DTLS certificate used by connections that have none of their own.
		/// </summary>
		public static DtlsCertificate DefaultLocalDtlsCertificate
		{
			get
			{
				var certificates = DefaultLocalDtlsCertificates;
				return certificates == null || certificates.Length == 0 ? null : certificates[0];
			}
			set => DefaultLocalDtlsCertificates = value == null ? null : new DtlsCertificate[] { value };
		}

		/// <summary>
		/// Gets or sets the DTLS certificates used by connections that have none of their own. A self-signed
		/// certificate is generated on first use.
		/// </summary>
		public static DtlsCertificate[] DefaultLocalDtlsCertificates
		{
			get
			{
				// Generated lazily under the static lock. Setting null or an empty array makes the
				// next read generate a fresh self-signed certificate.
				lock (_DefaultCertificatesLock)
				{
					if (_DefaultLocalDtlsCertificates == null || _DefaultLocalDtlsCertificates.Length == 0)
					{
						_DefaultLocalDtlsCertificates = new DtlsCertificate[] { GenerateDtlsCertificate() };
					}
					return _DefaultLocalDtlsCertificates;
				}
			}
			set
			{
				lock (_DefaultCertificatesLock)
				{
					_DefaultLocalDtlsCertificates = value;
				}
			}
		}

		private static DtlsCertificate GenerateDtlsCertificate()
		{
			// Creates a key of the default DTLS key type and a certificate for it. It is called
			// only from the default getter, while that getter holds its lock.
			var key = AsymmetricKey.CreateKey(DtlsCertificate.DefaultKeyType);
			return Certificate<DtlsCertificate, DtlsFingerprint>.GenerateCertificate<DtlsCertificate, DtlsFingerprint>(key, new DtlsCertificate());
		}

		/// <summary>
		/// Gets or sets the DTLS certificate of this connection.
		/// </summary>
		public DtlsCertificate LocalDtlsCertificate
		{
			get
			{
				var certificates = LocalDtlsCertificates;
				return certificates == null || certificates.Length == 0 ? null : certificates[0];
			}
			set => LocalDtlsCertificates = value == null ? null : new DtlsCertificate[] { value };
		}

		/// <summary>
		/// Gets or sets the DTLS certificates of this connection (the defaults when not set).
		/// </summary>
		public DtlsCertificate[] LocalDtlsCertificates
		{
			// Falls back to the shared defaults when this connection has none of its own, so
			// reading this property may generate the default certificate.
			get => _LocalDtlsCertificates ?? DefaultLocalDtlsCertificates;
			set => _LocalDtlsCertificates = value;
		}

		/// <summary>
		/// Gets or sets a simulated round-trip time for the RTP engine (-1 for none). For tests.
		/// </summary>
		public int TestRoundTripTime
		{
			get => _TestRoundTripTime;
			set
			{
				_TestRoundTripTime = value;
				ApplyTestSettings();
			}
		}

		/// <summary>
		/// Gets or sets a function applied to each received RTP buffer. For tests.
		/// </summary>
		public Function1<DataBuffer, DataBuffer> TestReceivedRtpBuffer
		{
			get => _TestReceivedRtpBuffer;
			set
			{
				_TestReceivedRtpBuffer = value;
				ApplyTestSettings();
			}
		}

		/// <summary>
		/// Gets or sets a function applied to each RTP buffer before it is sent. For tests.
		/// </summary>
		public Function1<DataBuffer, DataBuffer> TestSendingRtpBuffer
		{
			get => _TestSendingRtpBuffer;
			set
			{
				_TestSendingRtpBuffer = value;
				ApplyTestSettings();
			}
		}

		/// <summary>
		/// Hands the test settings to the RTP engines of the media streams (they exist while the streams are connected).
		/// </summary>
		private void ApplyTestSettings()
		{
			// Only audio and video streams are touched, and streams without an RTP transport yet
			// are skipped. ProcessStateChange calls this again on Connected, so values set early
			// still reach the engines.
			lock (ConnectionLock)
			{
				foreach (var audioStream in _AudioStreams)
				{
					var transport = audioStream.RtpTransport;
					if (transport != null)
					{
						transport.TestRoundTripTime = _TestRoundTripTime;
						transport.TestReceivedRtpBuffer = _TestReceivedRtpBuffer;
						transport.TestSendingRtpBuffer = _TestSendingRtpBuffer;
					}
				}
				foreach (var videoStream in _VideoStreams)
				{
					var transport = videoStream.RtpTransport;
					if (transport != null)
					{
						transport.TestRoundTripTime = _TestRoundTripTime;
						transport.TestReceivedRtpBuffer = _TestReceivedRtpBuffer;
						transport.TestSendingRtpBuffer = _TestSendingRtpBuffer;
					}
				}
			}
		}

		protected override void ProcessStateChange()
		{
			// the media streams start their RTP engines when they connect
			base.ProcessStateChange();
			// The test settings are reapplied after the base has handled Connected.
			if (State == ConnectionState.Connected)
			{
				ApplyTestSettings();
			}
		}

		protected internal override void UpdateBundlePolicy(BundlePolicy policy)
		{
			// Pushes the policy to each stream. Transports already built by CreateTransports keep
			// the shape they were created with.
			foreach (var stream in _Streams)
			{
				stream.BundlePolicy = policy;
			}
		}

		#endregion

		#region ICE state

		public override IceConnectionState IceConnectionState
		{
			get => _IceConnectionState;
			protected set
			{
				// The event is raised only on an actual change, so repeated recalculation in
				// UpdateIceConnectionState with the same result stays silent.
				if (_IceConnectionState != value)
				{
					_IceConnectionState = value;
					RaiseIceConnectionStateChange(this);
				}
			}
		}

		public override IceGatheringState GatheringState
		{
			get => _GatheringState;
			protected set
			{
				if (_GatheringState != value)
				{
					_GatheringState = value;
					RaiseGatheringStateChange(this);
				}
			}
		}

		#endregion

		#region State

		internal override bool SetState(ConnectionState state, Error error)
		{
			// Teardown runs only when the base accepted the move into Closing or Failing, so a
			// rejected or repeated transition does not tear down again.
			var result = base.SetState(state, error);
			if (result && (state == ConnectionState.Closing || state == ConnectionState.Failing))
			{
				Teardown();
			}
			return result;
		}

		private void Fail(Error error)
		{
			// Failed is set only after Failing was accepted, and by then Teardown has already run
			// through SetState.
			if (SetState(ConnectionState.Failing, error))
			{
				SetState(ConnectionState.Failed, null);
			}
		}

		/// <summary>
		/// Closes the connection: stops its transports and streams.
		/// </summary>
		/// <returns>true if the connection started closing, false if it was already closing or closed.</returns>
		public override bool Close()
		{
			// Teardown runs through the Closing transition, and the connection then settles in
			// Closed.
			if (!SetState(ConnectionState.Closing))
			{
				return false;
			}
			SetState(ConnectionState.Closed);
			return true;
		}

		private void Teardown()
		{
			lock (ConnectionLock)
			{
				// Both Closing and Failing lead here, so this flag keeps the teardown to a single
				// run.
				if (_TornDown)
				{
					return;
				}
				_TornDown = true;

				StopDisconnectedTimer();
				// Queued describe actions are dropped and their promises rejected, so callers
				// waiting on an offer or answer that needed full gathering do not wait forever.
				_PendingDescribeActions.Clear();
				foreach (var promise in _PendingDescribePromises)
				{
					promise.Reject(new Exception(string.Format("Connection {0} closed before its description was ready.", Id)));
				}
				_PendingDescribePromises.Clear();
				_CachedLocalCandidates.Clear();

				// Each stop below is wrapped on its own, so one component that throws does not
				// keep the others from stopping; errors are only logged.
				var wssConnection = _WssConnection;
				if (wssConnection != null)
				{
					try
					{
						wssConnection.Close();
					}
					catch (Exception ex)
					{
						_log.Error(LogContext, string.Format("Could not close the WebSocket media connection of connection {0}.", Id), ex);
					}
				}

				// The reliable channel layer stops before the SCTP association beneath it. SCTP is
				// stopped only if it ever left New.
				foreach (var dataStream in _DataStreams)
				{
					try
					{
						var reliableTransport = dataStream.ReliableDataTransport;
						if (reliableTransport != null)
						{
							reliableTransport.Stop();
						}
						var sctpTransport = dataStream.SctpTransport;
						if (sctpTransport != null && sctpTransport.State != Sctp.TransportState.New)
						{
							sctpTransport.Stop();
						}
					}
					catch (Exception ex)
					{
						_log.Error(LogContext, string.Format("Could not stop the data transports of stream {0} for connection {1}.", dataStream.Id, Id), ex);
					}
				}

				// Iterates a copy because StopCoreTransport removes the transport from
				// _CoreTransports.
				foreach (var coreTransport in _CoreTransports.ToArray())
				{
					StopCoreTransport(coreTransport);
				}

				foreach (var stream in _Streams)
				{
					try
					{
						stream.Close();
					}
					catch (Exception ex)
					{
						_log.Error(LogContext, string.Format("Could not close stream {0} for connection {1}.", stream.Id, Id), ex);
					}
				}

				// ICE states are set to Closed only when ICE was actually set up, that is, after
				// Initialize and not for WebSocket media.
				if (_Initialized && !_UseWebSocketsForMedia)
				{
					IceConnectionState = IceConnectionState.Closed;
					GatheringState = IceGatheringState.Closed;
				}

				// The scheduler stops after every transport that runs on it.
				var scheduler = _Scheduler;
				if (scheduler != null)
				{
					scheduler.Stop();
				}
			}
		}

		#endregion

		#region Initialization

		private SessionDescriptionRequirements CreateRequirements()
		{
			return new SessionDescriptionRequirements(TieBreaker, TrickleIcePolicy, MultiplexPolicy, BundlePolicy);
		}

		/// <summary>
		/// Moves to the initializing state: creates the transports of each stream and starts gathering candidates.
		/// </summary>
		private void Initialize()
		{
			// Runs at most once. Every offer/answer entry point calls it, so whichever call comes
			// first builds the transports.
			if (_Initialized)
			{
				return;
			}
			if (_UseWebSocketsForMedia)
			{
				// WebSocket media never builds ICE transports, so any offer/answer call fails
				// here.
				throw new Exception(string.Format("Connection {0} streams its media over WebSockets: offer/answer is not used.", Id));
			}
			_Initialized = true;

			SetState(ConnectionState.Initializing);

			// The scheduler must be started before CreateTransports, which hands it to each
			// transport.
			_Scheduler = new SchedulerMulti();
			_Scheduler.Start();
			// Masking with long.MaxValue clears the sign bit, so the tie-breaker is never
			// negative. For example, a random -1 becomes long.MaxValue and -2 becomes
			// long.MaxValue - 1.
			_IceTieBreaker = LockedRandomizer.NextLong() & long.MaxValue;

			CreateTransports();

			// A gatherer that fails to start is only logged. UpdateGatheringState then settles the
			// state, and it becomes Complete if every gatherer has already finished.
			GatheringState = IceGatheringState.Gathering;
			foreach (var coreTransport in _CoreTransports.ToArray())
			{
				if (!coreTransport.Gatherer.Start())
				{
					_log.Warn(LogContext, string.Format("Could not start an ICE gatherer for connection {0}.", Id));
				}
			}
			UpdateGatheringState();
		}

		private void CreateTransports()
		{
			// Stops early if no certificate is available, since each DTLS transport is built with
			// these certificates.
			var certificates = LocalDtlsCertificates;
			if (certificates == null || certificates.Length == 0)
			{
				throw new Exception("A DTLS certificate is required.");
			}

			CoreTransport sharedTransport = null;
			CoreTransport firstTransport = null;

			// Under MaxBundle, the first stream creates a transport and every later stream reuses
			// it with the same ICE parameters; under any other policy, each stream gets its own.
			// With audio, video and data, MaxBundle gives one core transport and other policies
			// give three. firstTransport is the first stream's transport and stays every stream's
			// bundle transport until ApplyBundling retargets them.
			foreach (var stream in _Streams)
			{
				CoreTransport rtpTransport;
				var created = false;
				if (BundlePolicy == BundlePolicy.MaxBundle && sharedTransport != null)
				{
					rtpTransport = sharedTransport;
					stream.LocalIceParameters = sharedTransport.Gatherer.LocalParameters;
				}
				else
				{
					// Each new transport gets fresh ICE parameters: the first eight characters of
					// one generated ID, and a second whole generated ID.
					var localIceParameters = new IceParameters(Utility.GenerateId().Substring(0, 8), Utility.GenerateId());
					rtpTransport = CreateCoreTransport(localIceParameters, certificates);
					stream.LocalIceParameters = localIceParameters;
					created = true;
					if (BundlePolicy == BundlePolicy.MaxBundle)
					{
						sharedTransport = rtpTransport;
					}
				}
				if (firstTransport == null)
				{
					firstTransport = rtpTransport;
				}

				stream.BundleCoreTransport = firstTransport;
				stream.CoreTransportRtp = rtpTransport;
				stream.LocalDtlsParameters = rtpTransport.DtlsTransport.LocalParameters;

				// A separate RTCP transport is built only for a newly created media transport, and
				// only when multiplexing is not Required and bundling is not MaxBundle.
				if (created && stream.Type != StreamType.Application && MultiplexPolicy != MultiplexPolicy.Required && BundlePolicy != BundlePolicy.MaxBundle)
				{
					var rtcpTransport = rtpTransport.CreateComplementaryCoreTransport(certificates, DtlsCipherSuites,
						DtlsServerMinVersion, DtlsServerMaxVersion, DtlsClientVersion, global::VALMEBEX.BelneLio.DtlsRole.Auto, LogContext);
					AttachCoreTransport(rtcpTransport);
					stream.CoreTransportRtcp = rtcpTransport;
				}

				// Data streams get SCTP on top of the RTP core transport assigned just above.
				if (stream.Type == StreamType.Application)
				{
					CreateDataTransports((DataStream)stream);
				}
			}
		}

		private CoreTransport CreateCoreTransport(IceParameters localIceParameters, DtlsCertificate[] certificates)
		{
			// The options capture the configuration as it stands at Initialize. Later property
			// changes do not reach transports already built.
			var options = new Ice.GatherOptions(IceGatherPolicy, IceServers, IcePortRange, IceAddressTypes)
			{
				PrivateIPAddresses = PrivateIPAddresses,
				StunRequestTimeout = StunRequestTimeout,
				StunBindingRequestLimit = StunBindingRequestLimit,
				TurnAllocateRequestLimit = TurnAllocateRequestLimit,
				TcpConnectTimeout = TcpConnectTimeout,
				CreateDatagramSocket = CreateDatagramSocket,
				CreateStreamSocket = CreateStreamSocket
			};

			var gatherer = new Ice.Gatherer(ConnectionLock, _Scheduler, options, localIceParameters);
			gatherer.UpdateLogContext(LogContext);

			var iceTransport = new Ice.Transport(ConnectionLock, Id, _Scheduler, new Ice.TransportOptions(Ice.KeepAlivePolicy.ActiveOnly, DeadStreamTimeout, KeepAliveInterval), LogContext);
			iceTransport.IcePolicy = IcePolicy;

			var dtlsTransport = new Dtls.Transport(ConnectionLock, Id, iceTransport, certificates, DtlsCipherSuites,
				DtlsServerMinVersion, DtlsServerMaxVersion, DtlsClientVersion, global::VALMEBEX.BelneLio.DtlsRole.Auto);
			dtlsTransport.UpdateLogContext(LogContext);

			var bundleTransport = new BundleTransport(iceTransport, dtlsTransport, null);
			bundleTransport.UpdateLogContext(LogContext);

			var coreTransport = new CoreTransport(ConnectionLock, Id, _Scheduler, gatherer, iceTransport, dtlsTransport, bundleTransport);
			// Attached before Initialize starts the gatherers, so no candidate or state event is
			// missed.
			AttachCoreTransport(coreTransport);
			return coreTransport;
		}

		private void AttachCoreTransport(CoreTransport coreTransport)
		{
			// Each handler closes over its core transport, so every event is routed with the
			// transport it came from.
			_CoreTransports.Add(coreTransport);

			coreTransport.Gatherer.OnLocalCandidate += (gatherer, candidate) => ProcessLocalCandidate(coreTransport, candidate);
			coreTransport.Gatherer.OnStateChange += (gatherer) => ProcessGathererStateChange();
			coreTransport.IceTransport.OnStateChange += (transport) => ProcessIceTransportStateChange(coreTransport);
			if (coreTransport.DtlsTransport != null)
			{
				coreTransport.DtlsTransport.OnStateChange += (transport) => ProcessDtlsTransportStateChange(coreTransport);
			}
		}

		private void StopCoreTransport(CoreTransport coreTransport)
		{
			// The transport is removed from both lists before it stops, so any event it raises
			// while stopping fails the membership checks in the handlers. Layers stop from the
			// bundle and DTLS down to ICE and the gatherer. An exception is logged and skips the
			// remaining stops for this transport.
			_CoreTransports.Remove(coreTransport);
			_SecuredCoreTransports.Remove(coreTransport);
			try
			{
				coreTransport.BundleTransport.Stop();
				if (coreTransport.DtlsTransport != null)
				{
					coreTransport.DtlsTransport.Stop();
				}
				coreTransport.IceTransport.Stop();
				coreTransport.Gatherer.Stop();
			}
			catch (Exception ex)
			{
				_log.Error(LogContext, string.Format("Could not stop a transport of connection {0}.", Id), ex);
			}
		}

		private void CreateDataTransports(DataStream stream)
		{
			var bundleTransport = stream.CoreTransportRtp.BundleTransport;
			var sctpTransport = new Sctp.Transport(ConnectionLock, _Scheduler, bundleTransport, bundleTransport,
				_SctpOutboundStreams, _SctpInboundStreams, _SctpReceiverWindow, LogContext, Timeout);

			// The reliable transport is built with the inner channels the stream already has.
			// Channels without an inner data channel are left out.
			var innerChannels = new List<Reliable.Channel>();
			foreach (var channel in stream.AllChannels)
			{
				if (channel.InnerDataChannel != null)
				{
					innerChannels.Add(channel.InnerDataChannel);
				}
			}

			stream.SctpTransport = sctpTransport;
			stream.ReliableDataTransport = new Reliable.Transport(ConnectionLock, sctpTransport, innerChannels.ToArray(), false);

			// SCTP state changes drive ProcessSctpTransportStateChange, which starts the reliable
			// layer or fails the connection.
			sctpTransport.OnStateChange += (transport) => ProcessSctpTransportStateChange(stream, transport);
		}

		#endregion

		#region Offer / answer

		protected override bool DoCreateOffer(Promise<SessionDescription> promise)
		{
			lock (ConnectionLock)
			{
				// An offer is refused while the connection is closing or closed, and while a
				// remote offer waits for an answer; refusal rejects the promise and returns false.
				if (IsTerminatingOrTerminated)
				{
					promise.Reject(new Exception(string.Format("Cannot create offer: connection is {0}.", State.ToString())));
					return false;
				}
				if (SignallingState == SignallingState.HaveRemoteOffer)
				{
					promise.Reject(new Exception("Cannot create an offer while a remote offer is pending; create an answer instead."));
					return false;
				}

				// Media stream identifications are assigned before the offer is built, and
				// building waits for gathering when trickle ICE is off.
				Initialize();
				_SessionDescriptionManager.SetMediaStreamIdentifications(AudioStreams, VideoStreams, DataStreams);

				WhenReadyToDescribe(promise, () =>
				{
					_SessionDescriptionManager.CreateOffer(CreateRequirements(), promise);
				});
			}
			return true;
		}

		protected override void DoCreateAnswer(Promise<SessionDescription> promise)
		{
			lock (ConnectionLock)
			{
				if (IsTerminatingOrTerminated)
				{
					promise.Reject(new Exception(string.Format("Cannot create answer: connection is {0}.", State.ToString())));
					return;
				}
				// An answer is valid only while a remote offer is pending.
				if (SignallingState != SignallingState.HaveRemoteOffer)
				{
					promise.Reject(new Exception("Cannot create an answer without a remote offer."));
					return;
				}

				Initialize();

				WhenReadyToDescribe(promise, () =>
				{
					_SessionDescriptionManager.CreateAnswer(CreateRequirements(), promise);
				});
			}
		}

		/// <summary>
		/// Runs the action now with trickle ICE, or once candidate gathering completes without it (so that
		/// the description carries the candidates).
		/// </summary>
		private void WhenReadyToDescribe(Promise<SessionDescription> promise, Action0 action)
		{
			if (UseTrickleIce || GatheringState != IceGatheringState.Gathering)
			{
				action();
			}
			else
			{
				// The promise is stored only so that Teardown can reject it; the queued action
				// resolves it itself once it runs.
				_PendingDescribeActions.Add(action);
				_PendingDescribePromises.Add(promise);
			}
		}

		protected override void DoSetLocalDescription(Promise<SessionDescription> promise, SessionDescription localDescription)
		{
			lock (ConnectionLock)
			{
				try
				{
					// A local offer is refused while a remote offer is pending, and the first
					// offer set from New makes this side the offerer. A local answer needs a
					// pending remote offer.
					if (localDescription.IsOffer)
					{
						if (SignallingState == SignallingState.HaveRemoteOffer)
						{
							throw new Exception("Cannot set a local offer while a remote offer is pending.");
						}
						if (SignallingState == SignallingState.New)
						{
							_IsOfferer = true;
						}
					}
					else if (SignallingState != SignallingState.HaveRemoteOffer)
					{
						throw new Exception("Cannot set a local answer without a remote offer.");
					}

					// Initialize runs even for a description made elsewhere, so the transports
					// exist before the description is processed.
					Initialize();

					var error = ProcessDescription(localDescription, true);
					if (error != null)
					{
						throw error.Exception ?? new Exception(error.GetDescription());
					}

					// SetDescription reports whether the transports can start now, and only then
					// does StartTransports run. Stream indexes follow the local m-section order.
					var ready = _SessionDescriptionManager.SetDescription(localDescription, true);
					UpdateStreamIndexes(localDescription);

					SignallingState = localDescription.IsOffer ? SignallingState.HaveLocalOffer : SignallingState.Stable;

					if (ready)
					{
						StartTransports();
					}

					promise.Resolve(localDescription);
				}
				catch (Exception ex)
				{
					// Any validation or processing error rejects the promise instead of reaching
					// the caller as an exception.
					promise.Reject(ex);
				}
			}
		}

		protected override void DoSetRemoteDescription(Promise<SessionDescription> promise, SessionDescription remoteDescription)
		{
			lock (ConnectionLock)
			{
				try
				{
					// A remote offer is refused while a local offer is pending, and one taken from
					// New makes this side the answerer.
					if (remoteDescription.IsOffer)
					{
						if (SignallingState == SignallingState.HaveLocalOffer)
						{
							throw new Exception("Cannot set a remote offer while a local offer is pending.");
						}
						if (SignallingState == SignallingState.New)
						{
							_IsOfferer = false;
						}

						Initialize();

						// Stream identifications are taken from the remote offer only on a first
						// negotiation, not on renegotiation.
						if (!remoteDescription.Renegotiation)
						{
							_SessionDescriptionManager.UpdateMediaStreamIdentifications(remoteDescription, AudioStreams, VideoStreams, DataStreams);
						}
					}
					else
					{
						if (SignallingState != SignallingState.HaveLocalOffer)
						{
							throw new Exception("Cannot set a remote answer without a local offer.");
						}
						// A remote answer is reconciled with the local offer's bundling first,
						// unless bundling is disabled.
						if (BundlePolicy != BundlePolicy.Disabled)
						{
							BundleDescriptionManager.ProcessRemoteAnswer(LocalDescription, remoteDescription, BundlePolicy, Streams);
						}
					}

					var error = ProcessDescription(remoteDescription, false);
					if (error != null)
					{
						throw error.Exception ?? new Exception(error.GetDescription());
					}

					var ready = _SessionDescriptionManager.SetDescription(remoteDescription, false);

					SignallingState = remoteDescription.IsOffer ? SignallingState.HaveRemoteOffer : SignallingState.Stable;

					if (ready)
					{
						StartTransports();
					}

					promise.Resolve(remoteDescription);
				}
				catch (Exception ex)
				{
					promise.Reject(ex);
				}
			}
		}

		public override SessionDescription LocalDescription => _SessionDescriptionManager.LocalDescription;

		public override SessionDescription RemoteDescription => _SessionDescriptionManager.RemoteDescription;

		/// <summary>
		/// Sets each stream's index to the position of its m-section in the local description.
		/// </summary>
		private void UpdateStreamIndexes(SessionDescription localDescription)
		{
			// For example, if the local description lists video and then audio, the video stream
			// gets index 0 and the audio stream index 1. M-sections without a matching mid leave
			// indexes unchanged.
			var message = localDescription.SdpMessage;
			if (message == null)
			{
				return;
			}
			var mediaDescriptions = message.MediaDescriptions;
			for (var i = 0; i < mediaDescriptions.Length; i++)
			{
				var stream = FindStreamByMid(GetMid(mediaDescriptions[i]));
				if (stream != null)
				{
					stream.Index = i;
				}
			}
		}

		private static string GetMid(Sdp.MediaDescription mediaDescription)
		{
			// Returns null when the m-section has no mid attribute, and FindStreamByMid treats
			// null as no match.
			var attribute = mediaDescription.GetMediaStreamIdentifierAttribute();
			return attribute == null ? null : attribute.IdentificationTag;
		}

		private Stream FindStreamByMid(string mid)
		{
			if (mid == null)
			{
				return null;
			}
			foreach (var stream in _Streams)
			{
				if (stream.MediaStreamIdentification == mid)
				{
					return stream;
				}
			}
			return null;
		}

		/// <summary>
		/// Finds the stream of the m-section at the given index of the remote (else the local) description.
		/// </summary>
		private Stream FindStreamBySdpMediaIndex(int sdpMediaIndex)
		{
			// The remote description is tried first. When no m-section at that index maps to a
			// stream by mid, the stream whose Index equals the value is used.
			var description = RemoteDescription ?? LocalDescription;
			if (description != null && description.SdpMessage != null)
			{
				var mediaDescriptions = description.SdpMessage.MediaDescriptions;
				if (sdpMediaIndex >= 0 && sdpMediaIndex < mediaDescriptions.Length)
				{
					var stream = FindStreamByMid(GetMid(mediaDescriptions[sdpMediaIndex]));
					if (stream != null)
					{
						return stream;
					}
				}
			}
			foreach (var stream in _Streams)
			{
				if (stream.Index == sdpMediaIndex)
				{
					return stream;
				}
			}
			return null;
		}

		#endregion

		#region Transports

		/// <summary>
		/// Starts connectivity checks once both descriptions are set, then moves to the connecting state.
		/// </summary>
		private void StartTransports()
		{
			// Runs once, and never after closing has begun.
			if (_TransportsStarted || IsTerminatingOrTerminated)
			{
				return;
			}
			_TransportsStarted = true;

			// Whichever description is the answer decides bundling; the flag tells the bundle
			// manager whether that answer is the local one.
			var answer = LocalDescription.IsOffer ? RemoteDescription : LocalDescription;
			ApplyBundling(answer, answer == LocalDescription);
			ApplyRtcpMultiplexing();

			// Every ICE transport gets the same role and tie-breaker. A transport that no stream
			// uses any more is stopped. One that fails to start fails the whole connection and
			// ends this method.
			var role = _IsOfferer ? IceRole.Controlling : IceRole.Controlled;
			foreach (var coreTransport in _CoreTransports.ToArray())
			{
				var owner = GetOwnerStream(coreTransport);
				if (owner == null)
				{
					StopCoreTransport(coreTransport);
					continue;
				}

				// The owner writes its local parameters to its transports before ICE starts, and
				// ICE starts with the owner's remote parameters.
				owner.AssignLocalParametersToCoreTransports();
				if (!coreTransport.IceTransport.Start(coreTransport.Gatherer, owner.RemoteIceParameters, role, _IceTieBreaker))
				{
					Fail(new Error(ErrorCode.IceStartError, new Exception(string.Format("Could not start ICE for stream {0} of connection {1}.", owner.Id, Id))));
					return;
				}
			}

			// Candidates carried inside the descriptions are added now that ICE runs; a candidate
			// that throws is logged and skipped.
			foreach (var remoteCandidate in _SessionDescriptionManager.RemoteCandidates)
			{
				try
				{
					AddRemoteCandidateToTransport(remoteCandidate);
				}
				catch (Exception ex)
				{
					_log.Warn(LogContext, string.Format("Could not add a remote candidate from the description of connection {0}.", Id), ex);
				}
			}

			UpdateIceConnectionState();
			SetState(ConnectionState.Connecting);
		}

		/// <summary>
		/// Retargets the streams of each bundle group to the transport of the group's tagged m-section and stops
		/// the transports that are no longer used.
		/// </summary>
		private void ApplyBundling(SessionDescription answer, bool isLocal)
		{
			if (BundlePolicy == BundlePolicy.Disabled || answer == null || answer.SdpMessage == null)
			{
				return;
			}
			var bundleGroups = answer.SdpMessage.BundleGroups;
			if (bundleGroups == null || bundleGroups.Length == 0)
			{
				return;
			}

			foreach (var bundleGroup in bundleGroups)
			{
				// The first mid of a group marks its tagged m-section, and every stream in the
				// group takes the tagged stream's RTP transport as its bundle transport. A group
				// whose first mid matches no stream is skipped.
				var taggedStream = FindStreamByMid(bundleGroup.Mids[0]);
				if (taggedStream == null)
				{
					continue;
				}
				foreach (var mid in bundleGroup.Mids)
				{
					var stream = FindStreamByMid(mid);
					if (stream != null)
					{
						stream.BundleCoreTransport = taggedStream.CoreTransportRtp;
					}
				}
			}

			// The bundle manager returns pairs of transports. A first item that is still tracked
			// here and differs from its second item is stopped.
			var result = BundleDescriptionManager.ReassignTransportsAndUpdateProperties(answer, Streams, isLocal);
			foreach (var replacement in result.Item1)
			{
				var redundant = replacement.Item1;
				if (redundant != replacement.Item2 && _CoreTransports.Contains(redundant))
				{
					StopCoreTransport(redundant);
				}
			}
		}

		/// <summary>
		/// Drops the RTCP transports of the streams whose RTCP the peer multiplexes with RTP.
		/// </summary>
		private void ApplyRtcpMultiplexing()
		{
			// Each entry names a stream whose RTCP no longer needs a second component. Its RTCP
			// transport and component 2 candidates are dropped, and the transport stops only if no
			// stream still uses it for RTP or RTCP.
			foreach (var pair in _SessionDescriptionManager.DisableSecondaryComponents)
			{
				var stream = pair.Item1;
				var rtcpTransport = stream.CoreTransportRtcp;
				if (rtcpTransport == null || rtcpTransport == stream.CoreTransportRtp)
				{
					continue;
				}

				stream.CoreTransportRtcp = null;
				stream.EraseLocalCandidatesForComponent(2);
				if (!IsInUse(rtcpTransport))
				{
					StopCoreTransport(rtcpTransport);
				}
			}
		}

		private bool IsInUse(CoreTransport coreTransport)
		{
			foreach (var stream in _Streams)
			{
				if (stream.CoreTransportRtp == coreTransport || stream.CoreTransportRtcp == coreTransport)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Gets the stream whose m-section carries the transport's candidates: the first unbundled stream using it.
		/// </summary>
		private Stream GetOwnerStream(CoreTransport coreTransport)
		{
			// Suppose audio (index 0, bundled) and video (index 1, unbundled) both use transport
			// T: video owns T, because an unbundled stream beats a bundled one whatever the index.
			// Between two streams with the same Bundled value, the lower Index wins. The result is
			// null when no stream uses the transport.
			Stream owner = null;
			foreach (var stream in _Streams)
			{
				if (stream.CoreTransportRtp != coreTransport && stream.CoreTransportRtcp != coreTransport)
				{
					continue;
				}
				if (owner == null || (owner.Bundled && !stream.Bundled) || (owner.Bundled == stream.Bundled && stream.Index < owner.Index))
				{
					owner = stream;
				}
			}
			return owner;
		}

		private void ProcessLocalCandidate(CoreTransport coreTransport, Ice.Candidate iceCandidate)
		{
			lock (ConnectionLock)
			{
				// Candidates from a transport already stopped, or arriving after closing began,
				// are dropped.
				if (IsTerminatingOrTerminated || !_CoreTransports.Contains(coreTransport))
				{
					return;
				}

				var stream = GetOwnerStream(coreTransport);
				if (stream == null)
				{
					return;
				}

				// An RTCP gatherer's candidates are component 2 and all others component 1. The
				// owner's Index becomes the candidate's m-section index.
				var componentId = coreTransport.Gatherer.Component == Ice.Component.Rtcp ? 2 : 1;
				var candidate = iceCandidate.ToCandidate(componentId, stream.Index);
				// The candidate is always stored on the stream. It is raised only with trickle
				// ICE: at once while connecting or connected, otherwise cached for
				// DoSendCachedLocalCandidates.
				stream.AddLocalCandidate(candidate);

				if (!UseTrickleIce)
				{
					return;
				}

				if (State == ConnectionState.Connecting || State == ConnectionState.Connected)
				{
					RaiseLocalCandidate(candidate);
				}
				else
				{
					_CachedLocalCandidates.Add(candidate);
				}
			}
		}

		protected override void DoSendCachedLocalCandidates()
		{
			Candidate[] candidates;
			// The cache is drained under the lock, but the events are raised after the lock is
			// released. Without trickle ICE, the drained candidates are discarded.
			lock (ConnectionLock)
			{
				candidates = _CachedLocalCandidates.ToArray();
				_CachedLocalCandidates.Clear();
			}
			if (!UseTrickleIce)
			{
				return;
			}
			foreach (var candidate in candidates)
			{
				RaiseLocalCandidate(candidate);
			}
		}

		private void ProcessGathererStateChange()
		{
			lock (ConnectionLock)
			{
				if (IsTerminatingOrTerminated)
				{
					return;
				}
				UpdateGatheringState();
			}
		}

		private void UpdateGatheringState()
		{
			// With no transports, the state is left as it is.
			if (_CoreTransports.Count == 0)
			{
				return;
			}

			// The connection counts as gathering while any gatherer is New or Gathering, and is
			// Complete otherwise. For example, one Complete gatherer and one still Gathering keep
			// the connection Gathering.
			var gathering = false;
			foreach (var coreTransport in _CoreTransports)
			{
				var state = coreTransport.Gatherer.State;
				if (state == IceGatheringState.New || state == IceGatheringState.Gathering)
				{
					gathering = true;
				}
			}

			GatheringState = gathering ? IceGatheringState.Gathering : IceGatheringState.Complete;

			// When gathering completes, the queued actions run. Both lists are cleared first, so
			// no action runs twice and Teardown cannot reject promises those actions will resolve.
			if (!gathering && _PendingDescribeActions.Count > 0)
			{
				var actions = _PendingDescribeActions.ToArray();
				_PendingDescribeActions.Clear();
				_PendingDescribePromises.Clear();
				foreach (var action in actions)
				{
					action();
				}
			}
		}

		protected override void DoAddRemoteCandidate(Promise<Candidate> promise, Candidate remoteCandidate)
		{
			lock (ConnectionLock)
			{
				try
				{
					// With WebSocket media, remote candidates are accepted and resolved without
					// being used.
					if (!_UseWebSocketsForMedia)
					{
						AddRemoteCandidateToTransport(remoteCandidate);
					}
					promise.Resolve(remoteCandidate);
				}
				catch (Exception ex)
				{
					promise.Reject(ex);
				}
			}
		}

		private void AddRemoteCandidateToTransport(Candidate remoteCandidate)
		{
			var attribute = remoteCandidate.SdpCandidateAttribute;
			if (attribute == null)
			{
				// end of candidates
				return;
			}

			// An unmatched m-section index throws. DoAddRemoteCandidate turns that into a rejected
			// promise, and StartTransports logs it.
			var stream = FindStreamBySdpMediaIndex(remoteCandidate.SdpMediaIndex);
			if (stream == null)
			{
				throw new Exception(string.Format("No stream matches the remote candidate for m-section {0}.", remoteCandidate.SdpMediaIndex));
			}

			// Component 2 goes to the RTCP transport when one exists. Otherwise the RTP transport
			// is chosen, and a component 2 candidate for it is then ignored below.
			var coreTransport = attribute.ComponentId == 2 && stream.CoreTransportRtcp != null ? stream.CoreTransportRtcp : stream.CoreTransportRtp;
			if (coreTransport == null)
			{
				throw new Exception(string.Format("Stream {0} has no transport for the remote candidate.", stream.Id));
			}
			if (attribute.ComponentId == 2 && coreTransport == stream.CoreTransportRtp && stream.CoreTransportRtcp == null)
			{
				// RTCP is multiplexed with RTP: no separate component
				return;
			}

			coreTransport.IceTransport.AddRemoteCandidate(Ice.Candidate.FromSdpCandidateAttribute(ConnectionLock, attribute, LogContext));
		}

		private void ProcessIceTransportStateChange(CoreTransport coreTransport)
		{
			lock (ConnectionLock)
			{
				if (IsTerminatingOrTerminated || !_CoreTransports.Contains(coreTransport) || _PeerClosed)
				{
					// once the peer ended the session its transports go away: the connection closes, it does not fail
					return;
				}

				// The overall ICE state is recomputed first, so the Connected check below sees the
				// new total. A connected transport stops the disconnect countdown only when all
				// transports are connected, and then moves on to DTLS. A Disconnected transport
				// starts the countdown, and a Failed one fails the connection.
				UpdateIceConnectionState();

				var iceTransport = coreTransport.IceTransport;
				var state = iceTransport.State;
				if (state == Ice.TransportState.Connected)
				{
					if (IceConnectionState == IceConnectionState.Connected)
					{
						StopDisconnectedTimer();
					}
					SecureCoreTransport(coreTransport);
				}
				else if (state == Ice.TransportState.Disconnected)
				{
					StartDisconnectedTimer();
				}
				else if (state == Ice.TransportState.Failed)
				{
					Fail(iceTransport.Error ?? new Error(ErrorCode.IceConnectivityCheckFailed, new Exception(string.Format("ICE connectivity checks failed for connection {0}.", Id))));
				}
			}
		}

		private void UpdateIceConnectionState()
		{
			if (_CoreTransports.Count == 0)
			{
				return;
			}

			// Precedence runs: any Failed, then any Disconnected, then all Connected, then all
			// Closed, then any Checking. One Connected and one Checking transport give Checking.
			// One Connected and one New match none of these, so the state stays unchanged.
			var failed = false;
			var disconnected = false;
			var checking = false;
			var allConnected = true;
			var allClosed = true;
			foreach (var coreTransport in _CoreTransports)
			{
				var state = coreTransport.IceTransport.State;
				failed |= state == Ice.TransportState.Failed;
				disconnected |= state == Ice.TransportState.Disconnected;
				checking |= state == Ice.TransportState.Checking;
				allConnected &= state == Ice.TransportState.Connected;
				allClosed &= state == Ice.TransportState.Closed;
			}

			if (failed)
			{
				IceConnectionState = IceConnectionState.Failed;
			}
			else if (disconnected)
			{
				IceConnectionState = IceConnectionState.Disconnected;
			}
			else if (allConnected)
			{
				IceConnectionState = IceConnectionState.Connected;
			}
			else if (allClosed)
			{
				IceConnectionState = IceConnectionState.Closed;
			}
			else if (checking)
			{
				IceConnectionState = IceConnectionState.Checking;
			}
		}

		private void StartDisconnectedTimer()
		{
			// A running countdown is not restarted, so repeated disconnects are timed from the
			// first one.
			if (_DisconnectedTimer != null)
			{
				return;
			}
			// After Timeout ms, the connection fails only if it is still open and ICE is still
			// Disconnected.
			_DisconnectedTimer = new TimeoutTimer((state) =>
			{
				lock (ConnectionLock)
				{
					_DisconnectedTimer = null;
					if (!IsTerminatingOrTerminated && IceConnectionState == IceConnectionState.Disconnected)
					{
						Fail(new Error(ErrorCode.ConnectionTransportClosed, new Exception(string.Format("Connection {0} stayed disconnected for {1}ms.", Id, Timeout))));
					}
				}
			});
			_DisconnectedTimer.Start(Timeout);
		}

		private void StopDisconnectedTimer()
		{
			// Does nothing when no countdown is running.
			var timer = _DisconnectedTimer;
			_DisconnectedTimer = null;
			if (timer != null)
			{
				timer.Stop();
			}
		}

		/// <summary>
		/// Once ICE connects a transport: starts its DTLS handshake; without DTLS (SDES keys from the descriptions,
		/// or no encryption) the transport is ready right away.
		/// </summary>
		private void SecureCoreTransport(CoreTransport coreTransport)
		{
			// Each transport is secured only once.
			if (_SecuredCoreTransports.Contains(coreTransport))
			{
				return;
			}

			var owner = GetOwnerStream(coreTransport);
			if (owner == null)
			{
				return;
			}

			var dtlsTransport = coreTransport.DtlsTransport;
			// With DTLS, the handshake starts only from New and needs the owner's remote DTLS
			// parameters; completion then comes through ProcessDtlsTransportStateChange. Without
			// DTLS, the transport completes at once.
			if (owner.UseDtls && dtlsTransport != null)
			{
				if (dtlsTransport.State == Dtls.TransportState.New)
				{
					if (owner.RemoteDtlsParameters == null)
					{
						Fail(new Error(ErrorCode.DtlsKeyExchangeFailed, new Exception(string.Format("The remote description of connection {0} has no DTLS fingerprint.", Id))));
						return;
					}
					dtlsTransport.EncryptionModes = owner.EncryptionModes;
					dtlsTransport.RemoteParameters = owner.RemoteDtlsParameters;
					if (!dtlsTransport.Start())
					{
						Fail(new Error(ErrorCode.DtlsInternalError, new Exception(string.Format("Could not start DTLS for connection {0}.", Id))));
					}
				}
				return;
			}

			CompleteCoreTransport(coreTransport);
		}

		private void ProcessDtlsTransportStateChange(CoreTransport coreTransport)
		{
			lock (ConnectionLock)
			{
				if (IsTerminatingOrTerminated || !_CoreTransports.Contains(coreTransport))
				{
					return;
				}

				var dtlsTransport = coreTransport.DtlsTransport;
				var state = dtlsTransport.State;
				// DTLS Connected completes the transport, and DTLS Failed fails the connection.
				if (state == Dtls.TransportState.Connected)
				{
					CompleteCoreTransport(coreTransport);
				}
				else if (state == Dtls.TransportState.Failed)
				{
					Fail(dtlsTransport.Error ?? new Error(ErrorCode.DtlsKeyExchangeFailed, new Exception(string.Format("DTLS failed for connection {0}.", Id))));
				}
				else if (state == Dtls.TransportState.Closed && _SecuredCoreTransports.Contains(coreTransport))
				{
					// the peer ended the DTLS session
					_PeerClosed = true;
					// _PeerClosed is set before Close, so ICE changes during teardown are ignored
					// rather than failing the connection. Close runs through
					// ManagedThread.Dispatch instead of inside this handler.
					ManagedThread.Dispatch(() =>
					{
						Close();
					});
				}
			}
		}

		/// <summary>
		/// Marks the transport secured and opens the SCTP associations of the data streams it carries. Once every
		/// transport is secured the connection (and with it each stream, which then starts its RTP engine with the
		/// keys of its transport) is connected.
		/// </summary>
		private void CompleteCoreTransport(CoreTransport coreTransport)
		{
			// SCTP starts for each data stream whose RTP transport this is. The connection becomes
			// Connected only when every remaining transport is secured; with three unbundled
			// transports, Connected follows the third completion.
			_SecuredCoreTransports.Add(coreTransport);

			foreach (var dataStream in _DataStreams)
			{
				var sctpTransport = dataStream.SctpTransport;
				if (dataStream.CoreTransportRtp == coreTransport && sctpTransport != null)
				{
					sctpTransport.Start();
				}
			}

			foreach (var other in _CoreTransports)
			{
				if (!_SecuredCoreTransports.Contains(other))
				{
					return;
				}
			}
			SetState(ConnectionState.Connected);
		}

		private void ProcessSctpTransportStateChange(DataStream stream, Sctp.Transport sctpTransport)
		{
			lock (ConnectionLock)
			{
				if (IsTerminatingOrTerminated)
				{
					return;
				}

				// Once SCTP connects, the reliable layer starts from New, told whether this side
				// is the DTLS server and whether it is the offerer.
				if (sctpTransport.State == Sctp.TransportState.Connected)
				{
					var reliableTransport = stream.ReliableDataTransport;
					var coreTransport = stream.CoreTransportRtp;
					if (reliableTransport != null && reliableTransport.State == Reliable.TransportState.New)
					{
						var isDtlsServer = coreTransport != null && coreTransport.DtlsTransport != null &&
							coreTransport.DtlsTransport.LocalParameters.Role == global::VALMEBEX.BelneLio.DtlsRole.Server;
						reliableTransport.Start(isDtlsServer, _IsOfferer);
					}
				}
				else if (sctpTransport.State == Sctp.TransportState.Failed)
				{
					Fail(sctpTransport.Error ?? new Error(ErrorCode.SctpInternalError, new Exception(string.Format("SCTP failed for data stream {0} of connection {1}.", stream.Id, Id))));
				}
			}
		}

		#endregion

		#region WebSocket media

		internal override void AddToWebSocketConnection(WssServiceOpenArgs openArgs)
		{
			lock (ConnectionLock)
			{
				if (!_UseWebSocketsForMedia)
				{
					throw new Exception(string.Format("Connection {0} was not created for WebSocket media.", Id));
				}
				// A second call, or one made after closing began, is ignored.
				if (_WssConnection != null || IsTerminatingOrTerminated)
				{
					return;
				}

				SetState(ConnectionState.Initializing);

				// Remote media comes from the audio stream, or else the video stream. The
				// connection moves to Connecting before the WebSocket connection receives the open
				// arguments.
				LocalMedia localMediaForAudio = null;
				LocalMedia localMediaForVideo = null;
				RemoteMedia remoteMedia = null;
				var audioStream = AudioStream;
				if (audioStream != null)
				{
					localMediaForAudio = audioStream.LocalMedia;
					remoteMedia = audioStream.RemoteMedia;
				}
				var videoStream = VideoStream;
				if (videoStream != null)
				{
					localMediaForVideo = videoStream.LocalMedia;
					remoteMedia = remoteMedia ?? videoStream.RemoteMedia;
				}

				_WssConnection = new WssWebSocketConnection(Id, localMediaForAudio, localMediaForVideo, remoteMedia, Streams)
				{
					Timeout = Timeout,
					DeadStreamTimeout = DeadStreamTimeout,
					LegacyTimeout = LegacyTimeout
				};
				// Its state changes map onto this connection through
				// ProcessWssConnectionStateChange, and its round-trip times are raised again here.
				_WssConnection.OnStateChange += ProcessWssConnectionStateChange;
				_WssConnection.OnRoundTripTime += RaiseRoundTripTime;

				SetState(ConnectionState.Connecting);
				_WssConnection.AddToWebSocketConnection(openArgs);
			}
		}

		internal override void UpdateWebSocketConnection(ConnectionConfig config, Promise<object> promise)
		{
			// Rejects the promise rather than throwing when no WebSocket media connection exists
			// yet.
			var wssConnection = _WssConnection;
			if (wssConnection == null)
			{
				promise.Reject(new Exception(string.Format("Connection {0} has no WebSocket media connection to update.", Id)));
				return;
			}
			wssConnection.UpdateWebSocketConnection(config, promise);
		}

		private void ProcessWssConnectionStateChange(WssWebSocketConnection wssConnection)
		{
			// Connected passes straight through. Failure fails this connection and closing closes
			// it, unless it is already terminating.
			var state = wssConnection.State;
			if (state == ConnectionState.Connected)
			{
				SetState(ConnectionState.Connected);
			}
			else if (state == ConnectionState.Failing || state == ConnectionState.Failed)
			{
				if (!IsTerminatingOrTerminated)
				{
					Fail(wssConnection.Error ?? new Error(ErrorCode.ConnectionTransportClosed, new Exception(string.Format("WebSocket media connection {0} failed.", Id))));
				}
			}
			else if (state == ConnectionState.Closing || state == ConnectionState.Closed)
			{
				if (!IsTerminatingOrTerminated)
				{
					Close();
				}
			}
		}

		#endregion

		#region Stats

		public override Future<ConnectionStats> GetStats()
		{
			// WebSocket media reports its own stats. Otherwise the stats are built synchronously,
			// so the returned promise is already settled.
			var wssConnection = _WssConnection;
			if (wssConnection != null)
			{
				return wssConnection.GetStats();
			}

			var promise = new Promise<ConnectionStats>();
			try
			{
				var stats = new ConnectionStats
				{
					Id = Id,
					ExternalId = ExternalId,
					State = State,
					Timestamp = DateTime.UtcNow
				};

				var mediaStreams = new List<MediaStreamStats>();
				foreach (var audioStream in AudioStreams)
				{
					AddMediaStreamStats(mediaStreams, audioStream.GetStats(), audioStream);
				}
				foreach (var videoStream in VideoStreams)
				{
					AddMediaStreamStats(mediaStreams, videoStream.GetStats(), videoStream);
				}
				stats.MediaStreams = mediaStreams.ToArray();

				var dataStream = DataStream;
				if (dataStream != null)
				{
					stats.DataStream = dataStream.GetStats();
				}

				promise.Resolve(stats);
			}
			catch (Exception ex)
			{
				promise.Reject(ex);
			}
			return promise;
		}

		private static void AddMediaStreamStats(List<MediaStreamStats> list, MediaStreamStats stats, Stream stream)
		{
			// Streams with no stats are skipped, and missing transport stats are filled from the
			// stream's RTP core transport.
			if (stats == null)
			{
				return;
			}
			if (stats.Transport == null && stream.CoreTransportRtp != null)
			{
				stats.Transport = stream.CoreTransportRtp.GetStats();
			}
			list.Add(stats);
		}

		#endregion
	}
}
