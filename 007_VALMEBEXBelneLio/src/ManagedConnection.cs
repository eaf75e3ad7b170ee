using System;
using System.Collections.Generic;
using System.Globalization;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Abstract base class. Subclasses supply the rules for allowed media directions, the candidate
	/// and close message formats, the answer handler, DoOpen, and handling for any message type
	/// that ProcessQueuedMessage does not route itself.
	/// </summary>
	public abstract class ManagedConnection : Dynamic
	{
		private static readonly ILog _Log = Log.GetLogger(typeof(ManagedConnection));

		/// <summary>
		/// Lock supplied by the caller and shared with the internal connection and the
		/// renegotiation manager. Settling the open promise and raising the state events happen
		/// under it, so they are serialized with work those objects do under the same lock.
		/// </summary>
		private readonly object _Lock;
		/// <summary>
		/// Starts at -1. RoundTripTime returns this value, and only when the media protocol is
		/// WebSockets.
		/// </summary>
		private int _roundTripTime = -1;
		/// <summary>
		/// ProcessMessage enqueues incoming messages here and the queue hands them to
		/// ProcessQueuedMessage. Complete destroys the queue once closing finishes.
		/// </summary>
		private readonly DispatchQueue<Message> _MessageQueue;

		/// <summary>
		/// Defaults are in milliseconds: a stats report every 10 s, a stats event every 1 s, and a
		/// 120 s window for retrying while no media server is available. Each instance copies these
		/// in its constructor, so a change affects only connections created afterwards.
		/// </summary>
		static ManagedConnection()
		{
			DefaultStatsReportInterval = 10000;
			DefaultStatsEventInterval = 1000;
			DefaultNoMediaServerTimeout = 120000;
		}

		public static int DefaultStatsReportInterval { get; set; }
		public static int DefaultStatsEventInterval { get; set; }
		public static int DefaultNoMediaServerTimeout { get; set; }

		/// <summary>
		/// Kept as an alias; reads and writes go straight to DefaultStatsReportInterval.
		/// </summary>
		[Obsolete("Use DefaultStatsReportInterval instead.")]
		public static int DefaultStatsInterval
		{
			get
			{
				return DefaultStatsReportInterval;
			}
			set
			{
				DefaultStatsReportInterval = value;
			}
		}

		/// <summary>
		/// Source of the random retry delays chosen in RetrySendMediaIntention and
		/// RetrySendIceServers.
		/// </summary>
		protected Randomizer Randomizer { get; private set; }

		/// <summary>
		/// Becomes true once the caller assigns IceGatherPolicy. ProcessMediaIntentResponse then
		/// leaves that choice in place even when the server forbids host candidates.
		/// </summary>
		private bool _IceGatherPolicySet;
		/// <summary>
		/// Sends a message to the gateway and returns its reply. Complete sets it to null, after
		/// which Send returns a promise that is never settled.
		/// </summary>
		private Function1<Message, Future<Message>> _DoSend;

		/// <summary>
		/// One-shot timer for the next OnStats tick. A new timer is made for every tick, not
		/// reused.
		/// </summary>
		private TimeoutTimer _StatsEventTimer;
		/// <summary>
		/// Serializes creating the timer in ScheduleStatsEvent against stopping it in
		/// TryCancelStatsEvent.
		/// </summary>
		private readonly object _StatsEventLock = new object();
		/// <summary>
		/// Volatile so the check before the lock can be made cheaply; it is checked again inside
		/// the lock before acting. Nothing resets it to false once set.
		/// </summary>
		private volatile bool _StatsEventCancelled;

		/// <summary>
		/// One-shot timer for the next stats report sent to the gateway, managed like the stats
		/// event timer.
		/// </summary>
		private TimeoutTimer _StatsReportTimer;
		private readonly object _StatsReportLock = new object();
		private volatile bool _StatsReportCancelled;
		/// <summary>
		/// Stats from the previous report. PopulateInfo receives both the new and the previous
		/// stats, so each report is computed against the last one sent.
		/// </summary>
		private ConnectionStats _LastSendStats;
		/// <summary>
		/// Keeps each read of _LastSendStats paired with its replacement, so two overlapping
		/// reports cannot both use the same previous stats.
		/// </summary>
		private readonly object _LastSendStatsLock = new object();

		/// <summary>
		/// Created on first use by DefaultRTTMonitoringStrategy. DoClose unsubscribes it and drops
		/// it.
		/// </summary>
		private MetricMonitor _metricMonitor;

		/// <summary>
		/// Promise returned by Open, still pending. It is cleared before it is settled, so it is
		/// resolved or rejected only once.
		/// </summary>
		private Promise<object> OpenPromise;

		public MediaProtocol MediaProtocol { get
			{
				return InternalConnection.MediaProtocol;
            }
		}

		public Diagnostics.Config.DiagnosticsConfig DiagnosticsConfig
		{
			get
			{
				return InternalConnection.DiagnosticsConfig;
            }
		}

		/// <summary>
		/// Pending retry timer for a media intent that got no media server.
		/// DetachInternalEventHandlers stops it.
		/// </summary>
		private TimeoutTimer _SendMediaIntentBackoffTimer;

		/// <summary>
		/// Lower bound of 50 ms on any media intent retry delay, whatever
		/// MinNoMediaServerRetryBackoff is set to.
		/// </summary>
		private readonly int _MinSendMediaIntentionBackoff = 50;
		private int _SendMediaIntentionBackoff;
		/// <summary>
		/// Length in milliseconds of the retry window. It is copied from NoMediaServerTimeout when
		/// Open runs and also caps each delay at half its value.
		/// </summary>
		private int _SendMediaIntentionTimeout;
		/// <summary>
		/// Stopwatch timestamp taken when Open runs; the retry window is measured from it.
		/// </summary>
		private long _SendMediaIntentionTimestamp;

		/// <summary>
		/// Pending retry timer for the older ICE server request. DoClose stops it.
		/// </summary>
		private TimeoutTimer _SendIceServersBackoffTimer;

		private readonly int _MinSendIceServersBackoff = 50;
		private int _SendIceServersBackoff;
		private int _SendIceServersTimeout;
		/// <summary>
		/// Start of the ICE server retry window, taken in FallbackToIceServers rather than in Open.
		/// </summary>
		private long _SendIceServersTimestamp;

		/// <summary>
		/// Queues self-renegotiation requests and calls the handler chosen in the constructor once
		/// its readiness check passes.
		/// </summary>
		private readonly RenegotiationManager _renegotiationManager;

		/// <summary>
		/// Bitrate requests and bitrate notifications each have their own late-discard context, so
		/// timestamps seen for one kind never cause messages of the other kind to be dropped.
		/// </summary>
		private readonly LateDiscardContext _BitrateRequestLateDiscardContext = new LateDiscardContext();
		private readonly LateDiscardContext _BitrateNotificationLateDiscardContext = new LateDiscardContext();

		/// <summary>
		/// Set from the recording flag in notify-upstream-update messages.
		/// </summary>
		public bool RecordingEnabled { get; private set; }

		public event Action1<string> OnRecordingEnabled;
        public event Action1<string> OnRecordingDisabled;

        /// <summary>
        /// Set by server mute messages. While true, a client-initiated WebRTC update cannot unmute
        /// local audio.
        /// </summary>
        public bool AudioUnmuteDisabled { get; private set; }
        public bool VideoUnmuteDisabled { get; private set; }

        public event Action0 OnAudioUnmuteDisabled;
        public event Action0 OnVideoUnmuteDisabled;

        public event Action0 OnAudioUnmuteEnabled;
        public event Action0 OnVideoUnmuteEnabled;

		/// <summary>
		/// Builds a new snapshot on every read. Client tag, roles, aliases and recording are fixed
		/// to null or false here. Each stream array holds one entry when that stream exists and is
		/// left unset when it does not.
		/// </summary>
		public ConnectionInfo Info
		{
			get
			{
				ConnectionInfo info = new ConnectionInfo
				{
					Id = Id,
					ExternalId = this.ExternalId,
					State = State.ToString().ToLower(),
					Tag = Tag,
					Type = Type,
					Error = this.Error,
					MediaId = MediaId,
					RemoteMediaId = RemoteMediaId,
					RemoteConnectionId = RemoteConnectionId,
					ApplicationId = ApplicationId,
					ChannelId = ChannelId,
					ClientId = ClientId,
					ClientTag = null,
					ClientRoles = null,
					UserId = UserId,
					UserAlias = null,
					DeviceId = DeviceId,
					DeviceAlias = null,
					Recording = false,
					Transports = this.GetTransportInfos(),
					RemoteAudioMuted = this.RemoteAudioMuted,
					RemoteVideoMuted = this.RemoteVideoMuted,
                    UseWebSocketsForMedia = this.UseWebSocketsForMedia
				};
				if (this.AudioStream != null)
				{
					info.AudioStreams = new MediaStreamInfo[] { this.AudioStream.Info };
				}
				if (this.VideoStream != null)
				{
					info.VideoStreams = new MediaStreamInfo[] { this.VideoStream.Info };
				}
				if (DataStream != null)
				{
					info.DataStream = DataStream.Info;
				}
				return info;
			}
		}

		/// <summary>
		/// Collects the transports of all streams, keyed by Id. A transport shared by several
		/// streams, for example audio and video on one bundled transport with the same Id, appears
		/// once, and the first object seen is the one kept.
		/// </summary>
		private TransportInfo[] GetTransportInfos()
		{
			Dictionary<string, TransportInfo> transportInfoDictionary = new Dictionary<string, TransportInfo>();
			if (this.AudioStream != null)
			{
				TransportInfo transportInfo = this.AudioStream.TransportInfo;
				if (transportInfo != null && !transportInfoDictionary.ContainsKey(transportInfo.Id))
				{
					transportInfoDictionary.Add(transportInfo.Id, transportInfo);
				}
				// A stream can have a separate control transport; it is added under its own Id
				// unless that Id is already present.
				TransportInfo controlTransportInfo = this.AudioStream.ControlTransportInfo;
				if (controlTransportInfo != null && !transportInfoDictionary.ContainsKey(controlTransportInfo.Id))
				{
					transportInfoDictionary.Add(controlTransportInfo.Id, controlTransportInfo);
				}
			}
			if (this.VideoStream != null)
			{
				TransportInfo transportInfo = this.VideoStream.TransportInfo;
				if (transportInfo != null && !transportInfoDictionary.ContainsKey(transportInfo.Id))
				{
					transportInfoDictionary.Add(transportInfo.Id, transportInfo);
				}
				TransportInfo controlTransportInfo = this.VideoStream.ControlTransportInfo;
				if (controlTransportInfo != null && !transportInfoDictionary.ContainsKey(controlTransportInfo.Id))
				{
					transportInfoDictionary.Add(controlTransportInfo.Id, controlTransportInfo);
				}
			}
			if (DataStream != null)
			{
				TransportInfo transportInfo = DataStream.TransportInfo;
				if (transportInfo != null && !transportInfoDictionary.ContainsKey(transportInfo.Id))
				{
					transportInfoDictionary.Add(transportInfo.Id, transportInfo);
				}
			}
			var transportInfoList = new List<TransportInfo>(transportInfoDictionary.Values);
			return transportInfoList.ToArray();
		}

		/// <summary>
		/// Returns a new object on every read, so callers such as DoProcessMute and
		/// UpdateVideoEnabledOnConnection can change it freely. When the remote side asked for a
		/// stream to be deactivated, the disabled flags come from the cached local direction
		/// instead of the current one.
		/// </summary>
		public ConnectionConfig Config
		{
			get
			{
				return new ConnectionConfig
				{
					Tag = Tag,
					LocalAudioMuted = this.LocalAudioMuted,
					LocalVideoMuted = this.LocalVideoMuted,
					LocalAudioDisabled = this.AudioStream != null && AudioStream.RemoteRequestedDeactivation ? StreamDirectionHelper.IsSendDisabled(AudioStream.CachedLocalDirection) : this.LocalAudioDisabled,
					LocalVideoDisabled = this.VideoStream != null && VideoStream.RemoteRequestedDeactivation ? StreamDirectionHelper.IsSendDisabled(VideoStream.CachedLocalDirection) : this.LocalVideoDisabled,
					RemoteAudioDisabled = this.RemoteAudioDisabled,
					RemoteVideoDisabled = this.RemoteVideoDisabled,
					RemoteAudioEncoding = this.RemoteAudioEncoding,
					RemoteVideoEncoding = this.RemoteVideoEncoding
				};
			}
		}

		/// <summary>
		/// Reports false when there is no audio stream.
		/// </summary>
		public bool LocalAudioMuted
		{
			get
			{
				if (this.AudioStream == null)
				{
					return false;
				}
				return this.AudioStream.InputMuted;
			}
		}

		public bool LocalVideoMuted
		{
			get
			{
				if (this.VideoStream == null)
				{
					return false;
				}
				return this.VideoStream.InputMuted;
			}
		}

		/// <summary>
		/// Reports muted when there is no audio stream. The setter does nothing without a stream.
		/// </summary>
		public bool RemoteAudioMuted { 
			get
            {
				return this.AudioStream == null || this.AudioStream.RemoteMuted;
            }
			set
            {
				if (this.AudioStream != null)
				{
					this.AudioStream.RemoteMuted = value;
				}
            }
		}

		public bool RemoteVideoMuted {
			get
			{
				return this.VideoStream == null || this.VideoStream.RemoteMuted;
            }
			set
			{
				if (this.VideoStream != null)
				{
					this.VideoStream.RemoteMuted = value;
				}
			}
		}

		/// <summary>
		/// Works from the combined AudioDirection, not LocalAudioDirection.
		/// </summary>
		public bool LocalAudioDisabled
		{
			get
			{
				return StreamDirectionHelper.IsSendDisabled(this.AudioDirection);
			}
		}

		public bool LocalVideoDisabled
		{
			get
			{
				return StreamDirectionHelper.IsSendDisabled(this.VideoDirection);
			}
		}

		public bool LocalDataDisabled
		{
			get
			{
				return StreamDirectionHelper.IsSendDisabled(this.DataDirection);
			}
		}

		/// <summary>
		/// "Remote disabled" means this side does not receive that media.
		/// </summary>
		public bool RemoteAudioDisabled
		{
			get
			{
				return StreamDirectionHelper.IsReceiveDisabled(this.AudioDirection);
			}
		}

		public bool RemoteVideoDisabled
		{
			get
			{
				return StreamDirectionHelper.IsReceiveDisabled(this.VideoDirection);
			}
		}

		public bool RemoteDataDisabled
		{
			get
			{
				return StreamDirectionHelper.IsReceiveDisabled(this.DataDirection);
			}
		}

		/// <summary>
		/// The stream's combined Direction as a string. LocalAudioDirection below gives the locally
		/// requested direction instead. DoUpdate compares against this value, while
		/// DoUpdateWebRtcConnection compares against the local one.
		/// </summary>
		public string AudioDirection
		{
			get
			{
				if (this.AudioStream == null)
				{
					return null;
				}
				return StreamDirectionHelper.DirectionToString(this.AudioStream.Direction);
			}
		}

		public string LocalAudioDirection
		{
			get
			{
				if (this.AudioStream == null)
				{
					return null;
				}
				return StreamDirectionHelper.DirectionToString(this.AudioStream.LocalDirection);
			}
		}


		public string VideoDirection
		{
			get
			{
				if (this.VideoStream == null)
				{
					return null;
				}
				return StreamDirectionHelper.DirectionToString(this.VideoStream.Direction);
			}
		}

		public string LocalVideoDirection
		{
			get
			{
				if (this.VideoStream == null)
				{
					return null;
				}
				return StreamDirectionHelper.DirectionToString(this.VideoStream.LocalDirection);
			}
		}

		public string DataDirection
		{
			get
			{
				if (this.DataStream == null)
				{
					return null;
				}
				return StreamDirectionHelper.DirectionToString(this.DataStream.Direction);
			}
		}

		public string LocalDataDirection
		{
			get
			{
				if (this.DataStream == null)
				{
					return null;
				}
				return StreamDirectionHelper.DirectionToString(this.DataStream.LocalDirection);
			}
		}

		/// <summary>
		/// The setter swaps the encoding and raises OnRemoteAudioEncodingSwitch with the old and
		/// new values, even if they are equal. Without an audio stream nothing is stored and no
		/// event is raised.
		/// </summary>
		public EncodingInfo RemoteAudioEncoding
		{
			get
			{
				if (this.AudioStream == null)
				{
					return null;
				}
				return this.AudioStream.RemoteEncoding;
			}
			protected set
			{
				AudioStream audioStream = this.AudioStream;
				if (audioStream != null)
				{
					EncodingInfo previousRemoteEncoding = audioStream.RemoteEncoding;
					audioStream.RemoteEncoding = value;
					// Copying the handler before the null check means it cannot turn null between
					// the check and the call.
					var t = OnRemoteAudioEncodingSwitch;
					if (t != null)
					{
						t(previousRemoteEncoding, value);
					}
				}
			}
		}

		public EncodingInfo RemoteVideoEncoding
		{
			get
			{
				if (this.VideoStream == null)
				{
					return null;
				}
				return this.VideoStream.RemoteEncoding;
			}
			protected set
			{
				VideoStream videoStream = this.VideoStream;
				if (videoStream != null)
				{
					EncodingInfo previousRemoteEncoding = videoStream.RemoteEncoding;
					videoStream.RemoteEncoding = value;
					var t = OnRemoteVideoEncodingSwitch;
					if (t != null)
					{
						t(previousRemoteEncoding, value);
					}
				}
			}
		}

		public FormatInfo[] LocalAudioFormats { get; protected set; }
		public FormatInfo[] LocalVideoFormats { get; protected set; }
		public FormatInfo[] RemoteAudioFormats { get; protected set; }
		public FormatInfo[] RemoteVideoFormats { get; protected set; }

		public event Action2<EncodingInfo, EncodingInfo> OnRemoteAudioEncodingSwitch;
		public event Action2<EncodingInfo, EncodingInfo> OnRemoteVideoEncodingSwitch;
		public event Action2<ConnectionInfo, ConnectionInfo> OnRemoteUpdate;

		/// <summary>
		/// Created in the constructor; nearly every forwarding property reads it.
		/// </summary>
		internal Connection InternalConnection { get; private set; }
		/// <summary>
		/// Records state changes and media intents. It is logged when the connection reaches
		/// Connected, Closed or Failed.
		/// </summary>
		internal ConnectionStateLedger ConnectionStateLedger { get; private set; }

		public string ApplicationId { get; private set; }
		public string ChannelId { get; private set; }
		public string UserId { get; private set; }
		public string DeviceId { get; private set; }
		public string ClientId { get; private set; }

		/// <summary>
		/// Forwards to the internal connection, so it can be read only after the constructor has
		/// created that connection.
		/// </summary>
		public string Id
		{
			get
			{
				return InternalConnection.Id;
			}
		}

		[Obsolete("Use MediaStream.LocalCanonicalName instead.")]
		public string CanonicalName
		{
			get
			{
				return InternalConnection.CanonicalName;
			}
		}

        public string ExternalId
        {
			get
			{
				return InternalConnection.ExternalId;
			}
        }

		public string MediaId { get; protected set; }
        public bool UseWebSocketsForMedia { get; protected set; }
		public string RemoteMediaId { get; protected set; }
		public string RemoteConnectionId { get; protected set; }

		/// <summary>
		/// Rewrites the state after a remote failure: Closing becomes Failing and Closed becomes
		/// Failed. For example, after a Fail message ProcessFail closes the internal connection,
		/// which reports Closed, and this property reports Failed.
		/// </summary>
		public ConnectionState State
		{
			get
			{
				ConnectionState state = InternalConnection.State;
				if (RemoteFailed)
				{
					if (state == ConnectionState.Closing)
					{
						state = ConnectionState.Failing;
					}
					else if (state == ConnectionState.Closed)
					{
						state = ConnectionState.Failed;
					}
				}
				return state;
			}
		}

		public SignallingState SignallingState
		{
			get
			{
				return InternalConnection.SignallingState;
			}
		}

		public IceConnectionState IceConnectionState
		{
			get
			{
				return InternalConnection.IceConnectionState;
			}
		}

		public IceGatheringState GatheringState
		{
			get
			{
				return InternalConnection.GatheringState;
			}
		}

		public event Action1<ManagedConnection> OnStateChange;
		public event Action1<ManagedConnection> OnSignallingStateChange;
		public event Action1<ManagedConnection> OnIceConnectionStateChange;
		public event Action1<ManagedConnection> OnGatheringStateChange;

		public event Action2<ManagedConnection, SessionDescription> OnLocalDescription;
		public event Action2<ManagedConnection, SessionDescription> OnRemoteDescription;

		public event Action2<ManagedConnection, Candidate> OnLocalCandidate;
		public event Action2<ManagedConnection, Candidate> OnRemoteCandidate;

		public event Action2<ManagedConnection, IceServerCollection> OnAutomaticIceServers;

		public event Action2<ManagedConnection, NoMediaServersAvailableEventArgs> OnNoMediaServersAvailable;
		public event Action2<ManagedConnection, NoWebSocketMediaServersAvailableEventArgs> OnNoWebSocketMediaServersAvailable;

		public event Action2<ManagedConnection, bool> OnVideoEnabledChange;
		/// <summary>
		/// Takes the number of successful video re-enables and returns how many seconds to wait
		/// before the next one; -1 or less stops further attempts. When it is null or throws,
		/// DefaultVideoEnabledUpdateConnectionPolicy is used.
		/// </summary>
		public Function1<int, int> VideoEnabledUpdateConnectionPolicy
		{
			get 
            { 
				return InternalConnection.VideoEnabledUpdateConnectionPolicy;
            }
			set
            {
				InternalConnection.VideoEnabledUpdateConnectionPolicy = value;
            }
		}
		/// <summary>
		/// Increases only when a timed re-enable of video succeeds.
		/// </summary>
		public int VideoEnabledConnectionUpdateAttempts { get; private set; }
		public VideoRetentionPolicy VideoRetentionPolicy
		{
			get
			{
				return InternalConnection.VideoRetentionPolicy;
            }
			set
            {
				InternalConnection.VideoRetentionPolicy = value;
            }
		}

		[Obsolete("Use StatsReportInterval instead.")]
		public int StatsInterval
		{
			get
			{
				return StatsReportInterval;
			}
			set
			{
				StatsReportInterval = value;
			}
		}
		/// <summary>
		/// Milliseconds between stats reports. It is read each time a timer is scheduled, so a
		/// change takes effect from the next tick.
		/// </summary>
		public int StatsReportInterval { get; set; }
		public int StatsEventInterval { get; set; }
		public event Action1<ConnectionStats> OnStats;
		public event Action1<double> OnMediaQuality;
		public double MediaQuality { get; private set; }
		public event Action1<double> OnNetworkQuality;
		public double NetworkQuality { get; private set; }

		/// <summary>
		/// Private subscriber list. It is fed by the internal connection's round trip time event.
		/// </summary>
		private event Action1<int> _onRoundTripTime;

		/// <summary>
		/// Begins monitoring with a round trip time measurement (RTT) measurement to a relay server.
		/// RTT Monitoring is only currently supported for establish connection and active connections to a WebSocketMediaServer that have MediaProtocol.WebSockets
		/// </summary>
		/// <param name="onRoundTripTime">Callback function returning a round trip time measurement (RTT) to a relay server</param>
		internal void SubscribeRoundTripTime(Action1<int> onRoundTripTime)
        {
			// Subscription is allowed only on WebSocket media connections; other protocols throw
			// right away.
			if(MediaProtocol != MediaProtocol.WebSockets)
            {
				throw new Exception(string.Format("Round Trip Time is only currently supported for MediaProtocol.WebSockets and not supported for current media protocol {0}", MediaProtocol.ToString()));
            }
			_onRoundTripTime += onRoundTripTime;
        }

		/// <summary>
		/// Has no protocol check. Removing a handler that was never added leaves the event
		/// unchanged.
		/// </summary>
		internal void UnSubscribeRoundTripTime(Action1<int> onRoundTripTime)
        {
			_onRoundTripTime -= onRoundTripTime;
        }

		internal int RoundTripTime
        {
			get
            {
				if (MediaProtocol != MediaProtocol.WebSockets)
				{
					throw new Exception(string.Format("Round Trip Time is only currently supported for MediaProtocol.WebSockets and not supported for current media protocol {0}", MediaProtocol.ToString()));
				}
				return _roundTripTime;
            }
			private set
            {
				_roundTripTime = value;
            }
        }

		public Error Error
		{
			get
			{
				return InternalConnection.Error;
			}
		}

		public BundlePolicy BundlePolicy
		{
			get
			{
				return InternalConnection.BundlePolicy;
			}
			set
			{
				InternalConnection.BundlePolicy = value;
			}
		}

		/// <summary>
		/// Assigning marks the policy as chosen by the caller; see _IceGatherPolicySet.
		/// </summary>
		public IceGatherPolicy IceGatherPolicy
		{
			get
			{
				return InternalConnection.IceGatherPolicy;
			}
			set
			{
				_IceGatherPolicySet = true;
				InternalConnection.IceGatherPolicy = value;
			}
		}

		public IceServer IceServer
		{
			get
			{
				return InternalConnection.IceServer;
			}
			set
			{
				InternalConnection.IceServer = value;
			}
		}

		public IceServer[] IceServers
		{
			get
			{
				return InternalConnection.IceServers;
			}
			set
			{
				InternalConnection.IceServers = value;
			}
		}

		public TrickleIcePolicy TrickleIcePolicy
		{
			get
			{
				return InternalConnection.TrickleIcePolicy;
			}
			set
			{
				InternalConnection.TrickleIcePolicy = value;
			}
		}

		public IcePolicy IcePolicy
		{
			get
			{
				return InternalConnection.IcePolicy;
			}
			set
			{
				InternalConnection.IcePolicy = value;
			}
		}

		public int KeepAliveInterval
		{
			get
			{
				return InternalConnection.KeepAliveInterval;
			}
			set
			{
				InternalConnection.KeepAliveInterval = value;
			}
		}

		public string PrivateIPAddress
		{
			get
			{
				return InternalConnection.PrivateIPAddress;
			}
			set
			{
				InternalConnection.PrivateIPAddress = value;
			}
		}

		public string[] PrivateIPAddresses
		{
			get
			{
				return InternalConnection.PrivateIPAddresses;
			}
			set
			{
				InternalConnection.PrivateIPAddresses = value;
			}
		}

		public IcePortRange IcePortRange
		{
			get
			{
				return InternalConnection.IcePortRange;
			}
			set
			{
				InternalConnection.IcePortRange = value;
			}
		}

		public AddressType[] IceAddressTypes
		{
			get
			{
				return InternalConnection.IceAddressTypes;
			}
			set
			{
				InternalConnection.IceAddressTypes = value;
			}
		}

		public int TcpConnectTimeout
		{
			get
			{
				return InternalConnection.TcpConnectTimeout;
			}
			set
			{
				InternalConnection.TcpConnectTimeout = value;
			}
		}

		public int TurnAllocateRequestLimit
		{
			get
			{
				return InternalConnection.TurnAllocateRequestLimit;
			}
			set
			{
				InternalConnection.TurnAllocateRequestLimit = value;
			}
		}

		public int StunBindingRequestLimit
		{
			get
			{
				return InternalConnection.StunBindingRequestLimit;
			}
			set
			{
				InternalConnection.StunBindingRequestLimit = value;
			}
		}

		public int StunRequestTimeout
		{
			get
			{
				return InternalConnection.StunRequestTimeout;
			}
			set
			{
				InternalConnection.StunRequestTimeout = value;
			}
		}

		public IceRole IceRole
		{
			get
			{
				return InternalConnection.IceRole;
			}
		}

		public DtlsProtocolVersion DtlsServerMinVersion
		{
			get
			{
				return InternalConnection.DtlsServerMinVersion;
			}
			set
			{
				InternalConnection.DtlsServerMinVersion = value;
			}
		}

		public DtlsProtocolVersion DtlsServerMaxVersion
		{
			get
			{
				return InternalConnection.DtlsServerMaxVersion;
			}
			set
			{
				InternalConnection.DtlsServerMaxVersion = value;
			}
		}

		public DtlsProtocolVersion DtlsClientVersion
		{
			get
			{
				return InternalConnection.DtlsClientVersion;
			}
			set
			{
				InternalConnection.DtlsClientVersion = value;
			}
		}

		public static DtlsCertificate DefaultLocalDtlsCertificate
		{
			get
			{
				return Connection.DefaultLocalDtlsCertificate;
			}
			set
			{
				Connection.DefaultLocalDtlsCertificate = value;
			}
		}

		public static DtlsCertificate[] DefaultLocalDtlsCertificates
		{
			get
			{
				return Connection.DefaultLocalDtlsCertificates;
			}
			set
			{
				Connection.DefaultLocalDtlsCertificates = value;
			}
		}

		public DtlsCertificate LocalDtlsCertificate
		{
			get
			{
				return InternalConnection.LocalDtlsCertificate;
			}
			set
			{
				InternalConnection.LocalDtlsCertificate = value;
			}
		}

		public DtlsCertificate[] LocalDtlsCertificates
		{
			get
			{
				return InternalConnection.LocalDtlsCertificates;
			}
			set
			{
				InternalConnection.LocalDtlsCertificates = value;
			}
		}

		public DtlsCipherSuite[] DtlsCipherSuites
		{
			get
			{
				return InternalConnection.DtlsCipherSuites;
			}
			set
			{
				InternalConnection.DtlsCipherSuites = value;
			}
		}

		public MultiplexPolicy MultiplexPolicy
		{
			get
			{
				return InternalConnection.MultiplexPolicy;
			}
			set
			{
				InternalConnection.MultiplexPolicy = value;
			}
		}

		public Function1<DatagramSocketCreateArgs, DatagramSocket> CreateDatagramSocket
		{
			get
			{
				return InternalConnection.CreateDatagramSocket;
			}
			set
			{
				InternalConnection.CreateDatagramSocket = value;
			}
		}

		public Function1<StreamSocketCreateArgs, StreamSocket> CreateStreamSocket
		{
			get
			{
				return InternalConnection.CreateStreamSocket;
			}
			set
			{
				InternalConnection.CreateStreamSocket = value;
			}
		}

		/// <summary>
		/// When true, the media intent asks the gateway not to include ICE servers, and
		/// FallbackToIceServers goes straight to DoOpen.
		/// </summary>
		public bool DisableAutomaticIceServers { get; set; }

		public int TestRoundTripTime
		{
			get
			{
				return InternalConnection.TestRoundTripTime;
			}
			set
			{
				InternalConnection.TestRoundTripTime = value;
			}
		}

		public Function1<DataBuffer, DataBuffer> TestReceivedRtpBuffer
		{
			get
			{
				return InternalConnection.TestReceivedRtpBuffer;
			}
			set
			{
				InternalConnection.TestReceivedRtpBuffer = value;
			}
		}

		public Function1<DataBuffer, DataBuffer> TestSendingRtpBuffer
		{
			get
			{
				return InternalConnection.TestSendingRtpBuffer;
			}
			set
			{
				InternalConnection.TestSendingRtpBuffer = value;
			}
		}

		public SessionDescription LocalDescription
		{
			get
			{
				return InternalConnection.LocalDescription;
			}
		}

		public SessionDescription RemoteDescription
		{
			get
			{
				return InternalConnection.RemoteDescription;
			}
		}

		public string Type { get; private set; }
		public string Tag { get; set; }

		public string LayoutZone { get; set; }
		public int? LayoutPriority { get; set; }

		public string RemoteTag { get; protected set; }
		public bool HasAudio { get
			{
				return this.AudioStream != null;
			}
		}
		public bool HasVideo { get
			{
				return this.VideoStream != null;
			}
		}
		public bool HasData
		{
			get
			{
				return this.DataStream != null;
			}
		}
		public AudioStream AudioStream { get; private set; }
		public VideoStream VideoStream { get; private set; }
		public DataStream DataStream { get; private set; } 
		/// <summary>
		/// Set by ProcessClose and ProcessRemoteError before the internal connection is closed.
		/// ProcessLocalError sets it to false.
		/// </summary>
		public bool RemoteClosed { get; private set; }
		/// <summary>
		/// Set by ProcessFail; State reads it to report Failing or Failed.
		/// </summary>
		internal bool RemoteFailed { get; private set; }
		public bool RemoteRejected { get; private set; }

		/// <summary>
		/// Milliseconds during which "no media servers available" replies lead to a retry instead
		/// of normal message handling.
		/// </summary>
		public int NoMediaServerTimeout { get; set; }
		public int MinNoMediaServerRetryBackoff { get; set; }
		public int MaxNoMediaServerRetryBackoff { get; set; }

		/// <summary>
		/// Exists only when the constructor's RTCP data channel condition holds.
		/// </summary>
		protected DataChannel InternalRtcpDataChannel { get; private set; }

        public int DeadStreamTimeout
        {
			get
			{
				return InternalConnection.DeadStreamTimeout;
            }
			set
            {
				InternalConnection.DeadStreamTimeout = value;
            }
        }

        /// <summary>
        /// Passes a null connection id and WebRTC media to the main constructor.
        /// </summary>
        protected internal ManagedConnection(object sharedLock, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> doSend, string type, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId)
            : this(sharedLock, null, applicationId, channelId, userId, deviceId, clientId, doSend, type, audioStream, videoStream, dataStream, mediaId, false)
		{ }

		/// <summary>
		/// The order of steps matters: the internal connection must exist before the ledger is
		/// built, because this.Id forwards to it. The streams must be in place before the internal
		/// connection is created from them.
		/// </summary>
		protected internal ManagedConnection(object sharedLock, string connectionId, string applicationId, string channelId, string userId, string deviceId, string clientId, Function1<Message, Future<Message>> doSend, string type, AudioStream audioStream, VideoStream videoStream, DataStream dataStream, string mediaId, bool useWebSocketsForMedia)
        {
			_MessageQueue = new DispatchQueue<Message>(ProcessQueuedMessage);
			this._Lock = sharedLock;
			this.Randomizer = new Randomizer();

			this.ApplicationId = applicationId;
			this.ChannelId = channelId;
			this.UserId = userId;
			this.DeviceId = deviceId;
			this.ClientId = clientId;
			this.MediaId = mediaId;

			this._DoSend = doSend;

			this.Type = type;
			this.AudioStream = audioStream;
			this.VideoStream = videoStream;

            this.UseWebSocketsForMedia = useWebSocketsForMedia;
            // An RTCP data channel is made only for non-peer, non-WebSocket connections that have
            // at least one audio or video stream and no stream with encryption disabled.
            if (Type != ConnectionType.Peer &&
                !useWebSocketsForMedia &&
				(audioStream == null || audioStream.EncryptionPolicy != EncryptionPolicy.Disabled) &&
				(videoStream == null || videoStream.EncryptionPolicy != EncryptionPolicy.Disabled) &&
				(videoStream != null || audioStream != null))
            {
				InternalRtcpDataChannel = new DataChannel("fm/stream/rtcp", true, "rtcp", true);
				// Text arriving on the channel is parsed as a JSON message and goes through
				// ProcessMessage, the same path as gateway messages. Data without a text form is
				// ignored.
				InternalRtcpDataChannel.OnReceive = (e) =>
				{
					string dataString = e.DataString;
					if (dataString != null)
					{
						this.ProcessMessage(Message.FromJson(dataString));
					}
				};
				// The channel is added to the caller's data stream, or a new data stream is made
				// for it. So DataStream, HasData and Info can show a data stream even when none
				// was passed in.
				if (dataStream == null)
				{
					dataStream = new DataStream(InternalRtcpDataChannel);
				}
				else
				{
					dataStream.AddChannel(InternalRtcpDataChannel);
				}
			}
			this.DataStream = dataStream;

			// Outbound DTMF tones, key frame requests and bitrate messages that a stream discards
			// are turned into signalling messages. These handlers are removed once the internal
			// connection reaches Closed or Failed.
			if (audioStream != null)
			{
				audioStream.OnDiscardOutboundDtmfTones += ProcessOnDiscardOutboundDtmfTones;
				audioStream.OnDiscardBitrateRequest += ProcessOnDiscardBitrateRequest;
				audioStream.OnDiscardBitrateNotification += ProcessOnDiscardBitrateNotification;
			}

			if (videoStream != null)
			{
				videoStream.OnDiscardKeyFrameRequest += ProcessOnDiscardKeyFrameRequest;
				videoStream.OnDiscardBitrateRequest += ProcessOnDiscardBitrateRequest;
				videoStream.OnDiscardBitrateNotification += ProcessOnDiscardBitrateNotification;
			}

			// Per-instance values are copied from the static defaults. The backoff range gives
			// retry delays between 1000 and 1500 ms.
			this.DisableAutomaticIceServers = false;
			this.StatsReportInterval = ManagedConnection.DefaultStatsReportInterval;
			this.StatsEventInterval = ManagedConnection.DefaultStatsEventInterval;
			this.MediaQuality = 1;
			this.NetworkQuality = 1;

			this.NoMediaServerTimeout = ManagedConnection.DefaultNoMediaServerTimeout;
			this.MinNoMediaServerRetryBackoff = 1000;
			this.MaxNoMediaServerRetryBackoff = 1500;
			this.VideoEnabledConnectionUpdateAttempts = 0;

			// This is here to provide internal compatibility between TypeScript linked-object ownership and C# GC.
            if (Platform.Instance.SourceLanguage == SourceLanguage.TypeScript)
            {
				// On this path the connection id from the caller is not passed to the internal
				// connection.
				this.InternalConnection = ConnectionUtility.CreateConnection(this._Lock, null, Type, AudioStream, VideoStream, DataStream, useWebSocketsForMedia);
			}
			else
            {
				this.InternalConnection = ConnectionUtility.CreateConnection(this._Lock, connectionId, Type, AudioStream, VideoStream, DataStream, useWebSocketsForMedia);
			}

			MediaProtocol mp = useWebSocketsForMedia ? MediaProtocol.WebSockets : MediaProtocol.WebRTC;

			ConnectionStateLedger = new ConnectionStateLedger(this.Id, true, type, this.ClientId, mp);
			ConnectionStateLedger.TransportConnectionId = this.InternalConnection.Id;

			this.InternalConnection.LegacyTimeout = true;
			// DetachInternalEventHandlers must remove exactly the handlers attached here.
			this.InternalConnection.OnStateChange += OnInternalConnectionStateChange;
			this.InternalConnection.OnSignallingStateChange += OnInternalConnectionSignallingStateChange;
			this.InternalConnection.OnIceConnectionStateChange += OnInternalConnectionIceConnectionStateChange;
			this.InternalConnection.OnGatheringStateChange += OnInternalConnectionGatheringStateChange;

			this.InternalConnection.OnLocalDescription += OnInternalConnectionLocalDescription;
			this.InternalConnection.OnRemoteDescription += OnInternalConnectionRemoteDescription;
			this.InternalConnection.OnRoundTripTime += OnInternalConnectionRoundTripTime;

            // WebSocket renegotiation only needs the Connected state. WebRTC renegotiation also
            // needs stable signalling, because DoSelfNegotiate sets a new offer and answer.
            if (UseWebSocketsForMedia)
            {
				_renegotiationManager = new RenegotiationManager(_Lock, this.InternalConnection, CanRenegotiateWebSocketConnection);
				_renegotiationManager.OnReadyToRenegotiate += DoSelfNegotiateWebSocketConnection;
            }
            else
            {
				_renegotiationManager = new RenegotiationManager(_Lock, this.InternalConnection, CanRenegotiateWebRtcConnection);
				_renegotiationManager.OnReadyToRenegotiate += DoSelfNegotiate;
			}
        }

		/// <summary>
		/// Does nothing if the internal connection is absent.
		/// </summary>
		internal void PropagateLogContext(LogContext logContext)
		{
			Connection c = InternalConnection;
			if (null != c) c.UpdateLogContext(logContext);
		}

		/// <summary>
		/// The base version always returns false, so bitrate messages go through Send. Overrides
		/// can deliver them over the data channel instead.
		/// </summary>
		protected virtual bool TrySendRtcpDataChannel(Message message)
		{
			return false;
		}

		/// <summary>
		/// Also stops a pending media intent retry, so it cannot fire after the connection has
		/// finished. The ICE server retry timer is stopped in DoClose instead.
		/// </summary>
		protected virtual void DetachInternalEventHandlers()
		{
			this.InternalConnection.OnStateChange -= OnInternalConnectionStateChange;
			this.InternalConnection.OnSignallingStateChange -= OnInternalConnectionSignallingStateChange;
			this.InternalConnection.OnIceConnectionStateChange -= OnInternalConnectionIceConnectionStateChange;
			this.InternalConnection.OnGatheringStateChange -= OnInternalConnectionGatheringStateChange;

			this.InternalConnection.OnLocalDescription -= OnInternalConnectionLocalDescription;
			this.InternalConnection.OnRemoteDescription -= OnInternalConnectionRemoteDescription;
			this.InternalConnection.OnRoundTripTime -= OnInternalConnectionRoundTripTime;
			TimeoutTimer sendMediaIntentBackoffTimer = _SendMediaIntentBackoffTimer;
			if (null != sendMediaIntentBackoffTimer) sendMediaIntentBackoffTimer.Stop();
		}

		private void ProcessOnDiscardOutboundDtmfTones(VALMEBEX.BelneLio.Dtmf.Tone[] dtmfTones)
		{
			Send(Message.CreateDtmfTonesMessage(dtmfTones));
		}

		/// <summary>
		/// A null or empty source list sends nothing.
		/// </summary>
		private void ProcessOnDiscardKeyFrameRequest(long[] synchronizationSources)
		{
			if (synchronizationSources != null && synchronizationSources.Length != 0)
			{
				Send(Message.CreateKeyFrameRequestMessage(synchronizationSources));
			}
		}

		/// <summary>
		/// The message is stamped with the current Unix time, which the receiving side can compare
		/// in its late-discard check, as ProcessBitrateRequest does here with message.Timestamp.
		/// Send is used only when the data channel path declines the message.
		/// </summary>
		internal void ProcessOnDiscardBitrateRequest(BitrateRequest bitrateRequest)
		{
			if (bitrateRequest != null)
			{
				Message message = Message.CreateBitrateRequestMessage(bitrateRequest);
				message.Timestamp = UnixTimestamp.DateTimeToUnix(DateTime.UtcNow);
				if (!TrySendRtcpDataChannel(message))
				{
					Send(message);
				}
			}
		}

		internal void ProcessOnDiscardBitrateNotification(BitrateNotification bitrateNotification)
		{
			if (bitrateNotification != null)
			{
				Message message = Message.CreateBitrateNotificationMessage(bitrateNotification);
				message.Timestamp = UnixTimestamp.DateTimeToUnix(DateTime.UtcNow);
				if (!TrySendRtcpDataChannel(message))
				{
					Send(message);
				}
			}
		}

		/// <summary>
		/// Stamps the connection id, type and media id onto every outgoing message, overwriting any
		/// values already there. Once Complete has cleared the delegate, the new promise returned
		/// here is never settled, so continuations chained on it do not run.
		/// </summary>
		protected virtual Future<Message> Send(Message message)
		{
			message.ConnectionId = this.Id;
			message.ConnectionType = this.Type;
			message.MediaId = this.MediaId;
			if (null != _DoSend) return _DoSend(message);
			return new Promise<Message>();
		}

		public Future<ConnectionStats> GetStats()
		{
			return InternalConnection.GetStats();
		}

		/// <summary>
		/// Updates are refused in the Failing, Failed, Closing and Closed states. Exceptions thrown
		/// synchronously by DoUpdate, such as a refused direction, become rejections of the
		/// returned promise.
		/// </summary>
		public Future<object> Update(ConnectionConfig config)
		{
			Promise<object> promise = new Promise<object>();
			try
			{
				if (InternalConnection.State == ConnectionState.Failing ||
					InternalConnection.State == ConnectionState.Failed ||
					InternalConnection.State == ConnectionState.Closing ||
					InternalConnection.State == ConnectionState.Closed)
				{
					promise.Reject(new Exception(string.Format("Cannot update connection in {0} state. Connection updates are not allowed in the Failing, Failed, Closing or Closed states.", InternalConnection.State.ToString())));
				}
				else
				{
					DoUpdate(config, false, promise);
				}
			}
			catch (Exception ex)
			{
				promise.Reject(ex);
			}
			return promise;
		}

		/// <summary>
		/// The direction check runs only when a stream's requested direction differs from its
		/// current combined direction. The server flag is true for server-driven mute updates,
		/// which lets them pass the unmute block in the WebRTC path.
		/// </summary>
		private void DoUpdate(ConnectionConfig config, bool server, Promise<object> promise)
		{
			if ((this.AudioStream != null && config.AudioDirection != AudioDirection && !IsMediaDirectionAllowed(config.AudioDirection)) ||
				(this.VideoStream != null && config.VideoDirection != VideoDirection && !IsMediaDirectionAllowed(config.VideoDirection)))
			{
				throw new Exception(string.Format("{0} connection {1} does not allow the '{2}' direction.", Type.ToUpper(), Id, config.AudioDirection));
			}
			
			if(MediaProtocol == MediaProtocol.WebSockets)
            {
				DoUpdateWebSocketConnection(config, server, promise);
            }
			else
            {
				DoUpdateWebRtcConnection(config, server, promise);
            }
		}

		/// <summary>
		/// Always renegotiates first, even when nothing changed. Only after that succeeds are the
		/// tag, mute state, directions and encodings applied locally. No update message is sent to
		/// the gateway on this path.
		/// </summary>
		private void DoUpdateWebSocketConnection(ConnectionConfig config, bool server, Promise<object> promise)
        {
            SelfRenegotiate(config).Then(
                (_) =>
                {
					if (_Log.IsDebugEnabled)
                    {
						_Log.Debug($"Updating the internal config with: {config.ToJson()}");
					}
                    this.Tag = config.Tag;
                    if (this.AudioStream != null)
                    {
                        if (config.LocalAudioMuted != this.AudioStream.InputMuted)
                        {
							this.AudioStream.InputMuted = config.LocalAudioMuted;
						}

                        // Direction changes are applied by turning the send bit on or off: the
                        // local direction follows LocalAudioDisabled, and the remote direction's
                        // send bit follows RemoteAudioDisabled.
                        if (config.AudioDirection != AudioDirection)
                        {
                            if (config.LocalAudioDisabled != StreamDirectionHelper.IsSendDisabled(this.AudioStream.LocalDirection))
                            {
								this.AudioStream.LocalDirection = StreamDirectionHelper.SetSendDisabled(this.AudioStream.LocalDirection, config.LocalAudioDisabled);
							}

                            if (config.RemoteAudioDisabled != StreamDirectionHelper.IsSendDisabled(this.AudioStream.RemoteDirection))
                            {
								this.AudioStream.RemoteDirection = StreamDirectionHelper.SetSendDisabled(this.AudioStream.RemoteDirection, config.RemoteAudioDisabled);
							}
                        }

                        // Overwrite the negotiated settings with the new ones.
                        if (config.RemoteAudioEncoding != this.AudioStream.RemoteEncoding)
                        {
							this.AudioStream.RemoteEncoding = config.RemoteAudioEncoding;
						}
					}
                    if (this.VideoStream != null)
                    {
                        if (config.LocalVideoMuted != this.VideoStream.InputMuted)
                        {
							this.VideoStream.InputMuted = config.LocalVideoMuted;
						}

                        if (config.VideoDirection != VideoDirection)
                        {
                            if (config.LocalVideoDisabled != StreamDirectionHelper.IsSendDisabled(this.VideoStream.LocalDirection))
                            {
								this.VideoStream.LocalDirection = StreamDirectionHelper.SetSendDisabled(this.VideoStream.LocalDirection, config.LocalVideoDisabled);
							}

                            if (config.RemoteVideoDisabled != StreamDirectionHelper.IsSendDisabled(this.VideoStream.RemoteDirection))
                            {
								this.VideoStream.RemoteDirection = StreamDirectionHelper.SetSendDisabled(this.VideoStream.RemoteDirection, config.RemoteVideoDisabled);
							}
                        }
                        // Overwrite the negotiated settings with the new ones.
                        if (config.RemoteVideoEncoding != this.VideoStream.RemoteEncoding)
                        {
							this.VideoStream.RemoteEncoding = config.RemoteVideoEncoding;
						}
                    }

                    promise.Resolve(null);
                },
                (Exception exception) =>
                {
                    promise.Reject(exception);
                });
        }

		/// <summary>
		/// Tag, mute and encoding changes only require telling the gateway, while direction changes
		/// also require renegotiation. When neither applies, the promise resolves without sending
		/// any message.
		/// </summary>
		private void DoUpdateWebRtcConnection(ConnectionConfig config, bool server, Promise<object> promise)
		{
			bool fireUpdate = false;
			bool renegotiate = false;

			if (config.Tag != Tag)
			{
				fireUpdate = true;
			}

			if (this.AudioStream != null)
			{
				// Unless the update comes from the server, an unmute request is turned back into
				// muted while unmuting is disabled. The caller's config object is changed in
				// place.
				if (AudioUnmuteDisabled && !config.LocalAudioMuted && !server)
				{
					_Log.Info("Local audio unmuting is not allowed.");
					config.LocalAudioMuted = true;
				}

				if (config.LocalAudioMuted != this.AudioStream.InputMuted)
				{
					fireUpdate = true;
				}

				if (config.AudioDirection != LocalAudioDirection)
				{
					renegotiate = true;
				}

				// An encoding that has not changed is cleared from the config before it is sent.
				if (config.RemoteAudioEncoding != this.AudioStream.RemoteEncoding)
				{
					fireUpdate = true;
				}
				else
				{
					config.RemoteAudioEncoding = null;
				}
			}

			if (this.VideoStream != null)
			{
				if (VideoUnmuteDisabled && !config.LocalVideoMuted && !server)
				{
					_Log.Info("Local video unmuting is not allowed.");
					config.LocalVideoMuted = true;
				}

				if (config.LocalVideoMuted != this.VideoStream.InputMuted)
				{
					fireUpdate = true;
				}

				if (config.VideoDirection != LocalVideoDirection)
				{
					renegotiate = true;
				}

				if (config.RemoteVideoEncoding != this.VideoStream.RemoteEncoding)
				{
					fireUpdate = true;
				}
				else
				{
					config.RemoteVideoEncoding = null;
				}
			}

			// Renegotiation, if needed, finishes before the update message is sent. Local state
			// changes only after a reply that is not an Error; an Error reply rejects with its
			// payload as the message.
			if (fireUpdate || renegotiate)
			{
				Future<object> promise2 = null;
				if (renegotiate)
				{
					promise2 = SelfRenegotiate(config);
				}
				else
				{
					promise2 = PromiseBase<object>.ResolveNow<object>(null);
				}

				promise2.Then(
					(object _) =>
					{
						Send(DoCreateUpdateMessage(config)).Then(delegate (Message message)
						{
							if (message != null && message.Type == MessageType.Error)
							{
								promise.Reject(new Exception(message.Payload));
							}
							else
							{
								Tag = config.Tag;

								if (this.AudioStream != null)
								{
									if (config.LocalAudioMuted != this.AudioStream.InputMuted)
									{
										this.AudioStream.InputMuted = config.LocalAudioMuted;
									}

									// Overwrite the negotiated settings with the new ones.
									if (config.RemoteAudioEncoding != this.AudioStream.RemoteEncoding)
									{
										this.AudioStream.RemoteEncoding = config.RemoteAudioEncoding;
									}
								}

								if (this.VideoStream != null)
								{
									if (config.LocalVideoMuted != this.VideoStream.InputMuted)
									{
										this.VideoStream.InputMuted = config.LocalVideoMuted;
									}

									// Overwrite the negotiated settings with the new ones.
									if (config.RemoteVideoEncoding != this.VideoStream.RemoteEncoding)
									{
										this.VideoStream.RemoteEncoding = config.RemoteVideoEncoding;
									}
								}

								promise.Resolve(null);
							}
						}, delegate (Exception ex)
						{
							promise.Reject(ex);
						});
					},
					delegate (Exception ex)
					{
						promise.Reject(ex);
					});
			}
			else
			{
				promise.Resolve(null);
			}
		}

		/// <summary>
		/// Subclasses can change how the update message is built; the base version wraps the
		/// config's JSON.
		/// </summary>
		protected virtual Message DoCreateUpdateMessage(ConnectionConfig config)
		{
			return Message.CreateUpdateMessage(config.ToJson());
		}

		internal void RaiseRemoteUpdate(ConnectionInfo oldConnectionInfo, ConnectionInfo newConnectionInfo)
		{
			var t = OnRemoteUpdate;
			if (t != null)
			{
				t(oldConnectionInfo, newConnectionInfo);
			}
		}

		/// <summary>
		/// Applies a remote peer's new info. Exceptions thrown while starting the work become
		/// rejections.
		/// </summary>
		internal Future<object> UpdateConnection(ConnectionInfo oldInfo, ConnectionInfo newInfo)
		{
			Promise<object> promise = new Promise<object>();
			try
			{
				DoUpdateConnection(oldInfo, newInfo, promise);
			}
			catch (Exception ex)
			{
				promise.Reject(ex);
			}
			return promise;
		}

		/// <summary>
		/// The remote side's local mute becomes this side's remote mute. Both info objects get
		/// their Remote*Muted fields overwritten with their Local*Muted values, so OnRemoteUpdate
		/// handlers see matching fields.
		/// </summary>
		private void DoUpdateConnection(ConnectionInfo oldInfo, ConnectionInfo newInfo, Promise<object> promise)
		{
			bool renegotiate = false;

			if (RemoteAudioMuted != newInfo.LocalAudioMuted)
			{
				_Log.Info(Id, string.Format("Remote connection {0} has {1} their audio stream.", oldInfo.Id, newInfo.LocalAudioMuted ? "muted" : "unmuted"));
				RemoteAudioMuted = newInfo.LocalAudioMuted;
			}
			if (RemoteVideoMuted != newInfo.LocalVideoMuted)
			{
				_Log.Info(Id, string.Format("Remote connection {0} has {1} their video stream.", oldInfo.Id, newInfo.LocalVideoMuted ? "muted" : "unmuted"));
				RemoteVideoMuted = newInfo.LocalVideoMuted;
			}
			oldInfo.RemoteAudioMuted = oldInfo.LocalAudioMuted;
			oldInfo.RemoteVideoMuted = oldInfo.LocalVideoMuted;
			newInfo.RemoteAudioMuted = newInfo.LocalAudioMuted;
			newInfo.RemoteVideoMuted = newInfo.LocalVideoMuted;

			// Only peer connections compare directions. Any mismatch between what one side sends
			// and what the other receives forces a renegotiation with the current Config. For
			// example, if the remote's new audio direction disables sending while this side's
			// AudioDirection still receives, the first check sets renegotiate.
			if (Type == ConnectionType.Peer)
			{
				if (StreamDirectionHelper.IsReceiveDisabled(AudioDirection) != StreamDirectionHelper.IsSendDisabled(newInfo.AudioDirection))
				{
					_Log.Info(Id, string.Format("Remote connection {0} has {1} their audio stream.", oldInfo.Id, StreamDirectionHelper.IsSendDisabled(newInfo.AudioDirection) ? "disabled" : "enabled"));
					renegotiate = true;
				}
				if (StreamDirectionHelper.IsReceiveDisabled(VideoDirection) != StreamDirectionHelper.IsSendDisabled(newInfo.VideoDirection))
				{
					_Log.Info(Id, string.Format("Remote connection {0} has {1} their video stream.", oldInfo.Id, StreamDirectionHelper.IsSendDisabled(newInfo.VideoDirection) ? "disabled" : "enabled"));
					renegotiate = true;
				}
				if (StreamDirectionHelper.IsSendDisabled(AudioDirection) != StreamDirectionHelper.IsReceiveDisabled(newInfo.AudioDirection))
				{
					_Log.Info(Id, string.Format("Remote connection {0} has {1} your audio stream.", oldInfo.Id, StreamDirectionHelper.IsReceiveDisabled(newInfo.AudioDirection) ? "disabled" : "enabled"));
					renegotiate = true;
				}
				if (StreamDirectionHelper.IsSendDisabled(VideoDirection) != StreamDirectionHelper.IsReceiveDisabled(newInfo.VideoDirection))
				{
					_Log.Info(Id, string.Format("Remote connection {0} has {1} your video stream.", oldInfo.Id, StreamDirectionHelper.IsReceiveDisabled(newInfo.VideoDirection) ? "disabled" : "enabled"));
					renegotiate = true;
				}
			}

			Future<object> promise2;
			if (renegotiate)
			{
				_Log.Debug(Id, "Conducting self-renegotiation...");
				promise2 = SelfRenegotiate(Config);
			}
			else
			{
				promise2 = PromiseBase<object>.ResolveNow<object>(null);
			}

			// OnRemoteUpdate is raised only after any renegotiation has succeeded. A failed
			// renegotiation rejects the promise and raises no event.
			promise2.Then(
				delegate (object _)
				{
					RaiseRemoteUpdate(oldInfo, newInfo);
					promise.Resolve(null);
				},
				delegate (Exception ex)
				{
					promise.Reject(ex);
				});
		}

		/// <summary>
		/// The cancel flag is checked before and after taking the lock, so a cancel that happens in
		/// between is still respected. Each tick is scheduled from the previous tick's completion,
		/// so the interval is measured from when the stats arrive.
		/// </summary>
		private void ScheduleStatsEvent()
		{
			if (!_StatsEventCancelled)
			{
				lock (_StatsEventLock)
				{
					if (!_StatsEventCancelled)
					{
						_StatsEventTimer = new TimeoutTimer(RaiseStatsEvent);
						_StatsEventTimer.Start(StatsEventInterval);
					}
				}
			}
		}

		/// <summary>
		/// Updates MediaQuality and NetworkQuality from the fetched stats and raises the three
		/// events in order. It reschedules after both success and failure, so one failed stats call
		/// does not stop the cycle.
		/// </summary>
		private void RaiseStatsEvent(object state)
		{
			if (!_StatsEventCancelled)
			{
				InternalConnection.GetStats().Then(delegate (ConnectionStats stats)
				{
					var t = OnStats;
					if (t != null)
					{
						t(stats);
					}

					MediaQuality = stats.MediaQuality;
					var t2 = OnMediaQuality;
					if (t2 != null)
					{
						t2(MediaQuality);
					}

					NetworkQuality = stats.NetworkQuality;
					var t3 = OnNetworkQuality;
					if (t3 != null)
					{
						t3(NetworkQuality);
					}

					this.ScheduleStatsEvent();
				}, delegate (Exception ex)
				{
					_Log.Warn(Id, "Could not raise stats.", ex);
					this.ScheduleStatsEvent();
				});
			}
		}

		/// <summary>
		/// Setting the flag is permanent, so stats events cannot restart on this instance.
		/// </summary>
		private void TryCancelStatsEvent()
		{
			if (!_StatsEventCancelled)
			{
				lock (_StatsEventLock)
				{
					if (!_StatsEventCancelled)
					{
						_StatsEventCancelled = true;
						if (_StatsEventTimer != null)
						{
							_StatsEventTimer.Stop();
							_StatsEventTimer = null;
						}
					}
				}
			}
		}

		private void ScheduleStatsReport()
		{
			if (!_StatsReportCancelled)
			{
				lock (_StatsReportLock)
				{
					if (!_StatsReportCancelled)
					{
						_StatsReportTimer = new TimeoutTimer(SendStatsReport);
						_StatsReportTimer.Start(StatsReportInterval);
					}
				}
			}
		}

		private void SendStatsReport(object state)
		{
			if (!_StatsReportCancelled)
			{
				SendConnectionEvent(EventType.ConnectionStats).Then(delegate (object _)
				{
					this.ScheduleStatsReport();
				}, delegate (Exception ex)
				{
					_Log.Warn(Id, string.Format("Could not send {0} event.", EventType.ConnectionStats), ex);
					this.ScheduleStatsReport();
				});
			}
		}

		/// <summary>
		/// Returns true only for the call that actually cancels. ProcessStateChangeEvent uses that
		/// to send exactly one final stats report.
		/// </summary>
		private bool TryCancelStatsReport()
		{
			if (!_StatsReportCancelled)
			{
				lock (_StatsReportLock)
				{
					if (!_StatsReportCancelled)
					{
						_StatsReportCancelled = true;
						if (_StatsReportTimer != null)
						{
							_StatsReportTimer.Stop();
							_StatsReportTimer = null;
						}
						return true;
					}
				}
			}

			return false;
		}

		private Future<object> SendConnectionEvent(string eventType)
		{
			Promise<object> promise = new Promise<object>();
			DoSendConnectionEvent(promise, new EventInfo(eventType));
			return promise;
		}

		/// <summary>
		/// A stats event fetches fresh stats and fills the info from them and from the previous
		/// report. Any other event type sends only the current Info.
		/// </summary>
		private void DoSendConnectionEvent(Promise<object> promise, EventInfo eventInfo)
		{
			if (eventInfo.Type == EventType.ConnectionStats)
			{
				InternalConnection.GetStats().Then(delegate (ConnectionStats stats)
				{
					eventInfo.Connection = this.Info;
					lock (_LastSendStatsLock)
					{
						eventInfo.Connection.PopulateInfo(stats, _LastSendStats, eventInfo.Type);
						_LastSendStats = stats;
					}
					SendConnectionEventMessage(promise, eventInfo);
				}, delegate (Exception ex)
				{
					promise.Reject(ex);
				});
			}
			else
            {
				eventInfo.Connection = this.Info;
				SendConnectionEventMessage(promise, eventInfo);
            }
		}

		/// <summary>
		/// Legacy properties are left out of the serialized info. The promise resolves on any
		/// reply, whatever it contains.
		/// </summary>
		private void SendConnectionEventMessage(Promise<object> promise, EventInfo eventInfo)
		{
			if (eventInfo.Connection != null)
			{
				eventInfo.Connection.SerializeLegacyProperties = false;
			}
			Send(Message.CreateEventMessage(eventInfo.ToJson())).Then(delegate (Message message)
			{
				promise.Resolve(null);
			}, delegate (Exception ex)
			{
				promise.Reject(ex);
			});
		}

		/// <summary>
		/// Steps run in this order: record in the ledger; on Closing, Closed, Failing or Failed,
		/// cancel both stats timers and send one last stats report; detach handlers on Closed or
		/// Failed; then send the state event. The stats timers start only after the Connected event
		/// has been sent, whether or not the send succeeded.
		/// </summary>
		private void ProcessStateChangeEvent(ConnectionState state)
		{
			this.ConnectionStateLedger.RecordConnectionState(state);

			if (state == ConnectionState.Closing || state == ConnectionState.Closed
				|| state == ConnectionState.Failing || state == ConnectionState.Failed)
			{
				this.TryCancelStatsEvent();
				if (this.TryCancelStatsReport())
				{
					try
					{
						// Only exceptions thrown synchronously are caught here; the returned
						// promise is not observed.
						this.SendConnectionEvent(EventType.ConnectionStats);
					}
					catch (Exception ex)
					{
						_Log.Debug(Id, "Could not send final connection stats event.", ex);
					}
				}
			}

			if (state == ConnectionState.Closed || state == ConnectionState.Failed)
			{
				// Log the connection state ledger
				_Log.Info("Significant Connection events: " + ConnectionStateLedger.ToString());

				// Ensure the connection no longer references this object after it is closed.
				// It may no longer have a reference to this object, permitting it to be garbage collected.
				this.DetachInternalEventHandlers();
			}
			else if (state == ConnectionState.Connected)
            {
				// Log the connection state ledger
				_Log.Info("Significant Connection events: " + ConnectionStateLedger.ToString());
			}

			SendConnectionEvent(EventType.FromConnectionState(state)).Then(delegate (object _)
			{
				if (state == ConnectionState.Connected)
				{
					this.ScheduleStatsEvent();
					this.ScheduleStatsReport();
				}
			}, delegate (Exception ex)
			{
				_Log.Warn(Id, string.Format("Could not send {0} event.", EventType.FromConnectionState(state)), ex);
				if (state == ConnectionState.Connected)
				{
					this.ScheduleStatsEvent();
					this.ScheduleStatsReport();
				}
			});
		}

		/// <summary>
		/// Connection events are sent before the shared lock is taken. Under the lock, the open
		/// promise is settled: Connected resolves it, and Failed or Closed rejects it, appending
		/// the error description when one exists. On Closed or Failed the stream discard handlers
		/// are removed, and OnStateChange handlers run while the lock is held.
		/// </summary>
		private void OnInternalConnectionStateChange(Connection internalConnection)
		{
			ProcessStateChangeEvent(internalConnection.State);

			lock (_Lock)
			{
				if (OpenPromise != null)
				{
					if (internalConnection.State == ConnectionState.Connected)
					{
						Promise<object> promise = OpenPromise;
						OpenPromise = null;
						promise.ResolveAsync(null);
					}
					else if (internalConnection.State == ConnectionState.Failed)
					{
						if (internalConnection.Error == null)
						{
							RejectOpenPromise(new Exception("Connection failed."));
						}
						else
						{
							RejectOpenPromise(new Exception(string.Format("Connection failed. ({0})", internalConnection.Error.GetDescription())));
						}
					}
					else if (internalConnection.State == ConnectionState.Closed)
					{
						if (internalConnection.Error == null)
						{
							RejectOpenPromise(new Exception("Connection closed."));
						}
						else
						{
							RejectOpenPromise(new Exception(string.Format("Connection closed. ({0})", internalConnection.Error.GetDescription())));
						}
					}
				}

				if (internalConnection.State == ConnectionState.Closed || internalConnection.State == ConnectionState.Failed)
				{
					if (this.AudioStream != null)
					{
						this.AudioStream.OnDiscardOutboundDtmfTones -= this.ProcessOnDiscardOutboundDtmfTones;
						this.AudioStream.OnDiscardBitrateRequest -= this.ProcessOnDiscardBitrateRequest;
						this.AudioStream.OnDiscardBitrateNotification -= this.ProcessOnDiscardBitrateNotification;
					}

					if (this.VideoStream != null)
					{
						this.VideoStream.OnDiscardKeyFrameRequest -= this.ProcessOnDiscardKeyFrameRequest;
						this.VideoStream.OnDiscardBitrateRequest -= this.ProcessOnDiscardBitrateRequest;
						this.VideoStream.OnDiscardBitrateNotification -= this.ProcessOnDiscardBitrateNotification;
					}
				}

				var t = OnStateChange;
				if (t != null)
				{
					t(this);
				}
			}
		}

		/// <summary>
		/// The signalling, gathering and ICE state events are also raised under the shared lock, so
		/// they never overlap with OnStateChange.
		/// </summary>
		private void OnInternalConnectionSignallingStateChange(Connection internalConnection)
		{
			if (internalConnection != null)
			{
				lock (_Lock)
				{
					var t = OnSignallingStateChange;
					if (t != null)
					{
						t(this);
					}
				}
			}
		}

		private void OnInternalConnectionGatheringStateChange(Connection internalConnection)
		{
			if (internalConnection != null)
			{
				lock (_Lock)
				{
					var t = OnGatheringStateChange;
					if (t != null)
					{
						t(this);
					}
				}
			}
		}

		private void OnInternalConnectionIceConnectionStateChange(Connection internalConnection)
		{
			if (internalConnection != null)
			{
				lock (_Lock)
				{
					var t = OnIceConnectionStateChange;
					if (t != null)
					{
						t(this);
					}
				}
			}
		}

		/// <summary>
		/// Description events are raised without taking the lock.
		/// </summary>
		private void OnInternalConnectionLocalDescription(Connection internalConnection, SessionDescription localDescription)
		{
			if (internalConnection != null)
			{
				var t = OnLocalDescription;
				if (t != null)
				{
					t(this, localDescription);
				}
			}
		}

		private void OnInternalConnectionRemoteDescription(Connection internalConnection, SessionDescription remoteDescription)
		{
			if (internalConnection != null)
			{
				var t = OnRemoteDescription;
				if (t != null)
				{
					t(this, remoteDescription);
				}
			}
		}

		/// <summary>
		/// Private subscribers are notified before the public monitoring strategy. Either may be
		/// null.
		/// </summary>
		private void OnInternalConnectionRoundTripTime(int roundTripTime)
		{
			Action1<int> onRoundTripTimeSubscribers = _onRoundTripTime;
			if(onRoundTripTimeSubscribers != null)
            {
				onRoundTripTimeSubscribers(roundTripTime);
            }

			Action1<int> roundTripTimeStrategy = RttMonitoringStrategy;
			if(roundTripTimeStrategy != null)
            {
				roundTripTimeStrategy(roundTripTime);
            }
		}

		/// <summary>
		/// Null means no strategy runs. DefaultRTTMonitoringStrategy or NoRttMonitoringStrategy can
		/// be assigned.
		/// </summary>
		public Action1<int> RttMonitoringStrategy { get; set; }

		/// <summary>
		/// Creates the monitor on the first sample, keyed by connection id, and subscribes the
		/// warning handler. DoClose drops the monitor, so a sample arriving later would create a
		/// new one.
		/// </summary>
		public void DefaultRTTMonitoringStrategy (int rtt)
        {
			if(null == this._metricMonitor)
            {
				this._metricMonitor = new MetricMonitor(this.Id);
				this._metricMonitor.OnStateChange += this.MetricMonitorOnStateChange;
			}
			this._metricMonitor?.Add(rtt);
		}

		protected virtual void MetricMonitorOnStateChange(MetricMonitorStateChangeEventArgs eventArgs)
		{
			_Log.Warn(this.Id, $"The latest round trip time {eventArgs.Value.ToString()} exceeded the threshhold of {eventArgs.Threshold.ToString()} with a trend slope of {eventArgs.Trend.ToString(CultureInfo.InvariantCulture)}");
		}

		public void NoRttMonitoringStrategy(int rtt)
        {
			// Do not perform any strategy.
        }

		/// <summary>
		/// Raises the event first, then sends the candidate in the subclass's format. Send failures
		/// are only logged.
		/// </summary>
		protected void RaiseLocalCandidate(Candidate localCandidate)
		{
			var t = OnLocalCandidate;
			if (t != null)
			{
				t(this, localCandidate);
			}

			Send(CreateCandidateMessage(localCandidate)).Fail(delegate (Exception ex)
			{
				_Log.Error(Id, "Could not send candidate message.", ex);
			});
		}

		protected void RaiseRemoteCandidate(Candidate remoteCandidate)
		{
			var t = OnRemoteCandidate;
			if (t != null)
			{
				t(this, remoteCandidate);
			}
		}

		private Message CreateCandidateMessage(Candidate candidate)
		{
			return DoCreateCandidateMessage(candidate);
		}

		private Message CreateCloseMessage()
		{
			return DoCreateCloseMessage();
		}

		protected abstract bool IsMediaDirectionAllowed(string direction);

		protected abstract Message DoCreateCandidateMessage(Candidate candidate);

		protected abstract Message DoCreateCloseMessage();

		protected abstract void DoOpen();

		/// <summary>
		/// True when no video re-enable timer is pending. EnableVideoAttempt uses it to avoid
		/// scheduling a second one.
		/// </summary>
		private volatile bool _EnableVideoTimerComplete = true;
		private readonly object _EnableVideoTimerLock = new object();
		private TimeoutTimer _EnableVideoTimer;

		/// <summary>
		/// Registers the promise under the lock; a second call while one is still pending throws
		/// and returns a rejected promise. The first retry delay is the larger of
		/// MinNoMediaServerRetryBackoff and 50, which is 1000 ms with the defaults, and the retry
		/// window starts now. The returned promise is settled later by the state change handler or
		/// by RejectOpenPromise.
		/// </summary>
		public Future<object> Open()
		{
			try
			{
				Promise<object> openPromise = new Promise<object>();
				lock (_Lock)
				{
					if (OpenPromise != null)
					{
						throw new Exception("Open can only be called once.");
					}
					OpenPromise = openPromise;
				}

				_Log.Debug(Id, "Opening connection.");

				_SendMediaIntentionBackoff = this.MinNoMediaServerRetryBackoff > _MinSendMediaIntentionBackoff ? this.MinNoMediaServerRetryBackoff : _MinSendMediaIntentionBackoff;
				_SendMediaIntentionTimeout = this.NoMediaServerTimeout;
				_SendMediaIntentionTimestamp = ManagedStopwatch.GetTimestamp();

                if (this.UseWebSocketsForMedia)
                {
					Error ewscError = this.VerifyWssMediaConnectionsAllowed();
					if (ewscError != null)
					{
						// The caller receives a newly rejected promise with the error message
						// instead of openPromise.
						Promise<object> promise = new Promise<object>();
						promise.Reject(new Exception(ewscError.Message));
						return promise;
					}
                    else
                    {
						// The base version of DoCreateUseWebSocketServiceMessage throws, so on
						// this path the outer catch returns a rejected promise unless a subclass
						// overrides it.
						this.PrepareMediaForWss();
					}
				}
                else
                {
					this.SendMediaIntent();
				}

				return openPromise;
			}
			catch (Exception ex)
			{
				Promise<object> promise = new Promise<object>();
				promise.Reject(ex);
				return promise;
			}
		}

		/// <summary>
		/// Returns null when WebSocket media is allowed. When it is refused, the internal
		/// connection is moved to Failing with the error and then to Failed before the error is
		/// returned.
		/// </summary>
		private Error VerifyWssMediaConnectionsAllowed()
		{
			Error ewscError = null;

			// neither set: the WebSocket media server is asked of the gateway; only one of the two set is refused
			if((this.WmsConnectionToken == null) != (this.WmsAddress == null))
            {
				ewscError = new Error(ErrorCode.WebSocketMediaConnectionsNotAllowed, "WebSocket Media Connections are not allowed or not supported for this application.");
				Connection c = this.InternalConnection;
				if (null != c)
				{
					c.SetState(ConnectionState.Failing, ewscError);
					c.SetState(ConnectionState.Failed, null);
				}
			}

			return ewscError;
		}

		/// <summary>
		/// The intents from the gateway's last media intent response, stored by RestrictVideo.
		/// </summary>
		protected internal string[] MediaIntents { get; private set; }

		/// <summary>
		/// Does nothing once the connection is closing, closed, failing or failed. With a valid
		/// range the delay is random between Min and Max and at least 50; otherwise it is the
		/// larger of Min and 50. It is then capped at half the timeout, so the defaults give 1000
		/// to 1500 ms, while a 1000 ms timeout caps it at 500. The delay is used if this new
		/// attempt also meets no media server.
		/// </summary>
		private void RetrySendMediaIntention(object state)
		{
			if (this.State != ConnectionState.Closing && this.State != ConnectionState.Closed && this.State != ConnectionState.Failing && this.State != ConnectionState.Failed)
			{
				if (this.MinNoMediaServerRetryBackoff > 0 && this.MaxNoMediaServerRetryBackoff > 0 && this.MaxNoMediaServerRetryBackoff > this.MinNoMediaServerRetryBackoff)
				{
					_SendMediaIntentionBackoff = this.Randomizer.Next(this.MinNoMediaServerRetryBackoff, this.MaxNoMediaServerRetryBackoff);
					_SendMediaIntentionBackoff = MathAssistant.Max(_SendMediaIntentionBackoff, _MinSendMediaIntentionBackoff);
				}
				else
				{
					_SendMediaIntentionBackoff = this.MinNoMediaServerRetryBackoff > _MinSendMediaIntentionBackoff ? this.MinNoMediaServerRetryBackoff : _MinSendMediaIntentionBackoff;
				}

				_SendMediaIntentionBackoff = MathAssistant.Min(_SendMediaIntentionBackoff, _SendMediaIntentionTimeout / 2);
				SendMediaIntent();
			}
		}

		/// <summary>
		/// Applies each video intent to the video stream and ignores the others; a null list counts
		/// as empty. Without a video stream it returns early, leaving the ledger and MediaIntents
		/// unchanged.
		/// </summary>
		private void RestrictVideo(Message message)
		{
			VideoStream videoStream = this.VideoStream;
			if (videoStream == null)
			{
				return;
			}

			string[] mediaIntents = message.MediaIntents;
			foreach (string intentString in mediaIntents ?? new string[0])
			{
				MediaIntent mediaIntent = MediaIntent.Parse(intentString);
				if (mediaIntent.IsVideo)
				{
					videoStream.Restrict(mediaIntent);
				}
			}

			ConnectionStateLedger.RecordMediaIntent(State, false);
			MediaIntents = mediaIntents;
		}

		/// <summary>
		/// Path for a gateway that does not answer media intents. It starts its own retry window
		/// and delay the same way Open does.
		/// </summary>
		private void FallbackToIceServers()
		{
			if (DisableAutomaticIceServers)
			{
				DoOpen();
				return;
			}

			_SendIceServersBackoff = this.MinNoMediaServerRetryBackoff > _MinSendIceServersBackoff ? this.MinNoMediaServerRetryBackoff : _MinSendIceServersBackoff;
			_SendIceServersTimeout = this.NoMediaServerTimeout;
			_SendIceServersTimestamp = ManagedStopwatch.GetTimestamp();

			SendIceServers();
		}

		/// <summary>
		/// Computes its delay with the same rules as RetrySendMediaIntention, using the ICE server
		/// fields.
		/// </summary>
		private void RetrySendIceServers(object state)
		{
			if (this.State != ConnectionState.Closing && this.State != ConnectionState.Closed && this.State != ConnectionState.Failing && this.State != ConnectionState.Failed)
			{
				if (this.MinNoMediaServerRetryBackoff > 0 && this.MaxNoMediaServerRetryBackoff > 0 && this.MaxNoMediaServerRetryBackoff > this.MinNoMediaServerRetryBackoff)
				{
					_SendIceServersBackoff = this.Randomizer.Next(this.MinNoMediaServerRetryBackoff, this.MaxNoMediaServerRetryBackoff);
					_SendIceServersBackoff = MathAssistant.Max(_SendIceServersBackoff, _MinSendIceServersBackoff);
				}
				else
				{
					_SendIceServersBackoff = this.MinNoMediaServerRetryBackoff > _MinSendIceServersBackoff ? this.MinNoMediaServerRetryBackoff : _MinSendIceServersBackoff;
				}

				_SendIceServersBackoff = MathAssistant.Min(_SendIceServersBackoff, _SendIceServersTimeout / 2);
				SendIceServers();
			}
		}

		/// <summary>
		/// A null reply or a failed send still goes on to DoOpen, without automatic ICE servers. An
		/// IceServers reply is merged in first. A no-media-servers error inside the window
		/// schedules a retry. Any other reply, such as a reject, goes to ProcessMessage.
		/// </summary>
		private void SendIceServers()
		{
			_Log.Debug(Id, "Getting ICE servers.");
			Send(Message.CreateIceServersMessage()).Then(delegate (Message response)
			{
				if (response == null)
				{
					_Log.Warn(Id, "Could not get ICE servers.");
					DoOpen();
				}
				else if (response.Type == MessageType.IceServers)
				{
					ProcessIceServers(response);
					_Log.Warn("Connecting to Gateway using the earlier version of protocol succeeded. You are using a newer client connecting to an older Gateway and Media Server. Please consider upgrading servers.");
					DoOpen();
				}
				else if (response.IsError(ErrorType.ServerNoMediaServersAvailable) && ManagedStopwatch.GetTimestamp() - _SendIceServersTimestamp < _SendIceServersTimeout * Constants.TicksPerMillisecond)
				{
					this.RaiseNoMediaServersAvailable(new NoMediaServersAvailableEventArgs(_SendIceServersBackoff));
					_Log.Warn(Id, string.Format("No Media Servers are available to get ICE servers. Trying again after {0} milliseconds...", (_SendIceServersBackoff).ToString()));
					_SendIceServersBackoffTimer = new TimeoutTimer(RetrySendIceServers);
					_SendIceServersBackoffTimer.Start(_SendIceServersBackoff);
				}
				else
				{
					ProcessMessage(response);
				}
			}, delegate (Exception ex)
			{
				_Log.Warn(Id, "Could not get ICE servers.", ex);
				DoOpen();
			});
		}

		/// <summary>
		/// Automatic servers are placed first and any servers already configured are appended, and
		/// the combined array replaces IceServers. OnAutomaticIceServers is raised only when at
		/// least one automatic server arrived.
		/// </summary>
		protected virtual void ProcessIceServers(Message message)
		{
			List<IceServer> iceServers = new List<IceServer>();
			IceServerCollection autoIceServers = new IceServerCollection();
			autoIceServers.AddMany(IceServer.FromJsonArray(message.Payload));
			
			if (autoIceServers.Count > 0)
			{
				var onAutomaticIceServers = this.OnAutomaticIceServers;
				if (onAutomaticIceServers != null)
				{
					onAutomaticIceServers(this, autoIceServers);
				}

				iceServers.AddRange(autoIceServers.Values);
			}

			var iceServerArray = IceServers;
			if (iceServerArray != null)
			{
				iceServers.AddRange(iceServerArray);
			}

			IceServers = iceServers.ToArray();
		}

		private void RejectOpenPromise(Exception ex)
		{
			if (OpenPromise != null)
			{
				Promise<object> promise = OpenPromise;
				OpenPromise = null;
				promise.RejectAsync(ex);
			}
		}

		/// <summary>
		/// Without a video stream the intent list is null. Otherwise the stream generates one
		/// intent, and a null intent or a generation failure rejects the open promise instead of
		/// sending anything.
		/// </summary>
		private void SendMediaIntent()
		{
			_Log.Debug(Id, "Sending MediaIntent.");
	
			VideoStream videoStream = this.VideoStream;
			if (videoStream == null)
			{
				DoSendMediaIntent(null);
			}
			else
			{
				videoStream.GenerateMediaIntent().Then(delegate (MediaIntent intent)
				{
					if (intent == null)
					{
						_Log.Warn(Id, "Could not generate MediaIntent. Cannot send Offer.");
						RejectOpenPromise(new Exception("Could not generate MediaIntent."));
					}
					else
					{
						// The video stream's generated intent is used as a VideoIntent for logging
						// the resolution and frame rate.
						VideoIntent videoIntent = (VideoIntent)intent;
						if (videoIntent.Resolution != null)
						{
							_Log.Debug(Id, string.Format("Local peer intends to send video with {0} at {1} fps", videoIntent.Resolution.ToString(), videoIntent.FrameRate.ToString()));
						} else if (videoStream.LocalDirection == StreamDirection.SendOnly || videoStream.LocalDirection == StreamDirection.SendReceive)
						{
							_Log.Debug(Id, string.Format("Local peer intends to send video with not yet set resolution at {0} fps", videoIntent.FrameRate.ToString()));
						}

						DoSendMediaIntent(new string[] { intent.Serialize() });
					}
				}).Fail(delegate (Exception e)
				{
					_Log.Warn(Id, "Could not generate MediaIntent. Cannot send Offer.", e);
					RejectOpenPromise(e);
				});
			}
		}

		/// <summary>
		/// Asks for ICE servers unless DisableAutomaticIceServers is set. A null reply is treated
		/// as an older gateway and falls back to the ICE server request. A MediaIntentResponse is
		/// processed and then DoOpen runs. A no-media-servers error inside the window raises the
		/// event and schedules a retry. A failed send rejects the open promise, unlike the ICE
		/// server path, which opens anyway.
		/// </summary>
		private void DoSendMediaIntent(string[] videoIntents)
		{
			ConnectionStateLedger.RecordMediaIntent(State, true);
			Send(Message.CreateMediaIntentMessage(!DisableAutomaticIceServers, videoIntents)).Then(delegate (Message response)
			{
				if (response == null)
				{
					_Log.Warn("Could not process Gateway response when sending MediaIntent. Are you trying to connect to an older gateway? Will try to fall back to earlier protocol version.");
					this.FallbackToIceServers();
				}
				else if (response.Type == MessageType.MediaIntentResponse)
				{
					ProcessMediaIntentResponse(response);
					DoOpen();
				}
				else if (response.IsError(ErrorType.ServerNoMediaServersAvailable) && ManagedStopwatch.GetTimestamp() - _SendMediaIntentionTimestamp < _SendMediaIntentionTimeout * Constants.TicksPerMillisecond)
				{
					this.RaiseNoMediaServersAvailable(new NoMediaServersAvailableEventArgs(_SendMediaIntentionBackoff));
					_Log.Warn(Id, string.Format("No Media Servers are available to get ICE servers and process MediaIntent. Trying again after {0} milliseconds...", _SendMediaIntentionBackoff.ToString()));
					_SendMediaIntentBackoffTimer = new TimeoutTimer(RetrySendMediaIntention);
					_SendMediaIntentBackoffTimer.Start(_SendMediaIntentionBackoff);
				}
				else
				{
					ProcessMessage(response);
				}
			}, delegate (Exception ex)
			{
				_Log.Warn(Id, "Could not get server response to MediaIntent. Cannot send Offer.", ex);
				this.RejectOpenPromise(ex);
			});
		}

		/// <summary>
		/// Merges ICE servers the same way as ProcessIceServers, then applies video restrictions.
		/// For Sfu and Mcu connections, a server ban on host candidates changes the policy from All
		/// to NoHost unless the caller set the policy. The change is made on the internal
		/// connection directly, so _IceGatherPolicySet stays false.
		/// </summary>
		protected virtual void ProcessMediaIntentResponse(Message message)
		{
			var iceServers = new List<VALMEBEX.BelneLio.IceServer>();
			var autoIceServers = new VALMEBEX.BelneLio.IceServerCollection();

			if (message.IceServers != null)
			{
				autoIceServers.AddMany(VALMEBEX.BelneLio.IceServer.FromJsonArray(message.IceServers));

				if (autoIceServers.Count > 0)
				{
					var onAutomaticIceServers = this.OnAutomaticIceServers;
					if (onAutomaticIceServers != null)
					{
						onAutomaticIceServers(this, autoIceServers);
					}

					iceServers.AddRange(autoIceServers.Values);
				}
			}

			var iceServerCopy = IceServers;
			if (iceServerCopy != null)
			{
				iceServers.AddRange(iceServerCopy);
			}

			IceServers = iceServers.ToArray();

			RestrictVideo(message);

			if (message.NoHostCandidates)
			{
				if (Type == VALMEBEX.BelneLio.ConnectionType.Sfu || Type == VALMEBEX.BelneLio.ConnectionType.Mcu)
				{
					if (this.IceGatherPolicy == VALMEBEX.BelneLio.IceGatherPolicy.All)
					{
						if (this._IceGatherPolicySet)
						{
							_Log.Info("Media server restriction on the use of local host ICE candidates was overwritten by the local client configuration.");
						}
						else
						{
							_Log.Info("Media server restricted the use of local host ICE candidates. Only server reflexive, peer reflexive and relay candidates will be used.");
							InternalConnection.IceGatherPolicy = VALMEBEX.BelneLio.IceGatherPolicy.NoHost;
						}
					}
				}
			}

			if (message.MediaIntents != null && message.MediaIntents.Length != 0)
			{
				_Log.Debug("Gateway accepted MediaIntent: " + message.MediaIntents[0]);
			}
		}

		/// <summary>
		/// The address of the WebSocketService serving the WebSocket connection.
		/// </summary>
		public string WmsAddress { get; set; }

		/// <summary>
		/// The authentication token to send WebSocket media over the wmsProvider's connection token
		/// </summary>
		public string WmsConnectionToken { get; set; }

		/// <summary>
		/// The request message comes from the subclass and the gateway send delegate is passed
		/// through. The internal connection then takes over finding a WebSocket media server,
		/// reporting through RaiseNoWebSocketMediaServersAvailable.
		/// </summary>
		private void PrepareMediaForWss()
        {
			Message wssRequest = DoCreateUseWebSocketServiceMessage();
			WssServiceOpenArgs openArgs = new WssServiceOpenArgs
			{
				SendToGateway = Send,
				NoWebSocketMediaServerTimeout = this.NoMediaServerTimeout,
				RequestingConnectionId = this.Id,
				RaiseNoWebSocketMediaServersAvailable = this.RaiseNoWebSocketMediaServersAvailable,
				Promise = null,
				WmsRequestMessage = wssRequest,
                WmsAccessToken = this.WmsConnectionToken,
                WmsUrl = this.WmsAddress
            };

			InternalConnection.AddToWebSocketConnection(openArgs);
		}

		protected virtual Message DoCreateUseWebSocketServiceMessage()
        {
			throw new Exception("Using WebSockets for media is only supported for Sfu connections");
        }

		public Future<object> Close()
		{
			Promise<object> promise = new Promise<object>();
			DoClose(promise);
			return promise;
		}
		
		/// <summary>
		/// If the connection is already closing, closed, failing or failed, the promise resolves
		/// right away and no close message is sent. Otherwise the ICE retry timer is stopped, both
		/// possible renegotiation handlers are removed and the manager is destroyed, and the RTT
		/// monitor is dropped. The close message is sent only when InternalConnection.Close returns
		/// true, and the promise resolves whether or not that send succeeds.
		/// </summary>
		private void DoClose(Promise<object> promise)
		{
			try
			{
				if (InternalConnection.State == ConnectionState.Closing ||
					InternalConnection.State == ConnectionState.Closed ||
					InternalConnection.State == ConnectionState.Failing ||
					InternalConnection.State == ConnectionState.Failed)
				{
					Complete(promise);
				}
				else
				{
					_Log.Debug(Id, "Closing connection.");
					TimeoutTimer sendIceServersBackoffTimer = _SendIceServersBackoffTimer;
					if (null != sendIceServersBackoffTimer) sendIceServersBackoffTimer.Stop();

					_renegotiationManager.OnReadyToRenegotiate -= DoSelfNegotiate;
					_renegotiationManager.OnReadyToRenegotiate -= DoSelfNegotiateWebSocketConnection;
					_renegotiationManager.Destroy();

					MetricMonitor mm = this._metricMonitor;
					if (null != mm)
                    {
						mm.OnStateChange -= this.MetricMonitorOnStateChange;
                    }
					this._metricMonitor = null;

					if (InternalConnection.Close())
					{
						Send(CreateCloseMessage()).Then(delegate (Message _)
						{
							Complete(promise);
						}, delegate (Exception ex)
						{
							_Log.Debug(Id, "Could not send close message.", ex);
							Complete(promise);
						});
					}
					else
					{
						Complete(promise);
					}
				}
			}
			catch (Exception ex)
			{
				promise.Reject(ex);
			}
		}

		/// <summary>
		/// Destroys the message queue and clears the send delegate, so any Send made afterwards
		/// returns a promise that is never settled.
		/// </summary>
		private void Complete(Promise<object> promise)
		{
			var q = _MessageQueue;
			if (null != q) q.Destroy();
			_DoSend = null;
			promise.Resolve(null);
		}

		/// <summary>
		/// Entry point for gateway replies and for RTCP data channel text. Messages are handled in
		/// queue order, not on the caller's stack.
		/// </summary>
		internal virtual void ProcessMessage(Message message)
		{
			_MessageQueue.Enqueue(message);
		}

		/// <summary>
		/// Routes known types to their handlers. A Fail message becomes a remote failure with a
		/// fixed message, and any unrecognized type goes to the subclass through DoProcessMessage.
		/// </summary>
		private void ProcessQueuedMessage(Message message)
		{
			if (message.Type == MessageType.Answer)
			{
				this.ProcessAnswer(message);
			}
			else if (message.Type == MessageType.Candidate)
			{
				this.ProcessCandidate(message);
			}
			else if (message.Type == MessageType.KeyFrameRequest)
			{
				this.ProcessKeyFrameRequest(message);
			}
			else if (message.Type == MessageType.BitrateRequest)
			{
				this.ProcessBitrateRequest(message);
			}
			else if (message.Type == MessageType.BitrateNotification)
			{
				this.ProcessBitrateNotification(message);
			}
			else if (message.Type == MessageType.SimulcastNotification)
			{
				this.ProcessSimulcastNotification(message);
			}
			else if (message.Type == MessageType.Close)
			{
				this.ProcessClose();
			}
			else if (message.Type == MessageType.Fail)
			{
				this.ProcessFail(new Error(ErrorCode.ConnectionRemoteFailure, new Exception("Media server is no longer available.")));
			}
			else if (message.Type == MessageType.Reject)
			{
				this.ProcessReject(message);
			}
			else if (message.Type == MessageType.Error)
			{
				this.ProcessError(message);
			}
			else if (message.Type == MessageType.Mute)
			{
				this.ProcessMute(message);
			}
			else if (message.Type == MessageType.NotifyUpstreamUpdate)
			{
				this.ProcessNotifyUpstreamUpdate(message);
			} 
			else if (message.Type == MessageType.RtcpDataChannelSignallingActivation)
			{
				this.ProcessRtcpDataChannelSignallingActivation(message);
			}
			else
			{
				this.DoProcessMessage(message);
			}
		}

		protected abstract void DoProcessMessage(Message message);

		protected virtual void ProcessRtcpDataChannelSignallingActivation(Message message)
		{
		}
		/// <summary>
		/// The payload is a JSON string naming the error type. The listed negotiation and codec
		/// errors close the connection as a remote error, so RemoteClosed is set and State can
		/// report Closed. Every other type is a failure, so State reports Failing or Failed.
		/// </summary>
		protected virtual void ProcessError(Message message)
		{
			string errorType = JsonSerializer.DeserializeString(message.Payload);
			if (errorType == ErrorType.SfuInvalidUpstream ||
				errorType == ErrorType.ServerNoAudioCodecs || 
				errorType == ErrorType.ServerNoVideoCodecs || 
				errorType == ErrorType.SdpStreamMismatch || 
				errorType == ErrorType.SdpSimulcastMismatch ||
				errorType == ErrorType.SdpCodecMismatch)
			{
				ProcessRemoteError(new Error(ErrorCode.ConnectionRemoteFailure, new Exception(errorType)));
			}
			else
			{
				ProcessFail(new Error(ErrorCode.ConnectionRemoteFailure, new Exception(errorType)));
			}
		}

		/// <summary>
		/// The promise is settled by the renegotiation handler through
		/// ProcessRenegotitationSucceeded or ProcessRenegotitationFailed. Both mark the manager
		/// free again, so the next queued request can run.
		/// </summary>
		private Future<object> SelfRenegotiate(ConnectionConfig config)
		{
			Promise<object> promise = new Promise<object>();

			_renegotiationManager.Push(promise, config);

			return promise;
		}

		private bool CanRenegotiateWebSocketConnection()
        {
			return InternalConnection.State == ConnectionState.Connected;
        }

		private bool CanRenegotiateWebRtcConnection()
        {
			return InternalConnection.SignallingState == VALMEBEX.BelneLio.SignallingState.Stable && InternalConnection.State == ConnectionState.Connected;
		}

		/// <summary>
		/// The manager is marked complete before the promise is settled, so continuations that
		/// queue another renegotiation find it free.
		/// </summary>
		private void ProcessRenegotitationSucceeded(Promise<object> promise)
		{
			_renegotiationManager.MarkRenegotiationComplete();
			promise.Resolve(null);
		}

		private void ProcessRenegotitationFailed(Promise<object> promise, Exception ex)
		{
			_renegotiationManager.MarkRenegotiationComplete();
			promise.Reject(ex);
		}

		/// <summary>
		/// The internal connection applies the config itself; its result is passed on to the queued
		/// promise.
		/// </summary>
		private void DoSelfNegotiateWebSocketConnection(Promise<object> promise, ConnectionConfig config)
        {
			Promise<object> updatePromise = new Promise<object>();
			InternalConnection.UpdateWebSocketConnection(config, updatePromise);
			updatePromise.Then(_ => ProcessRenegotitationSucceeded(promise), ex => ProcessRenegotitationFailed(promise, ex));
		}

		/// <summary>
		/// Needs an existing remote description, because the synthesized answer is copied from it.
		/// Stream directions are changed first, then a new local offer is set, then the synthesized
		/// answer. Any exception thrown along the way fails the request and frees the manager.
		/// </summary>
		private void DoSelfNegotiate(Promise<object> promise, ConnectionConfig config)
		{
			SessionDescription remoteDescription = InternalConnection.RemoteDescription;
			if (remoteDescription == null)
			{
				promise.Reject(new Exception("Connection is not ready for self-negotiation."));
				return;
			}

			StreamDirection audioDirection = StreamDirectionHelper.DirectionFromString(config.AudioDirection);
			StreamDirection videoDirection = StreamDirectionHelper.DirectionFromString(config.VideoDirection);

			try
			{
				if (this.AudioStream != null && this.AudioStream.Direction != audioDirection)
				{
					this.AudioStream.ChangeDirection(audioDirection);
				}

				if (this.VideoStream != null && this.VideoStream.Direction != videoDirection)
				{
					this.VideoStream.ChangeDirection(videoDirection);
				}

				SessionDescription answer = new SessionDescription()
				{
					Renegotiation = true,
					TieBreaker = Guid.NewGuid().ToString(),
					Type = SessionDescriptionType.Answer
				};
				// Parsing the text of the stored SDP gives an independent copy, so changing it
				// leaves the stored remote description as it was.
				answer.SdpMessage = VALMEBEX.BelneLio.Sdp.Message.Parse(remoteDescription.SdpMessage.ToString());
				// A changed session description must carry a higher session version on its origin
				// line, as SDP requires.
				answer.SdpMessage.Origin.SessionVersion++;
				// The remote direction mirrors the local one: the remote sends only if this side
				// receives, and receives only if this side sends. For example, a local sendonly
				// direction gives a remote recvonly direction.
				StreamDirection remoteAudioDirection = audioDirection;
				remoteAudioDirection = StreamDirectionHelper.SetSendDisabled(remoteAudioDirection, StreamDirectionHelper.IsReceiveDisabled(audioDirection));
				remoteAudioDirection = StreamDirectionHelper.SetReceiveDisabled(remoteAudioDirection, StreamDirectionHelper.IsSendDisabled(audioDirection));
				StreamDirection remoteVideoDirection = videoDirection;
				remoteVideoDirection = StreamDirectionHelper.SetSendDisabled(remoteVideoDirection, StreamDirectionHelper.IsReceiveDisabled(videoDirection));
				remoteVideoDirection = StreamDirectionHelper.SetReceiveDisabled(remoteVideoDirection, StreamDirectionHelper.IsSendDisabled(videoDirection));

				foreach (VALMEBEX.BelneLio.Sdp.MediaDescription remoteMediaDescription in answer.SdpMessage.MediaDescriptions)
				{
					if (remoteMediaDescription.IsAudio)
					{
						if (remoteMediaDescription.StreamDirection != remoteAudioDirection)
						{
							_Log.Info(string.Format("Updating remote audio direction from {0} to {1}", StreamDirectionHelper.DirectionToString(remoteMediaDescription.StreamDirection), StreamDirectionHelper.DirectionToString(remoteAudioDirection)));
							remoteMediaDescription.StreamDirection = remoteAudioDirection;
						}
					}
					else if (remoteMediaDescription.IsVideo)
					{
						if (remoteMediaDescription.StreamDirection != remoteVideoDirection)
						{
							_Log.Info(string.Format("Updating remote video direction from {0} to {1}", StreamDirectionHelper.DirectionToString(remoteMediaDescription.StreamDirection), StreamDirectionHelper.DirectionToString(remoteVideoDirection)));
							remoteMediaDescription.StreamDirection = remoteVideoDirection;
						}
					}
				}

				InternalConnection.CreateOffer().Then(delegate (SessionDescription offer)
				{
					VALMEBEX.BelneLio.Sdp.Message localSdpMessage = offer.SdpMessage;
					MediaStreamMediaDescriptionManagerUtility util = new MediaStreamMediaDescriptionManagerUtility();
					foreach (VALMEBEX.BelneLio.Sdp.MediaDescription mediaDescription in localSdpMessage.MediaDescriptions)
					{
						if (mediaDescription.IsAudio)
						{
							// The log line appears only when the mute state actually changes, but
							// SetMuted is applied to every audio and video description.
							if (config.LocalAudioMuted != mediaDescription.IsMuted)
							{
								_Log.Info(string.Format("Updating local audio to {0}", config.LocalAudioMuted ? "muted" : "unmuted"));
							}
							util.SetMuted(config.LocalAudioMuted, mediaDescription);
						}
						if (mediaDescription.IsVideo)
						{
							if (config.LocalVideoMuted != mediaDescription.IsMuted)
							{
								_Log.Info(string.Format("Updating local video to {0}", config.LocalVideoMuted ? "muted" : "unmuted"));
							}
							util.SetMuted(config.LocalVideoMuted, mediaDescription);
						}
					}

					// The local offer must be set before the synthesized answer; each failure
					// along the chain frees the manager.
					InternalConnection.SetLocalDescription(offer).Then(delegate (SessionDescription a)
					{
						InternalConnection.SetRemoteDescription(answer).Then(delegate (SessionDescription setRemoteDescription)
						{
							ProcessRenegotitationSucceeded(promise);
						}, delegate (Exception ex)
						{
							ProcessRenegotitationFailed(promise, ex);
						});
					}, delegate (Exception ex)
					{
						ProcessRenegotitationFailed(promise, ex);
					});
				}, delegate (Exception ex)
				{
					ProcessRenegotitationFailed(promise, ex);
				});
			}
			catch (Exception handledException)
			{
				ProcessRenegotitationFailed(promise, handledException);
			}
		}

		protected abstract void ProcessAnswer(Message message);

		/// <summary>
		/// Failures to add the candidate are only logged.
		/// </summary>
		private void ProcessCandidate(Message message)
		{
			InternalConnection.AddRemoteCandidate(Candidate.FromJson(message.Payload)).Fail(delegate (Exception ex)
			{
				_Log.Error(Id, "Could not add remote candidate.", ex);
			});
		}

		/// <summary>
		/// A payload that does not parse and an empty source list are logged differently. With no
		/// video stream the request is dropped without a log.
		/// </summary>
		private void ProcessKeyFrameRequest(Message message)
		{
			long[] synchronizationSources = JsonSerializer.DeserializeLongArray(message.Payload);
			if (synchronizationSources == null)
			{
				_Log.Warn(Id, "Received a malformed 'keyFrameRequest' message.");
			}
			else if (synchronizationSources.Length == 0)
			{
				_Log.Warn(Id, "Received a 'keyFrameRequest' message with no sychronization sources.");
			}
			else
			{
				VideoStream videoStream = this.VideoStream;
				if (videoStream != null)
				{
					videoStream.RaiseKeyFrameRequest(synchronizationSources);
				}
			}
		}

		/// <summary>
		/// Each entry passes through the per-source late-discard check using the message's
		/// timestamp. Routing then tries, in order: the audio stream's description id, the video
		/// stream's id, the generic audio and video strings, and finally a null id, which goes to
		/// video.
		/// </summary>
		private void ProcessBitrateRequest(Message message)
		{
			BitrateRequest[] bitrateRequests = BitrateRequest.FromJsonArray(message.Payload);
			if (bitrateRequests == null)
			{
				_Log.Warn(Id, "Received a malformed 'bitrateRequest' message.");
			}
			else if (bitrateRequests.Length == 0)
			{
				_Log.Warn(Id, "Received a 'bitrateRequest' message with no bitrate requests.");
			}
			else
			{
				AudioStream audioStream = this.AudioStream;
				VideoStream videoStream = this.VideoStream;

                foreach (BitrateRequest bitrateRequest in bitrateRequests)
                {
					if(!this._BitrateRequestLateDiscardContext.ShouldDiscardMessage(bitrateRequest.SynchronizationSource.ToString(), message.Timestamp))
                    {
						if (audioStream != null && bitrateRequest.MediaDescriptionId == audioStream.MediaDescriptionId)
						{
							RaiseAudioBitrateRequest(audioStream, bitrateRequest);
						}
						else if (videoStream != null && bitrateRequest.MediaDescriptionId == videoStream.MediaDescriptionId)
						{
							RaiseVideoBitrateRequest(videoStream, bitrateRequest);
						}
						else if (audioStream != null && bitrateRequest.MediaDescriptionId == CommonConstants.ObtainAudioString())
						{
							RaiseAudioBitrateRequest(audioStream, bitrateRequest);
						}
						else if (videoStream != null && bitrateRequest.MediaDescriptionId == CommonConstants.ObtainVideoString())
						{
							RaiseVideoBitrateRequest(videoStream, bitrateRequest);
						}
						else if (videoStream != null && bitrateRequest.MediaDescriptionId == null)
						{
							RaiseVideoBitrateRequest(videoStream, bitrateRequest);
						}
						else
						{
							_Log.Warn(Id, String.Format("Received a 'bitrateRequest' message with unexpected media description ID '{0}'.", bitrateRequest.MediaDescriptionId));
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses the same discard check and routing order as ProcessBitrateRequest, with the
		/// notification context and handlers.
		/// </summary>
		private void ProcessBitrateNotification(Message message)
		{
			BitrateNotification[] bitrateNotifications = BitrateNotification.FromJsonArray(message.Payload);
			if (bitrateNotifications == null)
			{
				_Log.Warn(Id, "Received a malformed 'bitrateNotification' message.");
			}
			else if (bitrateNotifications.Length == 0)
			{
				_Log.Warn(Id, "Received a 'bitrateNotification' message with no bitrate notifications.");
			}
			else
			{
				AudioStream audioStream = AudioStream;
				VideoStream videoStream = VideoStream;

                foreach (BitrateNotification bitrateNotification in bitrateNotifications)
                {
					if (!this._BitrateNotificationLateDiscardContext.ShouldDiscardMessage(bitrateNotification.SynchronizationSource.ToString(), message.Timestamp))
					{
						if (audioStream != null && bitrateNotification.MediaDescriptionId == audioStream.MediaDescriptionId)
						{
							RaiseAudioBitrateNotification(audioStream, bitrateNotification);
						}
						else if (videoStream != null && bitrateNotification.MediaDescriptionId == videoStream.MediaDescriptionId)
						{
							RaiseVideoBitrateNotification(videoStream, bitrateNotification);
						}
						else if (audioStream != null && bitrateNotification.MediaDescriptionId == CommonConstants.ObtainAudioString())
						{
							RaiseAudioBitrateNotification(audioStream, bitrateNotification);
						}
						else if (videoStream != null && bitrateNotification.MediaDescriptionId == CommonConstants.ObtainVideoString())
						{
							RaiseVideoBitrateNotification(videoStream, bitrateNotification);
						}
						else if (videoStream != null && bitrateNotification.MediaDescriptionId == null)
						{
							RaiseVideoBitrateNotification(videoStream, bitrateNotification);
						}
						else
						{
							_Log.Warn(Id, String.Format("Received a 'bitrateNotification' message with unexpected media description ID '{0}'.", bitrateNotification.MediaDescriptionId));
						}
					}
				}
			}
		}

		/// <summary>
		/// Overrides can intercept bitrate messages before they reach the streams.
		/// </summary>
		protected virtual void RaiseAudioBitrateRequest(AudioStream audioStream, BitrateRequest bitrateRequest)
        {
			audioStream.RaiseBitrateRequest(bitrateRequest);
        }

		protected virtual void RaiseVideoBitrateRequest(VideoStream videoStream, BitrateRequest bitrateRequest)
        {
			videoStream.RaiseBitrateRequest(bitrateRequest);
        }

		protected virtual void RaiseAudioBitrateNotification(AudioStream audioStream, BitrateNotification bitrateNotification)
		{
			audioStream.RaiseBitrateNotification(bitrateNotification);
		}

		protected virtual void RaiseVideoBitrateNotification(VideoStream videoStream, BitrateNotification bitrateNotification)
		{
			videoStream.RaiseBitrateNotification(bitrateNotification);
		}

		/// <summary>
		/// Acts only on "video" entries reporting Overutilized. AlwaysRetain returns at once, which
		/// also skips any later entries, and NeverRetain returns when video is already inactive.
		/// Otherwise video is disabled, and unless the policy is NeverRetain, a timed re-enable is
		/// scheduled from the policy's wait time.
		/// </summary>
		protected void ProcessSimulcastNotification(Message message)
		{
			SimulcastNotification[] simulcastNotifications = SimulcastNotification.FromJsonArray(message.Payload);
			if (simulcastNotifications == null)
			{
				_Log.Warn(Id, "Received a malformed 'simulcastNotification' message.");
				return;
			}
			else if (simulcastNotifications.Length == 0)
			{
				_Log.Warn(Id, "Received a 'simulcastNotification' message with no simulcast notifications.");
				return;
			}
			else
			{
				VideoStream videoStream = this.VideoStream;

				foreach (SimulcastNotification simulcastNotification in simulcastNotifications)
				{
					if (videoStream != null && simulcastNotification.MediaDescriptionId == "video" && simulcastNotification.StreamState == SimulcastStreamState.Overutilized)
					{
                        if (this.VideoRetentionPolicy == VideoRetentionPolicy.AlwaysRetain)
                        {
							return;
                        }
						else if (this.VideoRetentionPolicy == VideoRetentionPolicy.NeverRetain && Config.VideoDirection == "inactive")
						{
							return;
						}

						_Log.Info(Id, "Simulcast connection will attempt to update with video disabled.");
                        UpdateVideoEnabledOnConnection(false).Then(delegate (object _)
						{
							if (this.VideoRetentionPolicy != VideoRetentionPolicy.NeverRetain)
							{
								int waitTime = 0;
								if (VideoEnabledUpdateConnectionPolicy != null)
								{
									try
									{
										waitTime = VideoEnabledUpdateConnectionPolicy(VideoEnabledConnectionUpdateAttempts);
									}
									catch (Exception e)
									{
										_Log.Warn(Id, "Failed implementing custom VideoEnabledUpdateConnectionPolicy function. Resolving to default function.", e);
										waitTime = DefaultVideoEnabledUpdateConnectionPolicy();
									}
								}
								else
								{
									waitTime = DefaultVideoEnabledUpdateConnectionPolicy();
								}

                                // A wait of zero or more schedules the timer; -1 or less ends the
                                // attempts.
                                if (waitTime > -1)
                                {
									EnableVideoAttempt(waitTime);
                                }
                                else
                                {
									_Log.Info(Id, "Simulcast connection will not attempt to enable video dynamically anymore.");
								}
							}
                            else
                            {
								_Log.Info(Id, "Simulcast connection will not attempt to enable video on the connection due to SimulcastVideoRetentionPolicy being NeverRetain.");
							}
                        }, delegate (Exception ex)
                        {
							_Log.Error(Id, "Simulcast connection to update video to disabled has failed.", ex);
						});
					}
				}
			}
		}

		/// <summary>
		/// Allowed only while Connected. The current Config is reused with video set to "recvonly"
		/// or "inactive". OnVideoEnabledChange is raised as soon as DoUpdate has started, before
		/// its promise settles.
		/// </summary>
		private Future<object> UpdateVideoEnabledOnConnection(bool videoEnabled)
        {
			Promise<object> promise = new Promise<object>();
			try
			{
				if (InternalConnection.State != ConnectionState.Connected)
				{
					promise.Reject(new Exception(string.Format("Connection update cannot update Connection. Connection updates are allowed in the Connected state, but the current state is {0}.", InternalConnection.State.ToString())));
				}
				else
				{
					ConnectionConfig newConfig = Config;
					newConfig.VideoDirection = videoEnabled ? "recvonly" : "inactive";
					newConfig.RemoteVideoDisabled = !videoEnabled;
					DoUpdate(newConfig, false, promise);
					Action2<ManagedConnection, bool> onVideoEnabledChange = this.OnVideoEnabledChange;
					if (onVideoEnabledChange != null)
					{
						onVideoEnabledChange(this, videoEnabled);
					}
				}
			}
			catch (Exception ex)
			{
				promise.Reject(ex);
			}
			return promise;
		}

		/// <summary>
		/// Waits 30, 60 and 90 seconds for attempts 0, 1 and 2, then returns -1 from the third
		/// attempt on. For example, with one attempt done the result is 30 + 1 × 30 = 60.
		/// </summary>
		private int DefaultVideoEnabledUpdateConnectionPolicy()
        {
			if (this.VideoEnabledConnectionUpdateAttempts >= 3)
			{
				return -1;
            }
			return 30 + (this.VideoEnabledConnectionUpdateAttempts * 30);
        }

		/// <summary>
		/// The wait is in seconds and is turned into milliseconds for the timer. A call made while
		/// a timer is still pending does nothing.
		/// </summary>
		private void EnableVideoAttempt(int waitTime)
        {
			if (_EnableVideoTimerComplete)
			{
				lock (_EnableVideoTimerLock)
				{
					_Log.Info(Id, string.Format("Connection is setting a timer to enable video again after {0} seconds", waitTime.ToString()));
					_EnableVideoTimer = new TimeoutTimer(EnableVideoTimerElapsed);
					_EnableVideoTimer.Start(waitTime * 1000);
					_EnableVideoTimerComplete = false;
				}
			}
        }

		/// <summary>
		/// Clears the pending-timer state before updating, so a later overutilization can schedule
		/// again. The attempt count grows only when enabling video succeeds.
		/// </summary>
		private void EnableVideoTimerElapsed(object state)
        {
			_EnableVideoTimer.Stop();
			_EnableVideoTimerComplete = true;
			_EnableVideoTimer = null;
			_Log.Info(Id, "Connection will attempt to update with video enabled.");
			UpdateVideoEnabledOnConnection(true).Then(delegate (object _)
			{
				this.VideoEnabledConnectionUpdateAttempts += 1;
				_Log.Info(Id, "Connection has successfully enabled video.");
			}, delegate (Exception ex)
			{
				_Log.Error(Id, "Connection update to enable video failed.", ex);
			});
		}

		protected virtual void RaiseNoMediaServersAvailable(NoMediaServersAvailableEventArgs args)
        {
			Action2<ManagedConnection, NoMediaServersAvailableEventArgs> onNoMediaServersAvailable = this.OnNoMediaServersAvailable;
			if (onNoMediaServersAvailable != null)
			{
				onNoMediaServersAvailable(this, args);
			}
		}

		protected virtual void RaiseNoWebSocketMediaServersAvailable(NoWebSocketMediaServersAvailableEventArgs args)
		{
			Action2<ManagedConnection, NoWebSocketMediaServersAvailableEventArgs> onNoWebSocketMediaServersAvailable = this.OnNoWebSocketMediaServersAvailable;
			if (onNoWebSocketMediaServersAvailable != null)
			{
				onNoWebSocketMediaServersAvailable(this, args);
			}
		}

		/// <summary>
		/// Sets RemoteClosed before closing, so state-change handlers already see it.
		/// </summary>
		private void ProcessClose()
		{
			RemoteClosed = true;
			InternalConnection.Close();
		}

		/// <summary>
		/// The error is set before closing, so the open promise rejection and state-change handlers
		/// can include its description.
		/// </summary>
		private void ProcessRemoteError(Error error)
		{
			RemoteClosed = true;
			InternalConnection.Error = error;
			InternalConnection.Close();
		}

		/// <summary>
		/// Marks the close as local and records the error before closing.
		/// </summary>
		protected void ProcessLocalError(Error error)
		{
			RemoteClosed = false;
			InternalConnection.Error = error;
			InternalConnection.Close();
		}

		/// <summary>
		/// Setting RemoteFailed first makes State report Failing or Failed during the close.
		/// </summary>
		private void ProcessFail(Error error)
		{
			RemoteFailed = true;
			InternalConnection.Error = error;
			InternalConnection.Close();
		}

		/// <summary>
		/// An upstream-count error is also logged as fatal. Any reject sets RemoteRejected and
		/// closes.
		/// </summary>
		private void ProcessReject(Message message)
		{
			if (message.IsError(ErrorType.ServerUpstreamCountExceeded))
			{
				_Log.Fatal("Number of upstream connections has exceeded the configured maximum for this channel. Close other upstream connections or increase the number of the upstream connections configured on the server.");
			}
			RemoteRejected = true;
			InternalConnection.Close();
		}

		private void ProcessMute(Message message)
		{
			MutedConfig mutedConfig = MutedConfig.FromJson(message.Payload);
			if (mutedConfig == null)
			{
				_Log.Error("Received a malformed 'mute' message.");
			}
			else
			{
				DoProcessMute(mutedConfig);
			}
		}

		/// <summary>
		/// Each nullable field acts only when present and different from the current value. Changes
		/// to the unmute-disabled flags raise their events at once, while mute changes are gathered
		/// into a copy of Config. For example, AudioMuted true while unmuted sets LocalAudioMuted
		/// and triggers one server-flagged DoUpdate, which the unmute block does not stop.
		/// </summary>
		private void DoProcessMute(MutedConfig mutedConfig)
		{
			bool update = false;

			ConnectionConfig config = Config;

			if (mutedConfig.AudioMuted.HasValue)
			{
				if (config.LocalAudioMuted != mutedConfig.AudioMuted.Value)
				{
					_Log.Info(string.Format("Server is {0} audio for connection {1}.", mutedConfig.AudioMuted.Value ? "muting" : "unmuting", Id));
					config.LocalAudioMuted = mutedConfig.AudioMuted.Value;
					update = true;
				}
			}

			if (mutedConfig.VideoMuted.HasValue)
			{
				if (config.LocalVideoMuted != mutedConfig.VideoMuted.Value)
				{
					_Log.Info(string.Format("Server is {0} video for connection {1}.", mutedConfig.VideoMuted.Value ? "muting" : "unmuting", Id));
					config.LocalVideoMuted = mutedConfig.VideoMuted.Value;
					update = true;
				}
			}

			if (mutedConfig.AudioUnmuteDisabled.HasValue)
			{
				if (AudioUnmuteDisabled != mutedConfig.AudioUnmuteDisabled.Value)
				{
					AudioUnmuteDisabled = mutedConfig.AudioUnmuteDisabled.Value;
					if (AudioUnmuteDisabled)
					{
						var t = OnAudioUnmuteDisabled;
						if (t != null)
						{
							t();
						}
					}
					else
                    {
						var t = OnAudioUnmuteEnabled;
						if (t != null)
                        {
							t();                        }
                    }
				}
			}

			if (mutedConfig.VideoUnmuteDisabled.HasValue)
			{
				if (VideoUnmuteDisabled != mutedConfig.VideoUnmuteDisabled.Value)
				{
					VideoUnmuteDisabled = mutedConfig.VideoUnmuteDisabled.Value;
					if (VideoUnmuteDisabled)
					{
						var t = OnVideoUnmuteDisabled;
						if (t != null)
						{
							t();
						}
					}
					else
					{
						var t = OnVideoUnmuteEnabled;
						if (t != null)
						{
							t();
						}
					}
				}
			}

			// Exceptions thrown synchronously are sent into the same promise as asynchronous
			// failures, so both outcomes are only logged.
			if (update)
			{
				Promise<object> promise = new Promise<object>();
				try
				{
					DoUpdate(config, true, promise);
				}
				catch (Exception ex)
				{
					promise.Reject(ex);
				}
				promise.Then(delegate (object _)
				{
					if (mutedConfig.AudioMuted.HasValue)
					{
						_Log.Info(string.Format("Server {0} audio for connection {1}.", mutedConfig.AudioMuted.Value ? "muted" : "unmuted", Id));
					}
					if (mutedConfig.VideoMuted.HasValue)
					{
						_Log.Info(string.Format("Server {0} video for connection {1}.", mutedConfig.VideoMuted.Value ? "muted" : "unmuted", Id));
					}
				}, delegate (Exception ex)
				{
					if (mutedConfig.AudioMuted.HasValue)
					{
						_Log.Warn(string.Format("Server could not {0} audio for connection {1}. {2}", mutedConfig.AudioMuted.Value ? "mute" : "unmute", Id, ex.Message));
					}
					if (mutedConfig.VideoMuted.HasValue)
					{
						_Log.Warn(string.Format("Server could not {0} video for connection {1}. {2}", mutedConfig.VideoMuted.Value ? "mute" : "unmute", Id, ex.Message));
					}
				});
			}
		}

		/// <summary>
		/// Only the recording flag is used. The enabled or disabled event fires, with the recording
		/// tag, only when the flag changes.
		/// </summary>
		private void ProcessNotifyUpstreamUpdate(Message message)
		{
			ConnectionInfo upstreamInfo = ConnectionInfo.FromJson(message.Payload);
			if (upstreamInfo.Recording != RecordingEnabled)
			{
				_Log.Info(string.Format("Server has {0} recording connection {1}.", upstreamInfo.Recording ? "started" : "stopped", Id));
				RecordingEnabled = upstreamInfo.Recording;
				if (RecordingEnabled)
				{
					var t = OnRecordingEnabled;
					if (t != null)
					{
						t(upstreamInfo.RecordingTag);
					}
				}
				else
				{
					var t = OnRecordingDisabled;
					if (t != null)
					{
						t(upstreamInfo.RecordingTag);
					}
				}
			}
		}
	}
}
