/*
 * Declares the contracts and value sets used across the media library, with no behavior of its
 * own. It covers video input and output interfaces that report scale, frame-rate and size limits,
 * and interfaces for streams, tracks, views, web sockets, DTLS endpoints and RTP parameters. It
 * also declares enums for states, policies and wire-level kinds. The code spans several
 * namespaces, and some enum names (TransportState, MessageType) are declared in more than one of
 * them with different numbering, so the namespace in scope decides which set a name means. Nearly
 * every enum starts at 1, so a field left at default(T) holds 0, which names nothing;
 * LocalRelayedCandidateState is the only one that names 0.
 */
namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Input limits are given both as a Size and as separate width and height values, and nothing
	/// in the interface ties the Size to its matching width and height getters.
	/// </summary>
	public interface IVideoInput : IMediaInput<IVideoOutput, IVideoInput, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IInput<IVideoOutput, IVideoInput, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IElement, IMediaElement, IVideoElement {
		double MinInputScale {
			get;
		}
		double MaxInputScale {
			get;
		}
		double MinInputFrameRate {
			get;
		}
		double MaxInputFrameRate {
			get;
		}
		Size MinInputSize {
			get;
		}
		Size MaxInputSize {
			get;
		}
		int MinInputWidth {
			get;
		}
		int MaxInputWidth {
			get;
		}
		int MinInputHeight {
			get;
		}
		int MaxInputHeight {
			get;
		}
	}
	/// <summary>
	/// The output side mirrors the input limits and adds a Target value next to Min and Max for
	/// scale, frame rate, size, width and height.
	/// </summary>
	public interface IVideoOutput : IMediaOutput<IVideoOutput, IVideoInput, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IOutput<IVideoOutput, IVideoInput, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IElement, IMediaElement, IVideoElement {
		double MinOutputScale {
			get;
		}
		double MaxOutputScale {
			get;
		}
		double TargetOutputScale {
			get;
		}
		double MinOutputFrameRate {
			get;
		}
		double MaxOutputFrameRate {
			get;
		}
		double TargetOutputFrameRate {
			get;
		}
		Size MinOutputSize {
			get;
		}
		Size MaxOutputSize {
			get;
		}
		Size TargetOutputSize {
			get;
		}
		int MinOutputWidth {
			get;
		}
		int MaxOutputWidth {
			get;
		}
		int TargetOutputWidth {
			get;
		}
		int MinOutputHeight {
			get;
		}
		int MaxOutputHeight {
			get;
		}
		int TargetOutputHeight {
			get;
		}
		VideoType VideoType {
			get;
		}
	}
	/// <summary>
	/// Unlike most members declared here, the per-codec Disabled flags are settable as well as
	/// readable.
	/// </summary>
	public interface IVideoStream : IMediaStream, IStream {
		bool Vp8Disabled {
			get;
			set;
		}
		bool Vp9Disabled {
			get;
			set;
		}
		bool H264Disabled {
			get;
			set;
		}
		bool H265Disabled {
			get;
			set;
		}
		/// <summary>
		/// Key-frame requests carry synchronization sources as long[]; RTP SSRCs are unsigned
		/// 32-bit values, and long holds that whole range without sign loss.
		/// </summary>
		event Action1<long[]> OnDiscardKeyFrameRequest;
		void RaiseKeyFrameRequest(long[] synchronizationSources);
	}
	public interface IVideoTrack : IMediaTrack {
		event Action1<Size> OnSize;
		event Action1<Size> OnSizeChange;
		Size Size {
			get;
		}
		Future<VideoBuffer> GrabFrame();
	}
	public interface IViewSink<TView> {
		TView View {
			get;
		}
		LayoutScale ViewScale {
			get;
			set;
		}
		bool ViewMirror {
			get;
			set;
		}
	}
	/// <summary>
	/// The constraint binds TViewSink to IViewSink&lt;TView&gt;, so the sink's View has the same
	/// type as the View this media exposes through IViewableMedia&lt;TView&gt;.
	/// </summary>
	public interface IViewSinkableMedia<TView, TViewSink> : IViewableMedia<TView> where TViewSink : IViewSink<TView> {
		TViewSink ViewSink {
			get;
		}
	}
	public interface IViewableMedia<TView> {
		string Id {
			get;
		}
		TView View {
			get;
		}
	}
	/// <summary>
	/// Close has two overloads, one with no arguments and one taking WebSocketCloseArgs, while Open
	/// and Send each take a single argument object.
	/// </summary>
	public interface IWebSocket {
		int BufferedAmount {
			get;
		}
		bool IsOpen {
			get;
		}
		bool Secure {
			get;
		}
		int LastRoundTripTime {
			get;
		}
		event Action1<int> OnLatestRoundTripTime;
		void Open(WebSocketOpenArgs openArgs);
		void Send(WebSocketSendArgs sendArgs);
		void Close();
		void Close(WebSocketCloseArgs closeArgs);
	}
	/// <summary>
	/// Failed (5) sits between Completed (4) and Disconnected (6), so the numeric order is not a
	/// progression; test against named members rather than with &lt; or &gt;.
	/// </summary>
	public enum IceConnectionState {
		New = 1,
		Checking = 2,
		Connected = 3,
		Completed = 4,
		Failed = 5,
		Disconnected = 6,
		Closed = 7
	}
	public enum IceGatherPolicy {
		All = 1,
		NoHost = 2,
		Relay = 3
	}
	/// <summary>
	/// Complete = 3 comes before Closing, Closed and Failed, so a value above Complete does not
	/// mean more gathering progress.
	/// </summary>
	public enum IceGatheringState {
		New = 1,
		Gathering = 2,
		Complete = 3,
		Closing = 4,
		Closed = 5,
		Failed = 6
	}
	public enum IcePolicy {
		Required = 1,
		Disabled = 2,
		Negotiated = 3
	}
	public enum IceRole {
		Controlling = 1,
		Controlled = 2
	}
	public enum InvitationState {
		Unknown = 1,
		Pending = 2,
		Proceeding = 3,
		Sent = 4,
		Cancelled = 5,
		Cancelling = 6,
		Rejected = 7,
		Accepted = 8,
		NotFound = 9,
		Busy = 10,
		NoResponse = 11,
		Invalid = 12,
		AlreadyInvited = 13
	}
	internal enum JsonCheckerMode {
		Array = 1,
		Done = 2,
		Key = 3,
		Object = 4,
		String = 5
	}
	public enum LayoutAlignment {
		TopLeft = 1,
		Top = 2,
		TopRight = 3,
		Left = 4,
		Center = 5,
		Right = 6,
		BottomLeft = 7,
		Bottom = 8,
		BottomRight = 9
	}
	public enum LayoutDirection {
		Horizontal = 1,
		Vertical = 2
	}
	/// <summary>
	/// Overlay has the same value as FloatLocal, so Overlay == FloatLocal is true. A switch cannot
	/// label both, because the compiler rejects duplicate case values, and Enum.ToString on value 1
	/// may return either name.
	/// </summary>
	public enum LayoutMode {
		FloatLocal = 1,
		FloatRemote = 2,
		Block = 3,
		Inline = 4,
		InlineOverflow = 5,
		// alias: the local view floats over the remote views
		Overlay = FloatLocal
	}
	public enum LayoutOrigin {
		TopLeft = 1,
		TopRight = 2,
		BottomRight = 3,
		BottomLeft = 4
	}
	/// <summary>
	/// Fill equals Cover and Fit equals Contain, so each pair compares equal, and a switch can
	/// carry a case label for only one name of each pair.
	/// </summary>
	public enum LayoutScale {
		Contain = 1,
		Cover = 2,
		Stretch = 3,
		// aliases: fill the view (cropping) and fit inside the view (letterboxing)
		Fill = Cover,
		Fit = Contain
	}
	public enum LocalMediaState {
		New = 1,
		Starting = 2,
		Started = 3,
		Stopping = 4,
		Stopped = 5,
		Destroying = 6,
		Destroyed = 7
	}
	/// <summary>
	/// Values rise with severity and None is the largest, so in any comparison by value None lies
	/// above every real level; for example Fatal (6) &lt; None (7).
	/// </summary>
	public enum LogLevel {
		Verbose = 1,
		Debug = 2,
		Info = 3,
		Warn = 4,
		Error = 5,
		Fatal = 6,
		None = 7
	}
	public enum MacType {
		HmacMd5 = 1,
		HmacSha1 = 2,
		HmacSha256 = 3
	}
	internal enum MediaHeaderExtensionPolicy {
		Negotiated = 1,
		Disabled = 2
	}
	public enum MediaPipeState {
		Initialized = 1,
		Destroying = 2,
		Destroyed = 3
	}
	public enum MediaProtocol {
		WebRTC = 1,
		WebSockets = 2
	}
	public enum MediaSinkState {
		Initialized = 1,
		Destroying = 2,
		Destroyed = 3
	}
	public enum MediaSourceState {
		New = 1,
		Starting = 2,
		Started = 3,
		Stopping = 4,
		Stopped = 5,
		Destroying = 6,
		Destroyed = 7
	}
	/// <summary>
	/// Started = 2 comes before Starting = 3, and Stopped = 4 before Stopping = 5, unlike
	/// LocalMediaState and MediaSourceState. A check such as state &lt; Started therefore does not
	/// mean "not yet started": Starting (3) fails it.
	/// </summary>
	internal enum MediaTransportState {
		New = 1,
		Started = 2,
		Starting = 3,
		Stopped = 4,
		Stopping = 5,
		Failed = 6
	}
	public enum MetricMonitorState {
		Stable = 1,
		Unstable = 2
	}
	public enum MultiplexPolicy {
		Negotiated = 1,
		Required = 2,
		Disabled = 3
	}
	public enum NackPliPolicy {
		Disabled = 1,
		Negotiated = 2
	}
	public enum NackPolicy {
		Disabled = 1,
		Negotiated = 2
	}
	public enum NetworkConnectionState {
		New = 1,
		Connected = 2,
		Disconnected = 3
	}
	public enum NetworkType {
		Unknown = 1,
		Wired = 2,
		Wireless = 3,
		Cellular = 4,
		Vpn = 5
	}
	/// <summary>
	/// Inside VALMEBEX.BelneLio, the unqualified name OperatingSystem binds to this enum and not to
	/// System.OperatingSystem, because types in the enclosing namespace take precedence over those
	/// imported by using directives.
	/// </summary>
	public enum OperatingSystem {
		Unknown = 1,
		Windows = 2,
		Android = 3,
		MacOS = 4,
		IOS = 5,
		Linux = 6,
		TvOS = 7,
		WatchOS = 8
	}
	internal enum PayloadType {
		Stun = 1,
		ZRtp = 2,
		Dtls = 3,
		Turn = 4,
		Rtp = 5,
		Unknown = 6
	}
	public enum PeerRole {
		Offerer = 1,
		Answerer = 2
	}
	/// <summary>
	/// PlatformType and OperatingSystem share values 1 to 6 (Unknown, Windows, Android, MacOS, iOS,
	/// Linux), but 7 is Maui here and TvOS there. A cast from one to the other through int
	/// therefore only lines up for values up to 6.
	/// </summary>
	public enum PlatformType {
		Unknown = 1,
		Windows = 2,
		Android = 3,
		MacOS = 4,
		IOs = 5,
		Linux = 6,
		Maui = 7,
		Unity = 8,
		Chrome = 9,
		Safari = 10,
		Firefox = 11,
		Edge = 12,
		Opera = 13,
		Ie = 14
	}
	public enum ProcessFramePolicy {
		Synchronous = 1,
		Asynchronous = 2
	}
	public enum ProtocolType {
		Udp = 1,
		Tcp = 2,
		Tls = 3,
		Unknown = 4
	}
	public enum RedFecPolicy {
		Disabled = 1,
		Negotiated = 2
	}
	public enum RembPolicy {
		Disabled = 1,
		Negotiated = 2
	}
	internal enum RemoteMultiplexing {
		Unknown = 1,
		Unsupported = 2,
		Supported = 3
	}
	public enum SchedulerType {
		Scheduler = 1,
		SchedulerMulti = 2
	}
	/// <summary>
	/// There is no member 1 and Negotiated = 2 is the lowest, so neither 0 (the default of an
	/// unassigned field) nor 1 is defined, and Enum.IsDefined returns false for both.
	/// </summary>
	public enum SdesPolicy {
		Negotiated = 2,
		Disabled = 3
	}
	public enum SessionDescriptionType {
		Offer = 1,
		Answer = 2
	}
	public enum SignallingState {
		New = 1,
		HaveLocalOffer = 2,
		HaveRemoteOffer = 3,
		Stable = 4
	}
	public enum SimulcastMode {
		Disabled = 1,
		SynchronizationSource = 2,
		RtpStreamId = 3
	}
	public enum SimulcastStreamState {
		Underutilized = 1,
		Normal = 2,
		Overutilized = 3
	}
	public enum SourceLanguage {
		CSharp = 1,
		Java = 2,
		ObjectiveC = 3,
		TypeScript = 4
	}
	internal enum StatControlFrameType {
		FrameDecoded = 1
	}
	/// <summary>
	/// Unset = 5 is a named member of its own, separate from the 0 that an unassigned field holds.
	/// </summary>
	public enum StreamDirection {
		SendReceive = 1,
		SendOnly = 2,
		ReceiveOnly = 3,
		Inactive = 4,
		Unset = 5
	}
	public enum StreamState {
		New = 1,
		Initializing = 2,
		Connecting = 3,
		Connected = 4,
		Failing = 5,
		Failed = 6,
		Closing = 7,
		Closed = 8
	}
	public enum StreamType {
		Audio = 1,
		Video = 2,
		Application = 3,
		Message = 4,
		Text = 5
	}
	internal enum StringType {
		None = 1,
		Single = 2,
		Double = 3
	}
	/// <summary>
	/// The transport-wide congestion control feedback format codes these symbols as two-bit values
	/// 0, 1 and 2. Each member here is one higher, so a raw symbol does not equal its member: 0
	/// read from a packet corresponds to PacketNotReceived = 1.
	/// </summary>
	public enum TransportCCPacketStatusSymbol {
		PacketNotReceived = 1,
		PacketReceivedSmallDelta = 2,
		PacketReceivedLargeOrNegativeDelta = 3
	}
	internal enum TransportType {
		Gatherer = 1,
		IceTransport = 2,
		DtlsTransport = 3,
		SctpTransport = 4,
		ReliableDataTransport = 5,
		SrtpTransport = 6,
		Unset = 7,
		MediaTransport = 8
	}
	public enum TrickleIcePolicy {
		NotSupported = 1,
		FullTrickle = 2,
		HalfTrickle = 3
	}
	public enum TurnAuthOperation {
		Allocate = 1,
		CreatePermission = 2,
		Refresh = 3,
		ChannelBind = 4
	}
	public enum VideoDegradationPreference {
		Automatic = 1,
		Balanced = 2,
		FrameRate = 3,
		Resolution = 4
	}
	public enum VideoRetentionPolicy {
		AlwaysRetain = 1,
		DynamicRetention = 2,
		NeverRetain = 3
	}
	public enum VideoType {
		Unknown = 1,
		Camera = 2,
		Screen = 3
	}
	internal enum VirtualNatMode {
		FullCone = 1,
		AddressRestrictedCone = 2,
		PortRestrictedCone = 3,
		Symmetric = 4
	}
	/// <summary>
	/// RFC 6455 opcodes are 0x0 continuation, 0x1 text, 0x2 binary, 0x8 close, 0x9 ping and 0xA
	/// pong, while these members use 1 to 7. An opcode byte therefore cannot be cast straight to
	/// this enum; opcode 0x1 (text) would land on Unknown = 1.
	/// </summary>
	internal enum WebSocketFrameType {
		Unknown = 1,
		Continuation = 2,
		Text = 3,
		Binary = 4,
		Close = 5,
		Ping = 6,
		Pong = 7
	}
	/// <summary>
	/// Codes 1000 to 1015 are the RFC 6455 close status codes. That standard reserves 1005, 1006
	/// and 1015 for local reporting and forbids sending them in a Close frame. 4000 falls in the
	/// 4000 to 4999 range left for private use.
	/// </summary>
	public enum WebSocketStatusCode {
		Normal = 1000,
		GoingAway = 1001,
		ProtocolError = 1002,
		InvalidType = 1003,
		NoStatus = 1005,
		Abnormal = 1006,
		InvalidData = 1007,
		PolicyViolation = 1008,
		MessageTooLarge = 1009,
		UnsupportedExtension = 1010,
		UnexpectedCondition = 1011,
		SecureHandshakeFailure = 1015,
		ClientKeepAliveTimeout = 4000
	}
	internal enum WssPacketType {
		WssMediaPacket = 1,
		ChangeMediaParametersRequest = 2,
		KeyFrameRequest = 3,
		StunRequest = 4,
		StunResponse = 5,
		ResetStreamRequest = 6,
		StreamStateUpdate = 7,
		SignallingMessage = 8,
		ConnectionStateUpdate = 9,
		ChangeMediaParametersResponse = 10
	}
}

namespace VALMEBEX.BelneLio.Dtls {
	/// <summary>
	/// IClient and IServer declare the same members. Their callbacks are set-only properties, so
	/// handlers are assigned with =, and += does not compile because there is no getter.
	/// </summary>
	internal interface IClient {
		int SelectedSrtpProtectionProfile {
			get;
		}
		Action1<DataBuffer> OnDataDecrypted {
			set;
		}
		Action1<DataBuffer> OnKeyingMaterialAvailable {
			set;
		}
		Action1<System.Exception> OnError {
			set;
		}
		Action0 OnRemoteClose {
			set;
		}
		Error Open();
		void Send(DataBuffer packet);
		void Receive(DataBuffer packet);
		void Close();
		byte[] GetKeyingMaterial();
	}
	internal interface IServer {
		int SelectedSrtpProtectionProfile {
			get;
		}
		Action1<DataBuffer> OnDataDecrypted {
			set;
		}
		Action1<DataBuffer> OnKeyingMaterialAvailable {
			set;
		}
		Action1<System.Exception> OnError {
			set;
		}
		Action0 OnRemoteClose {
			set;
		}
		Error Open();
		void Send(DataBuffer packet);
		void Receive(DataBuffer packet);
		void Close();
		byte[] GetKeyingMaterial();
	}
	/// <summary>
	/// This TransportState uses Closed = 4 and Failed = 5, while Ice.TransportState uses Closed = 5
	/// and Failed = 6 and has Disconnected = 4. Values of these same-named enums cannot be
	/// converted by casting through int.
	/// </summary>
	internal enum TransportState {
		New = 1,
		Connecting = 2,
		Connected = 3,
		Closed = 4,
		Failed = 5
	}
}

namespace VALMEBEX.BelneLio.Dtmf {
	public enum Mode {
		Augment = 1,
		Replace = 2
	}
}

namespace VALMEBEX.BelneLio.Fec {
	internal enum ProtectionMode {
		NoOverlap = 1,
		Overlap = 2,
		BiasFirstPacket = 3
	}
}

namespace VALMEBEX.BelneLio.Ice {
	internal enum Component {
		Rtp = 1,
		Rtcp = 2
	}
	internal enum KeepAlivePolicy {
		All = 1,
		ActiveOnly = 2
	}
	internal enum LocalCandidateState {
		Ready = 1,
		Closed = 2,
		Failed = 3
	}
	/// <summary>
	/// New = 0 makes a newly created field of this type read as New, unlike the other state enums
	/// here, whose default 0 names no member.
	/// </summary>
	internal enum LocalRelayedCandidateState {
		New = 0,
		Allocated = 1,
		Refreshing = 2,
		Closing = 3,
		Closed = 4,
		Failed = 5
	}
	internal enum TransportState {
		New = 1,
		Checking = 2,
		Connected = 3,
		Disconnected = 4,
		Closed = 5,
		Failed = 6
	}
}

namespace VALMEBEX.BelneLio.Reliable {
	internal enum ChannelState {
		New = 1,
		Opening = 2,
		Open = 3,
		Closing = 4,
		Closed = 5,
		Failed = 6
	}
	internal enum ChannelType {
		Reliable = 1,
		ReliableUnordered = 2,
		PartialReliableREXMIT = 3,
		PartialReliableREXMITUnordered = 4,
		PartialReliableTimed = 5,
		PartialReliableTimedUnordered = 6
	}
	/// <summary>
	/// These values match the SCTP payload protocol identifiers used by WebRTC data channels, for
	/// example 51 for a string message and 53 for binary. They follow numbers defined outside this
	/// code rather than a local sequence, and gaps such as 52 are expected.
	/// </summary>
	internal enum SctpPayloadProtocolIdentifier {
		WebRtcDcep = 50,
		WebRtcString = 51,
		WebRtcBinary = 53,
		WebRtcEmptyString = 56,
		WebRtcEmptyBinary = 57
	}
	internal enum SctpProtocol {
		RtcDataChannelSctpProtocol = 1
	}
	internal enum TransportState {
		New = 1,
		Opening = 2,
		Connected = 3,
		Closing = 4,
		Closed = 5,
		Failed = 6
	}
}

namespace VALMEBEX.BelneLio.Rtp {
	internal enum HeaderExtensionForm {
		OneByte = 1,
		TwoByte = 2
	}
	/// <summary>
	/// Unknown = 16 leaves 6 to 15 unassigned, so Unknown is neither a count of the kinds nor the
	/// value right after TransportWideCC.
	/// </summary>
	internal enum HeaderExtensionType {
		AbsSendTime = 1,
		SdesRtpStreamId = 2,
		SdesRepairedRtpStreamId = 3,
		SdesMid = 4,
		TransportWideCC = 5,
		Unknown = 16
	}
	/// <summary>
	/// Holds one StreamDirection for each HeaderExtensionType except Unknown: absolute send time,
	/// SDES mid, RTP stream id, repaired RTP stream id and transport-wide CC.
	/// </summary>
	internal interface IExtensionParameters {
		StreamDirection AbsoluteSenderTimeDirection {
			get;
			set;
		}
		StreamDirection SdesMidDirection {
			get;
			set;
		}
		StreamDirection SdesRtpStreamIdDirection {
			get;
			set;
		}
		StreamDirection SdesRepairedRtpStreamIdDirection {
			get;
			set;
		}
		StreamDirection TransportWideCCDirection {
			get;
			set;
		}
		HeaderExtensionRegistry RtpHeaderExtensionRegistry {
			get;
			set;
		}
	}
	/// <summary>
	/// The self-referencing constraint MediaFormat&lt;TFormat&gt; lets these members take and
	/// return the concrete format type instead of a base format class.
	/// </summary>
	internal interface IFormatParameters<TFormat> where TFormat : MediaFormat<TFormat> {
		TFormat[] NegotiatedFormats {
			get;
		}
		TFormat RedFormat {
			get;
		}
		TFormat UlpFecFormat {
			get;
		}
		bool HasNegotiatedPayloadType(int payloadType);
		void SetNegotiatedFormat(int payloadType, TFormat format);
		TFormat GetNegotiatedFormat(int payloadType);
		int GetNegotiatedPayloadType(TFormat format);
	}
	/// <summary>
	/// Local and remote sources are reached either by synchronization source (long) or by RTP
	/// stream id (string), through overloads that share a name. Each Add, Update and Remove member
	/// returns a bool.
	/// </summary>
	internal interface IParameters {
		string CanonicalName {
			get;
		}
		long[] RemoteSynchronizationSources {
			get;
		}
		string[] RemoteRtpStreamIds {
			get;
		}
		string[] RemoteRepairedRtpStreamIds {
			get;
		}
		int[] InitialReceiveBandwidthEstimates {
			get;
		}
		long[] LocalSynchronizationSources {
			get;
		}
		string[] LocalRtpStreamIds {
			get;
		}
		string[] LocalRepairedRtpStreamIds {
			get;
		}
		long[] LocalContributingSources {
			get;
		}
		int[] InitialSendBandwidthEstimates {
			get;
		}
		string GetRemoteRepairedRtpStreamId(long remoteSynchronizationSource);
		string GetLocalRepairedRtpStreamId(long localSynchronizationSource);
		string GetRemoteRepairedRtpStreamId(string remoteRtpStreamId);
		string GetLocalRepairedRtpStreamId(string localRtpStreamId);
		int GetInitialReceiveBandwidthEstimate(long remoteSynchronizationSource);
		int GetInitialSendBandwidthEstimate(long localSynchronizationSource);
		int GetInitialReceiveBandwidthEstimate(string remoteRtpStreamId);
		int GetInitialSendBandwidthEstimate(string localRtpStreamId);
		bool HasRemoteSynchronizationSource(long remoteSynchronizationSource);
		bool HasRemoteRtpStreamId(string remoteRtpStreamId);
		bool HasRemoteRepairedRtpStreamId(string remoteRepairedRtpStreamId);
		bool HasLocalSynchronizationSource(long localSynchronizationSource);
		bool HasLocalRtpStreamId(string localRtpStreamId);
		bool HasLocalRepairedRtpStreamId(string localRepairedRtpStreamId);
		bool HasLocalContributingSource(long localContributingSource);
		bool AddRemoteSynchronizationSource(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId, int initialReceiveBandwidthEstimate);
		bool AddLocalSynchronizationSource(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate);
		bool AddLocalContributingSource(long localContributingSource);
		bool UpdateInitialReceiveBandwidthEstimate(long remoteSynchronizationSource, int initialReceiveBandwidthEstimate);
		bool UpdateInitialSendBandwidthEstimate(long localSynchronizationSource, int initialSendBandwidthEstimate);
		bool UpdateInitialReceiveBandwidthEstimate(string remoteRtpStreamId, int initialReceiveBandwidthEstimate);
		bool UpdateInitialSendBandwidthEstimate(string localRtpStreamId, int initialSendBandwidthEstimate);
		bool UpdateRemoteSynchronizationSource(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId);
		bool UpdateLocalSynchronizationSource(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId);
		bool RemoveRemoteSynchronizationSource(long remoteSynchronizationSource);
		bool RemoveLocalSynchronizationSource(long localSynchronizationSource);
		bool RemoveLocalContributingSource(long localContributingSource);
		bool HasNegotiatedPayloadType(int payloadType);
	}
}

namespace VALMEBEX.BelneLio.Sctp {
	internal enum CongestionControlPhase {
		SlowStart = 1,
		CongestionAvoidance = 2
	}
	internal enum InnerSctpTransportMode {
		DeliverAllPackets = 1,
		FilterOutINITChunks = 2
	}
	/// <summary>
	/// The values skip 1 and 5 to 8, so they are not a dense range, and ClosedNeverOpened = 9 is a
	/// state of its own, separate from Closed = 10.
	/// </summary>
	internal enum TcbState {
		CookieWait = 2,
		CookieEchoed = 3,
		Established = 4,
		ClosedNeverOpened = 9,
		Closed = 10,
		Failed = 11,
		Closing = 12,
		Failing = 13
	}
	internal enum TransportState {
		New = 1,
		Connecting = 2,
		Connected = 3,
		Closing = 4,
		Closed = 5,
		Failed = 6,
		Failing = 7
	}
}

namespace VALMEBEX.BelneLio.Sdp {
	public enum AttributeCategory {
		Normal = 1,
		Caution = 2,
		Identical = 3,
		Sum = 4,
		Transport = 5,
		Inherit = 6,
		IdenticalPerPT = 7,
		Special = 8
	}
	/// <summary>
	/// Declaration order differs from numeric order: UnknownAttribute = 999666 is declared first,
	/// and BundleOnlyAttribute = 40 sits between 18 and 19. Enum.GetValues sorts by value, so it
	/// lists BundleOnlyAttribute after RtpSsrcGroupAttribute and puts UnknownAttribute last.
	/// </summary>
	public enum AttributeType {
		UnknownAttribute = 999666,
		DirectionAttribute = 1,
		CategoryAttribute = 2,
		CharacterSetAttribute = 3,
		ConferenceTypeAttribute = 4,
		CryptoAttribute = 5,
		FormatParametersAttribute = 6,
		FrameRateAttribute = 7,
		KeywordsAttribute = 8,
		LanguageAttribute = 9,
		MaxPacketTimeAttribute = 10,
		OrientationAttribute = 11,
		PacketTimeAttribute = 12,
		QualityAttribute = 13,
		SdpLanguageAttribute = 14,
		SetupAttribute = 15,
		ToolAttribute = 16,
		MediaStreamIdSemanticAttribute = 17,
		MediaStreamIdAttribute = 18,
		BundleOnlyAttribute = 40,
		IceCandidateAttribute = 19,
		IceFingerprintAttribute = 20,
		IceLiteAttribute = 21,
		IceMismatchAttribute = 22,
		IceOptionsAttribute = 23,
		IcePasswordAttribute = 24,
		IceUfragAttribute = 25,
		IceRemoteCandidatesAttribute = 26,
		RtpMapAttribute = 27,
		RtpSsrcAttribute = 28,
		RtpExtMapAttribute = 29,
		RtcpAttribute = 30,
		RtcpFeedbackAttribute = 31,
		RtcpMuxAttribute = 32,
		SctpPortAttribute = 33,
		SctpMapAttribute = 34,
		SctpMaxMessageSizeAttribute = 35,
		GroupAttribute = 36,
		RtpRidAttribute = 37,
		SimulcastAttribute = 38,
		RtpSsrcGroupAttribute = 39,
		MutedAttribute = 41,
		ContentAttribute = 42,
	}
	public enum GroupSemanticsType {
		LipSynchronization = 1,
		FlowIdentification = 2,
		Bundling = 3,
		Unknown = 4
	}
	public enum MediaStreamIdSemanticToken {
		Wms = 1
	}
}

namespace VALMEBEX.BelneLio.Sdp.Ice {
	public enum OptionTagType {
		Unknown = 1,
		Trickle = 2
	}
}

namespace VALMEBEX.BelneLio.Signalling {
	internal enum ClientState {
		New = 1,
		Connecting = 2,
		Connected = 3,
		Disconnecting = 4,
		Disconnected = 5
	}
	/// <summary>
	/// Default = 1 has the same value as Low, so Default == Low is true and a switch can label only
	/// one of the two.
	/// </summary>
	internal enum ConcurrencyMode {
		Low = 1,
		High = 2,
		Default = 1
	}
	/// <summary>
	/// NotSet = 99 sits apart from the connection kinds 1 to 5, as Reconnect.NotSet = 99 does
	/// below.
	/// </summary>
	internal enum ConnectionType {
		WebSocket = 1,
		LongPolling = 2,
		CallbackPolling = 3,
		IFrame = 4,
		Flash = 5,
		NotSet = 99
	}
	internal enum FailureSource {
		None = 1,
		Network = 2,
		Message = 3
	}
	/// <summary>
	/// There is no 8 (Publish = 7, Service = 9), and the Stun namespace declares a different
	/// MessageType with values 1 to 4, so the namespace in scope decides which one the name binds
	/// to.
	/// </summary>
	internal enum MessageType {
		Connect = 1,
		Disconnect = 2,
		Bind = 3,
		Unbind = 4,
		Subscribe = 5,
		Unsubscribe = 6,
		Publish = 7,
		Service = 9,
		Stream = 10,
		Unknown = 11
	}
	internal enum Reconnect {
		Retry = 1,
		Handshake = 2,
		None = 3,
		NotSet = 99
	}
}

namespace VALMEBEX.BelneLio.Stun {
	public enum MessageType {
		Request = 1,
		Indication = 2,
		SuccessResponse = 3,
		ErrorResponse = 4
	}
}

namespace VALMEBEX.BelneLio.Virtual {
	internal enum PacketType {
		Data = 1,
		DataAck = 2,
		Connect = 3,
		ConnectAck = 4
	}
	internal enum SessionServerEventType {
		AddedClient = 1,
		RemovedClient = 2
	}
}

namespace VALMEBEX.BelneLio.X509 {
	internal enum TimeType {
		Utc = 1,
		Generalized = 2
	}
}
