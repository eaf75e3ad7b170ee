namespace VALMEBEX.BelneLio {
	/// <summary>
	/// What a media stream asks of its SDP media description: formats, direction, feedback and header extension
	/// policies, encodings and bandwidth.
	/// </summary>
	internal class MediaStreamMediaDescriptionRequirements<TFormat> : MediaDescriptionRequirements, IMediaStreamMediaDescriptionRequirementsBase
		where TFormat : MediaFormat<TFormat> {
		private TFormat[] _Formats = new TFormat[0];
		private TransportAddress _LikelySecondaryTransportAddress;

		public MediaStreamMediaDescriptionRequirements() {
			// Defaults are send-receive with RTP/RTCP multiplexing allowed. Simulcast and every
			// feedback and header extension policy start disabled.
			Direction = StreamDirection.SendReceive;
			// -1 is the only value outside kbps that the property allows.
			LocalBandwidth = -1;
			MultiplexingSupported = true;
			SimulcastMode = SimulcastMode.Disabled;
			// The draft version is set even though simulcast starts disabled, so enabling
			// SimulcastMode alone uses version 3.
			SimulcastDraftVersion = 3;
			RembPolicy = RembPolicy.Disabled;
			NackPolicy = NackPolicy.Disabled;
			NackPliPolicy = NackPliPolicy.Disabled;
			CcmFirPolicy = CcmFirPolicy.Disabled;
			CcmLrrPolicy = CcmLrrPolicy.Disabled;
			CcmTmmbrPolicy = CcmTmmbrPolicy.Disabled;
			CcmTmmbnPolicy = CcmTmmbnPolicy.Disabled;
			RedFecPolicy = RedFecPolicy.Disabled;
			AbsoluteSenderTimePolicy = MediaHeaderExtensionPolicy.Disabled;
			TransportWideCCPolicy = MediaHeaderExtensionPolicy.Disabled;
			SdesMidPolicy = MediaHeaderExtensionPolicy.Disabled;
			SdesRtpStreamIdPolicy = MediaHeaderExtensionPolicy.Disabled;
			SdesRepairedRtpStreamIdPolicy = MediaHeaderExtensionPolicy.Disabled;
			// Each extension's local direction starts Unset, unlike the stream's Direction, which
			// starts at SendReceive.
			AbsoluteSenderTimeLocalDirection = StreamDirection.Unset;
			RtpTransportWideCCLocalDirection = StreamDirection.Unset;
			SdesMidLocalDirection = StreamDirection.Unset;
			SdesRtpStreamIdLocalDirection = StreamDirection.Unset;
			SdesRepairedRtpStreamIdLocalDirection = StreamDirection.Unset;
		}

		/// <summary>
		/// The formats to offer or answer, each with its registered payload type.
		/// </summary>
		public TFormat[] Formats {
			get { return _Formats; }
			// Null becomes an empty array, so Formats is never null for readers.
			set { _Formats = value ?? new TFormat[0]; }
		}

		/// <summary>
		/// The local direction.
		/// </summary>
		public StreamDirection Direction { get; set; }

		/// <summary>
		/// The local bandwidth in kbps, or -1.
		/// </summary>
		public int LocalBandwidth { get; set; }

		/// <summary>
		/// Whether the stream is muted locally.
		/// </summary>
		public bool LocalMuted { get; set; }

		/// <summary>
		/// Whether RTP and RTCP may share one transport.
		/// </summary>
		public bool MultiplexingSupported { get; set; }

		/// <summary>
		/// The canonical name (CNAME) written to the SSRC attributes.
		/// </summary>
		public string CanonicalName { get; set; }

		/// <summary>
		/// The media ID written to the MSID attributes.
		/// </summary>
		public string LocalDescriptionMediaId { get; set; }

		/// <summary>
		/// The track ID written to the MSID attributes.
		/// </summary>
		public string LocalDescriptionTrackId { get; set; }

		/// <summary>
		/// The address of the RTCP transport (a=rtcp).
		/// </summary>
		public TransportAddress LikelySecondaryTransportAddress {
			get {
				// On first read with nothing set, the primary LikelyTransportAddress is copied in
				// and kept, so later changes to it are not seen here. Setting null restores that
				// fallback for the next read.
				if (_LikelySecondaryTransportAddress == null) {
					_LikelySecondaryTransportAddress = LikelyTransportAddress;
				}
				return _LikelySecondaryTransportAddress;
			}
			set { _LikelySecondaryTransportAddress = value; }
		}

		/// <summary>
		/// The constructor does not set these, so both encoding arrays start null and
		/// MaxReceiveEncodings starts at 0.
		/// </summary>
		public EncodingInfo[] SendEncodings { get; set; }
		public EncodingInfo[] ReceiveEncodings { get; set; }
		public int MaxReceiveEncodings { get; set; }
		public SimulcastMode SimulcastMode { get; set; }
		public int SimulcastDraftVersion { get; set; }

		public RembPolicy RembPolicy { get; set; }
		public NackPolicy NackPolicy { get; set; }
		public NackPliPolicy NackPliPolicy { get; set; }
		public CcmFirPolicy CcmFirPolicy { get; set; }
		public CcmLrrPolicy CcmLrrPolicy { get; set; }
		public CcmTmmbrPolicy CcmTmmbrPolicy { get; set; }
		public CcmTmmbnPolicy CcmTmmbnPolicy { get; set; }
		public RedFecPolicy RedFecPolicy { get; set; }

		public MediaHeaderExtensionPolicy AbsoluteSenderTimePolicy { get; set; }
		public StreamDirection AbsoluteSenderTimeLocalDirection { get; set; }
		public MediaHeaderExtensionPolicy TransportWideCCPolicy { get; set; }
		public StreamDirection RtpTransportWideCCLocalDirection { get; set; }
		public MediaHeaderExtensionPolicy SdesMidPolicy { get; set; }
		public StreamDirection SdesMidLocalDirection { get; set; }
		public MediaHeaderExtensionPolicy SdesRtpStreamIdPolicy { get; set; }
		public StreamDirection SdesRtpStreamIdLocalDirection { get; set; }
		public MediaHeaderExtensionPolicy SdesRepairedRtpStreamIdPolicy { get; set; }
		public StreamDirection SdesRepairedRtpStreamIdLocalDirection { get; set; }
	}
}
