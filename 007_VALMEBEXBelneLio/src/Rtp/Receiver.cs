/*
 * Receives one inbound RTP stream. Each packet passed to ReceiveRtp goes through an optional test
 * hook, is decrypted under a lock, is turned into a frame by the CreateFrame delegate, and is then
 * handed along a chain of stages. In legacy mode the chain runs from the NACK buffer to FEC, then
 * the legacy jitter buffer, then ReceiveFrame; otherwise the jitter buffer calls back into FEC,
 * which ends at ReceiveFrame. Alongside this, receive counters and an interarrival jitter value
 * are kept under a shared lock, which GetReportBlock and HasUnreportedLoss read to build RTCP loss
 * reports and to feed the loss-based bandwidth estimate. The CanSend methods pace PLI, FIR, LRR
 * and NACK feedback, and Destroy waits briefly for in-flight packets before tearing down the
 * buffers and the decryption context.
 */
using System;

namespace VALMEBEX.BelneLio.Rtp {
	internal class Receiver<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection>
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
		where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection> {

		/// <summary>
		/// Built on first read of LogContext or replaced by UpdateLogContext; in both cases its
		/// RtpReceiverId is set to this receiver's Id.
		/// </summary>
		private LogContext _logContext;
		protected internal LogContext LogContext {
			get {
				if (_logContext == null) {
					_logContext = new LogContext {
						RtpReceiverId = Id
					};
				}
				return _logContext;
			}
		}
		/// <summary>
		/// Stores the result of Clone on the given context, or a new context when null is passed,
		/// and stamps it with this receiver's Id either way.
		/// </summary>
		internal void UpdateLogContext(LogContext context) {
			if (context != null) {
				_logContext = context.Clone();
			} else {
				_logContext = new LogContext();
			}
			_logContext.RtpReceiverId = Id;
		}
		private readonly VALMEBEX.BelneLio.Diagnostics.Config.DiagnosticsConfig _diagnosticsConfig;
		private VALMEBEX.BelneLio.Diagnostics.DiagnosticsService _jitterBufferDiagnosticsService;

		/// <summary>
		/// Number of ReceiveRtp calls currently inside the pipeline; Destroy polls it and waits for
		/// it to reach zero before tearing down.
		/// </summary>
		private readonly AtomicLong _framesInProcessing = new AtomicLong();
		/// <summary>
		/// Set by Destroy; volatile so that ReceiveRtp and ProcessJitter on other threads see the
		/// change without taking a lock.
		/// </summary>
		private volatile bool _closing = false;
		public String Id { get; private set; }
		public VALMEBEX.BelneLio.Transport RtpTransport { get; internal set; }
		public VALMEBEX.BelneLio.Transport RtcpTransport { get; internal set; }
		public StreamType Type { get; private set; }
		/// <summary>
		/// 2^32, the size of the 32-bit RTP timestamp space; used to wrap timestamp deltas and to
		/// extend timestamps across rollover.
		/// </summary>
		private const long _fourBytesMax = 0x100000000;
		public NackConfig NackConfig { get; private set; }
		public RedFecConfig FecConfig { get; private set; }
		public JitterConfig JitterConfig { get; private set; }
		public Boolean Legacy { get; private set; }
		/// <summary>
		/// Builds a frame from a decrypted header, payload and format; when it is unset,
		/// GenerateFrame returns default and the packet is dropped.
		/// </summary>
		public Function3<RtpPacketHeader, DataBuffer, TFormat, TFrame> CreateFrame;
		private readonly BitrateMonitor _BitrateMonitor;
		private readonly LossController _LossController;
		public long RemoteSynchronizationSource { get; private set; }
		public String RemoteRtpStreamId { get; private set; }
		public String RemoteRepairedRtpStreamId { get; private set; }
		public IParameters Parameters { get; private set; }
		public IFormatParameters<TFormat> FormatParameters { get; private set; }
		public IExtensionParameters ExtensionParameters { get; private set; }
		public VALMEBEX.BelneLio.Srtp.ProtectionParameters LocalProtectionParameters { get; private set; }
		public VALMEBEX.BelneLio.Srtp.ProtectionParameters RemoteProtectionParameters { get; private set; }
		public HexDump HexDump { get; private set; }
		/// <summary>
		/// NACK counts as enabled only when a config exists and its buffering is not disabled;
		/// FecEnabled and JitterEnabled follow the same pattern with their own flags.
		/// </summary>
		public bool NackEnabled {
			get {
				var nackConfig = NackConfig;
				return nackConfig != null && !nackConfig.DisableBuffering;
			}
		}
		public bool FecEnabled {
			get {
				var fecConfig = FecConfig;
				return fecConfig != null && !fecConfig.Disabled;
			}
		}
		public bool JitterEnabled {
			get {
				var jitterConfig = JitterConfig;
				return jitterConfig != null && !jitterConfig.DisableBuffering;
			}
		}
		public long OctetsReceivedRtp => _OctetsReceivedRtp.Value;
		private readonly AtomicLong _OctetsReceivedRtp = new AtomicLong();
		public long PacketsReceivedRtp => _PacketsReceivedRtp.Value;
		private readonly AtomicLong _PacketsReceivedRtp = new AtomicLong();
		public long OctetsReceivedRtcp => _OctetsReceivedRtcp.Value;
		private readonly AtomicLong _OctetsReceivedRtcp = new AtomicLong();
		public long PacketsReceivedRtcp => _PacketsReceivedRtcp.Value;
		private readonly AtomicLong _PacketsReceivedRtcp = new AtomicLong();
		private long _LastPliSendSystemTimestamp = -1;
		private long _LastCcmSendSystemTimestamp = -1;
		private long _LastCcmSendIncrementSystemTimestamp = -1;
		private int _LastCcmSendSequenceNumber = -1;
		private long _LastNackSendSystemTimestamp = -1;
		public long NacksSent => _NacksSent.Value;
		private readonly AtomicLong _NacksSent = new AtomicLong();
		public long PlisSent => _PlisSent.Value;
		private readonly AtomicLong _PlisSent = new AtomicLong();
		public long FirsSent => _FirsSent.Value;
		private readonly AtomicLong _FirsSent = new AtomicLong();
		public long LrrsSent => _LrrsSent.Value;
		private readonly AtomicLong _LrrsSent = new AtomicLong();
		/// <summary>
		/// In legacy mode the receiver counts discards itself; otherwise the count is the jitter
		/// buffer's late count, or 0 before that buffer exists or after Destroy has nulled it.
		/// </summary>
		public long PacketsDiscarded
		{
			get
			{
				if (Legacy)
				{
					return this._PacketsDiscarded.Value;
				}
				var jitterBuffer = this._JitterBuffer;
				if (jitterBuffer == null)
				{
					return 0;
				}
				return jitterBuffer.LateCount;
			}
		}
		private readonly AtomicLong _PacketsDiscarded = new AtomicLong();
		/// <summary>
		/// Same split as PacketsDiscarded: the legacy counter, or the jitter buffer's duplicate
		/// count, or 0 when there is no jitter buffer.
		/// </summary>
		public long PacketsDuplicated
		{
			get
			{
				if (Legacy)
				{
					return this._PacketsDuplicated.Value;
				}
				var jitterBuffer = this._JitterBuffer;
				if (jitterBuffer == null)
				{
					return 0;
				}
				return jitterBuffer.DuplicateCount;
			}
		}
		private readonly AtomicLong _PacketsDuplicated = new AtomicLong();
		public long PacketsRepaired => _PacketsRepaired.Value;
		private readonly AtomicLong _PacketsRepaired = new AtomicLong();
		/// <summary>
		/// Minimum gap between two NACK rate log entries: ten seconds expressed in ticks.
		/// </summary>
		private readonly Int32 _NackRateReportDelayTicks = 10 * Constants.TicksPerSecond;
		private int _NacksSentSinceLastReport = -1;
		private Int64 _LastNackRateReportSystemTimestamp = -1;
		/// <summary>
		/// NACKs per second above which UpdateNackSenderStatistics logs a poor-network warning;
		/// above _NackRateCritical it logs a critical one instead.
		/// </summary>
		private readonly Int32 _NackRateWarning = 10;
		private readonly Int32 _NackRateCritical = 150;
		/// <summary>
		/// Extended sequence number and 16-bit RTP sequence number of the next frame the legacy
		/// NACK buffer should release; both are -1 until the first frame arrives.
		/// </summary>
		private long _NextNackBufferSequenceNumber = -1;
		private int _NextNackBufferRtpSequenceNumber = -1;
		/// <summary>
		/// Guards the packet index range, the baseline timestamps, the transit value and the jitter
		/// value, so that statistics updates and report reads see one consistent set.
		/// </summary>
		private readonly object _ReceiveCountsLock = new object();
		/// <summary>
		/// Extended sequence number range seen so far; the expected packet count is max - min + 1.
		/// </summary>
		private long _MinReceivedPacketIndex = -1;
		private long _MaxReceivedPacketIndex = -1;
		private string _LogScope;
		private VALMEBEX.BelneLio.Fec.Receiver _FecReceiver;
		private int _RedPayloadType;
		private int _UlpFecPayloadType;
		private int _CurrentPayloadType = -1;
		private int _CurrentClockRate = -1;
		private LastSenderReportInfo _LastSenderReportInfo;
		/// <summary>
		/// Received and expected totals as of the last report block, so each report covers only the
		/// interval since the previous one.
		/// </summary>
		private long _LastReceivedPacketCount;
		private long _LastExpectedPacketCount;
		/// <summary>
		/// Earliest RTP timestamp and earliest arrival time; transit is measured relative to both
		/// so the numbers stay small.
		/// </summary>
		private long _MinReceivedRtpTimestamp = -1;
		private long _MinReceivedSystemTimestamp = -1;
		private long _LastReceiveTransit;
		private double _ReceiveJitter;
		/// <summary>
		/// RTP/system timestamp pair from the latest sender report; ProcessFrame maps frame
		/// timestamps to system time relative to it.
		/// </summary>
		private FrameContext _ReferenceTimestamps;
		private readonly NetworkTimeProtocol _NetworkTimeProtocol = NetworkTimeProtocol.Absolute;
		private VALMEBEX.BelneLio.Srtp.Context _Context;
		private readonly object _DecryptRtpLock = new object();
		private JitterEstimator _JitterEstimator;
		private InterFrameDelay _InterFrameDelay;
		private VALMEBEX.BelneLio.Diagnostics.DurationTimer _DecryptDurationTimer;
		private long _LastFinalTimestamp = -1;
		/// <summary>
		/// Average of video frame durations recorded in ProcessFinal; ProcessJitter hands it to the
		/// jitter buffer when NACK is off.
		/// </summary>
		private readonly MovingAverage _FrameDurationAverage = new MovingAverage(100);
		/// <summary>
		/// Number of RED packets that carried only FEC; FecReceiverCallback subtracts it from the
		/// sequence numbers of the frames it delivers.
		/// </summary>
		private long _SoloFecCount;
		public int CurrentPayloadType => _CurrentPayloadType;
		public int CurrentClockRate => _CurrentClockRate;
		public int CurrentJitter
		{
			get
			{
				if (_CurrentClockRate == -1)
				{
					return 0;
				}
				// Converts _ReceiveJitter from RTP clock units to milliseconds, rounded up: jitter
				// 160 at 8000 Hz gives 160*1000/8000 = 20 ms.
				return (int)MathAssistant.Ceil(_ReceiveJitter * Constants.MillisecondsPerSecond / _CurrentClockRate);
			}
		}
		public Action1<TFrame> ReceiveFrame { get; set; } 

		/// <summary>
		/// Sends control frames such as NACKs; the result is compared against SendFrameSuccess to
		/// decide whether a NACK counts as sent.
		/// </summary>
		public Function2<MediaControlFrame[], long, int> SendControlFrames { get; set; }

		public double LossBasedBandwidthEstimate => _LossController.BandwidthEstimate;
		public double InitialLossBasedBandwidthEstimate => _LossController.InitialBandwidthEstimate;
		public VALMEBEX.BelneLio.Jitter.Buffer<TFrame, TBuffer, TBufferCollection, TFormat> LegacyJitterBuffer { get; private set; }
		public VALMEBEX.BelneLio.Nack.Buffer<TFrame, TBuffer, TBufferCollection, TFormat> LegacyNackBuffer { get; private set; }
		/// <summary>
		/// 65536, the 16-bit RTP sequence number space; an extended index modulo this value gives
		/// the sequence number seen on the wire.
		/// </summary>
		private const Int32 _RtpSequenceNumberRange = 0x10000;
		/// <summary>
		/// Number of times the 32-bit RTP timestamp has wrapped, as tracked by
		/// GetMediaFrameTimestamp.
		/// </summary>
		private long TimestampRolloverCounter;
		

		/// <summary>
		/// When set, the next legacy NACK pass reads out everything up to the current frame and
		/// then clears the flag.
		/// </summary>
		internal Boolean FlushBuffer { get; set; } = false;
		/// <summary>
		/// Optional hook that can replace each incoming RTP buffer before decryption; returning
		/// null discards the packet.
		/// </summary>
		public Function1<DataBuffer, DataBuffer> TestReceivedRtpBuffer { get; set; }

		public Receiver(StreamType type, long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId, Int32 initialBandwidthEstimate, NackConfig nackConfig, RedFecConfig fecConfig, JitterConfig jitterConfig, bool legacy, IParameters parameters, IFormatParameters<TFormat> formatParameters, IExtensionParameters extensionParameters, VALMEBEX.BelneLio.Srtp.ProtectionParameters localProtectionParameters, VALMEBEX.BelneLio.Srtp.ProtectionParameters remoteProtectionParameters, HexDump hexDump, Function1<int, TFrame[]> createFrameArray, VALMEBEX.BelneLio.Transport rtpTransport, VALMEBEX.BelneLio.Transport rtcpTransport, LogContext logContext, VALMEBEX.BelneLio.Diagnostics.Config.DiagnosticsConfig diagnosticsConfig) {
			RtpTransport = rtpTransport;
			RtcpTransport = rtcpTransport;
            this.Type = type;
            this.NackConfig = nackConfig;
            this.FecConfig = fecConfig;
            this.JitterConfig = jitterConfig;
            this.Legacy = legacy;
            // The remote SSRC is held at -1 here and set only through FinishInitialization, either
            // at the end of the constructor when a real SSRC is given or later from the first
            // received packet.
            this.RemoteSynchronizationSource = -1;
            this.RemoteRtpStreamId = remoteRtpStreamId;
			this.RemoteRepairedRtpStreamId = remoteRepairedRtpStreamId;
            this.Parameters = parameters;
            this.FormatParameters = formatParameters;
            this.ExtensionParameters = extensionParameters;
			LocalProtectionParameters = localProtectionParameters;
            this.RemoteProtectionParameters = remoteProtectionParameters;
			this.HexDump = hexDump;
	
			_BitrateMonitor = new BitrateMonitor(new SystemClock());
			_LossController = new LossController(new SystemClock(), initialBandwidthEstimate);

			Id = Utility.GenerateId();
			UpdateLogContext(logContext);
			_diagnosticsConfig = diagnosticsConfig;

			// The legacy NACK buffer exists only when legacy mode and NACK buffering are both on;
			// ProcessLegacyNack uses it whenever NackEnabled is true.
			if (Legacy && NackEnabled) {
				LegacyNackBuffer = new VALMEBEX.BelneLio.Nack.Buffer<TFrame, TBuffer, TBufferCollection, TFormat>(this.Type.ToString(), this.NackConfig.ReceiveBufferLength, createFrameArray);
			}

			// The SRTP context pairs the local key and salt with the remote ones. It must exist
			// before FinishInitialization runs, because that method writes the remote SSRC into
			// it.
			this._Context = new VALMEBEX.BelneLio.Srtp.Context(localProtectionParameters.ProtectionProfileString, localProtectionParameters.Key, localProtectionParameters.Salt, remoteProtectionParameters.Key, remoteProtectionParameters.Salt);
			_Context.UpdateLogContext(this.LogContext);

			if (remoteSynchronizationSource != -1) {
				FinishInitialization(remoteSynchronizationSource);
			}
		}

		/// <summary>
		/// Completes the setup that needs the remote SSRC. For example, an audio stream with SSRC
		/// 12345 gets the log scope audio-12345, which also names the jitter estimator; the SSRC is
		/// also passed to the SRTP context and to the name of the decrypt timer.
		/// </summary>
		private void FinishInitialization(long remoteSynchronizationSource) {
			RemoteSynchronizationSource = remoteSynchronizationSource;
			_LogScope = String.Format("{0}-{1}", Type.ToString().ToLower(), remoteSynchronizationSource.ToString());

			_JitterEstimator = new JitterEstimator(_LogScope);
			_Context.RemoteSynchronizationSource = remoteSynchronizationSource;
			_DecryptDurationTimer = VALMEBEX.BelneLio.Diagnostics.Timers.GetDurationTimer(String.Format("RTP Decrypt ({0} {1})", Type.ToString(), remoteSynchronizationSource.ToString()));
		}

		public void Destroy() {
			// Set first so that new packets are refused. The loop then waits at most 100 polls of
			// 10 ms (about one second) for in-flight packets, and teardown proceeds even if some
			// remain.
			_closing = true;

			// wait on frames still in processing
			var sleepRetryLimit = 100;
			var sleepRetryCount = 0;
			
			while (_framesInProcessing.Value > 0 && sleepRetryCount < sleepRetryLimit) {
				_log.Debug(this.Id, this.LogContext, "Attempted a Destroy on Receiver but " + _framesInProcessing.Value.ToString() + " frame(s) where still been processed. Will try again in 10 ms...");
				sleepRetryCount++;
				ManagedThread.Sleep(10);
			}

			_log.Debug(this.Id, this.LogContext, "Destroying Receiver");

			if (_jitterBufferDiagnosticsService != null) {
				_jitterBufferDiagnosticsService.Stop();
			}

			// Each part is nulled after Destroy, so ReceiveRtp, ProcessJitter and the statistics
			// properties treat it as absent.
			if (_JitterBuffer != null) {
				_JitterBuffer.Destroy();
				_JitterBuffer = null;
			}
			if (_Context != null) {
				_Context.Destroy();
				_Context = null;
			}
			if (_DecryptDurationTimer != null) {
				_DecryptDurationTimer.Destroy();
				_DecryptDurationTimer = null;
			}
		}

		/// <summary>
		/// Non-legacy jitter buffer, created on the first frame in ProcessJitter with the clock
		/// rate known at that point.
		/// </summary>
		JitterBuffer<TFrame, TBuffer, TBufferCollection, TFormat> _JitterBuffer;

		/// <summary>
		/// PacketsLost is the cumulative value last computed by GetReportBlock, so it stays 0 until
		/// a report block has been built.
		/// </summary>
		public MediaReceiverStats GetStats() {
			var codecStats = GetCodecStats();
			return new MediaReceiverStats {
				Id = Id,
				Timestamp = DateTime.UtcNow,
				SynchronizationSource = RemoteSynchronizationSource,
				RtpStreamId = RemoteRtpStreamId,
				RepairedRtpStreamId = RemoteRepairedRtpStreamId,
				Codec = codecStats,
				NackCount = _NacksSent.Value,
				PliCount = _PlisSent.Value,
				FirCount = _FirsSent.Value,
				LrrCount = _LrrsSent.Value,
				BytesReceived = _OctetsReceivedRtp.Value,
				PacketsReceived = _PacketsReceivedRtp.Value,
				PacketsLost = _InboundPacketsLostRtp,
				PacketsDiscarded = PacketsDiscarded,
				PacketsDuplicated = PacketsDuplicated,
				PacketsRepaired = PacketsRepaired,
				Jitter = CurrentJitter,
				RoundTripTime = RoundTripTime
			};
		}

		/// <summary>
		/// -1 when no RTP transport is set.
		/// </summary>
		public int RoundTripTime => RtpTransport?.RoundTripTime ?? -1;

		/// <summary>
		/// Returns null until a non-injected payload type has been seen, or when that type has no
		/// negotiated format; the channel count is filled in only for audio formats.
		/// </summary>
		private CodecStats GetCodecStats() {
			var payloadType = _CurrentPayloadType;
			if (payloadType == -1) {
				return null;
			}
			var format = FormatParameters.GetNegotiatedFormat(payloadType);
			if (format == null) {
				return null;
			}
			var codecStats = new CodecStats {
				Id = Id,
				Timestamp = DateTime.UtcNow,
				Name = format.Name,
				ClockRate = format.ClockRate,
				Parameters = format.Parameters,
				PayloadType = payloadType,
				CodecType = CodecType.Decode
			};
			if (Type == StreamType.Audio) {
				var audioFormat = format as AudioFormat;
				if (audioFormat != null) {
					codecStats.ChannelCount = audioFormat.ChannelCount;
				}
			}
			return codecStats;
		}

		/// <summary>
		/// Returns true only when a frame was built and handed into processing. It returns false
		/// when closing, when the hook drops the buffer, or on a missing context or failed
		/// decryption. It also returns false on an empty header or payload, an unknown payload
		/// type, or when no frame is produced.
		/// </summary>
		public Boolean ReceiveRtp(InboundRtp rtp, Int32 roundTripTime) {
			if (_closing) {
				return false;
			}

			// The increment sits between two _closing checks, so any call that passes the second
			// check is already counted, and Destroy waits for it.
			_framesInProcessing.Increment();

			if (_closing) {
				_framesInProcessing.Decrement();
				return false;
			}

			// The first packet supplies the remote SSRC when none was given to the constructor.
			if (RemoteSynchronizationSource == -1) {
				FinishInitialization(rtp.Header.SynchronizationSource);
			}

			try {
				// allow middleware to mangle RTP buffer
				var testReceivedRtpBuffer = TestReceivedRtpBuffer;
				if (testReceivedRtpBuffer != null) {
					rtp.Buffer = testReceivedRtpBuffer(rtp.Buffer);
					if (rtp.Buffer == null) {
						return false;
					}
				}

				var context = _Context;
				if (context == null) {
					_log.Warn(_LogScope, _logContext, "Discarding inbound frame. Missing decryption context.");
					return false;
				}

				VALMEBEX.BelneLio.Diagnostics.DurationSample durationSample = null;
				var durationTimer = _DecryptDurationTimer;
				if (durationTimer != null) {
					durationSample = durationTimer.BeginSample();
				}

				PacketPair packetPair = null;
				try {
					// Decryption through the shared context runs one call at a time under this
					// lock; the timer sample is ended in finally, so a throwing decrypt still
					// closes it.
					lock (_DecryptRtpLock) {
						packetPair = context.DecryptRtp(rtp.Buffer, rtp.Header);
					}
				} finally {
					if (durationTimer != null) {
						durationTimer.EndSample(durationSample);
					}
				}

				if (packetPair == null) {
					_log.Warn(_LogScope, _logContext, "Discarding inbound frame. Decryption failed.");
					return false;
				}

				var header = packetPair.Header;
				if (header == null) {
					_log.Warn(_LogScope, _logContext, "Discarding inbound frame. Header is empty.");
					return false;
				}

				var payload = packetPair.Payload;
				if (payload == null) {
					_log.Warn(_LogScope, _logContext, "Discarding inbound frame. Payload is empty.");
					return false;
				}

				try {
					HexDump?.WriteRtp(false, ManagedStopwatch.GetTimestamp(), header, payload);

					var format = FormatParameters.GetNegotiatedFormat(header.PayloadType);
					if (format == null) {
						_log.Warn(_LogScope, _logContext, "Discarding inbound frame. Unrecognized payload type " + header.PayloadType + ".");
						return false;
					}

					var frame = GenerateFrame(header, payload, format, context);
					if (frame == null) {
						return false;
					}

					// Injected formats leave the current payload type and clock rate unchanged, so
					// stats and jitter keep describing the negotiated media.
					if (!format.IsInjected) {
						_CurrentPayloadType = header.PayloadType;
						_CurrentClockRate = format.ClockRate;
					}
					frame.NetworkSystemTimestamp = rtp.NetworkSystemTimestamp;
					frame.TransportSystemTimestamp = rtp.TransportSystemTimestamp;
					ProcessFrame(frame, roundTripTime);

					return true;
				} finally {
					// Every path after the decrypt checks frees the payload here, including an
					// unknown format or a null frame.
					payload.Free();
				}
			} finally {
				// Runs on every path after the increment, so Destroy's wait can end. The bitrate
				// monitor is fed total bits received: 125000 octets gives 1000000.
				_framesInProcessing.Decrement();
				_BitrateMonitor.Update(OctetsReceivedRtp * 8);
				_LossController.CurrentBitrate = _BitrateMonitor.Bitrate;
			}
		}

		private void ProcessFrame(TFrame frame, Int32 roundTripTime) {
			if (_closing) {
				return;
			}

			var referenceTimestamps = _ReferenceTimestamps;
			if (referenceTimestamps != null) {
				// Maps the media timestamp onto system time from the last sender report: a delta
				// of 9000 at a 90000 Hz clock adds 0.1 s worth of ticks to the report's system
				// time.
				var deltaRtpTimestamp = (frame.Timestamp - referenceTimestamps.RtpTimestamp) % _fourBytesMax;
				var deltaSystemTimestamp = deltaRtpTimestamp * Constants.TicksPerSecond / _CurrentClockRate;
				frame.SystemTimestamp = referenceTimestamps.SystemTimestamp + deltaSystemTimestamp;
			}

			var header = frame.Buffer.RtpHeader;
			// The counted length is the header plus the payload; the sequence number is the
			// extended one set in GenerateFrame.
			UpdateRtpReceiverStatistics(header, frame.Buffer.SequenceNumber, _CurrentClockRate, header.CalculateHeaderLength() + frame.Buffer.DataBuffer.Length, frame.NetworkSystemTimestamp);

			if (Legacy) {
				ProcessLegacyNack(frame, roundTripTime);
			} else {
				ProcessJitter(frame, roundTripTime);
			}
		}

		/// <summary>
		/// Legacy path: frames are written into a sequence-ordered NACK buffer and released in
		/// order through LegacyNackBufferReadFrameCallback, which forwards them to FEC. The NACK
		/// callback sends generic NACKs for gaps.
		/// </summary>
		private void ProcessLegacyNack(TFrame frame, Int32 roundTripTime) {
			if (LegacyNackBuffer != null) {
				// The buffer's retransmission timeout follows the round-trip time passed with each
				// frame.
				LegacyNackBuffer.RetransmissionTimeout = roundTripTime;
			}

			// check if enabled
			if (!NackEnabled) {
				// forward onto fec receiver
				ProcessFec(frame);
				return;
			}

			// store the first sequence number when read would be called
			if (_NextNackBufferSequenceNumber == -1) {
				_NextNackBufferSequenceNumber = frame.Buffer.SequenceNumber;
				_NextNackBufferRtpSequenceNumber = frame.Buffer.RtpSequenceNumber;
			}

			// if our difference in frames processed is already more than what our buffer can
			// hold, then we automatically read everything from our buffer up until our
			// new minimum
			if (frame.Buffer.SequenceNumber - _NextNackBufferSequenceNumber > LegacyNackBuffer.Length || FlushBuffer) {
				FlushBuffer = false;
				var skippedSequenceNumber = _NextNackBufferSequenceNumber;
				var skippedRtpSequenceNumber = _NextNackBufferRtpSequenceNumber;
				while (skippedRtpSequenceNumber < frame.Buffer.RtpSequenceNumber) {
					LegacyNackBuffer.Read(skippedSequenceNumber, skippedRtpSequenceNumber, -1, frame.TransportSystemTimestamp, ProcessFec, null);
					skippedRtpSequenceNumber++;
					skippedSequenceNumber++;
				}
				_NextNackBufferSequenceNumber = frame.Buffer.SequenceNumber;
				_NextNackBufferRtpSequenceNumber = frame.Buffer.RtpSequenceNumber;
			}

			var result = LegacyNackBuffer.Write(frame);
			// A Write result of -1 means a duplicate; any other negative result is counted as a
			// late packet.
			if (result < 0) {
				if (result == -1) {
					_PacketsDuplicated.Increment();
					_log.Verbose(_LogScope, _logContext, "NACK buffer is discarding duplicate packet for stream.");
				} else {
					_PacketsDiscarded.Increment();
					_log.Debug(_LogScope, _logContext, "NACK buffer is discarding late packet for stream.");
				}
			}

			while (LegacyNackBuffer.Read(_NextNackBufferSequenceNumber, _NextNackBufferRtpSequenceNumber, frame.Timestamp, frame.TransportSystemTimestamp, LegacyNackBufferReadFrameCallback, LegacyNackBufferReadNackCallback)) ;
		}

		/// <summary>
		/// Moves the next position past the released frame, wrapping the RTP sequence number so
		/// that 65535 becomes 0, then forwards the result of Clone to FEC.
		/// </summary>
		private void LegacyNackBufferReadFrameCallback(TFrame frame) {
			_NextNackBufferSequenceNumber = frame.Buffer.SequenceNumber + 1;
			_NextNackBufferRtpSequenceNumber = (frame.Buffer.RtpSequenceNumber + 1) % _RtpSequenceNumberRange;
			ProcessFec(frame.Clone());
		}

		/// <summary>
		/// Wraps one NACK in a control frame addressed to the remote SSRC; the NACK statistics are
		/// updated only when the send succeeds.
		/// </summary>
		private void LegacyNackBufferReadNackCallback(GenericNack nack) {
			var frame = new GenericNackControlFrame(nack) {
				MediaSourceSynchronizationSource = RemoteSynchronizationSource
			};
			var sendControlFrames = SendControlFrames;
			if (sendControlFrames != null && sendControlFrames(new MediaControlFrame[] { frame }, -1) == VALMEBEX.BelneLio.MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameSuccess) {
				UpdateNackSenderStatistics();
			}
		}

		/// <summary>
		/// Creates the legacy jitter buffer on first use with the clock rate current at that
		/// moment, feeding ProcessFinal. A failed Push is counted as a late discard.
		/// </summary>
		private void ProcessLegacyJitter(TFrame frame) {
			if (!JitterEnabled) {
				// forward onto callback
				ProcessFinal(frame);
				return;
			}

			// store a clock rate when the jitter buffer is created
			if (LegacyJitterBuffer == null) {
				LegacyJitterBuffer = new VALMEBEX.BelneLio.Jitter.Buffer<TFrame, TBuffer, TBufferCollection, TFormat>(_CurrentClockRate, ProcessFinal) {
					Length = this.JitterConfig.BufferLength
				};
			}

			if (!LegacyJitterBuffer.Push(frame)) {
				this._PacketsDiscarded.Increment();
				_log.Debug(_LogScope, _logContext, "Jitter buffer is discarding late packet for stream.");
			}
		}

		/// <summary>
		/// Non-legacy path: updates the jitter estimate from inter-frame delay, pushes the frame
		/// into the jitter buffer, and turns any missing packet indexes the buffer returns into
		/// generic NACKs.
		/// </summary>
		private void ProcessJitter(TFrame frame, Int32 roundTripTime) {
			if (_InterFrameDelay == null) {
				_InterFrameDelay = new InterFrameDelay(_CurrentClockRate);
			}

			// build our jitter buffer instance
			JitterBuffer<TFrame, TBuffer, TBufferCollection, TFormat> jitterBuffer = _JitterBuffer;
			// Creation is skipped while closing. If Destroy starts during setup, the new buffer
			// and its diagnostics are torn down again before any frame is pushed.
			if ((_JitterBuffer == null) && !_closing) {
				_JitterBuffer = new JitterBuffer<TFrame, TBuffer, TBufferCollection, TFormat>(_CurrentClockRate, ProcessFec) {
					NackEnabled = NackEnabled,
					RtpStreamId = RemoteRtpStreamId,
					SynchronizationSource = RemoteSynchronizationSource
				};
				jitterBuffer = _JitterBuffer;

				if (jitterBuffer != null) {
					// Initial frame duration guess: audio uses the default audio frame length.
					// Video uses 1000 ms with NACK and 200 ms without it, and the 200 ms is later
					// replaced by the measured average.
					switch (Type) {
						case StreamType.Audio:
							jitterBuffer.AverageFrameDurationMillis = Constants.DefaultMillisecondsPerAudioFrame;
							break;
						case StreamType.Video:
							if (NackEnabled) {
								jitterBuffer.AverageFrameDurationMillis = 1000;
							} else {
								jitterBuffer.AverageFrameDurationMillis = 200;
							}
							break;
					}

					if (_diagnosticsConfig.Rtp.Receiver.JitterBuffer.Enabled) {
						_jitterBufferDiagnosticsService = new VALMEBEX.BelneLio.Diagnostics.DiagnosticsService(
							"JitterBuffer",
							this.LogContext,
							jitterBuffer,
							_diagnosticsConfig.Rtp.Receiver.JitterBuffer.IntervalMs
						);
						_jitterBufferDiagnosticsService.Start();
					}

					if (_closing && jitterBuffer != null) {
						if (_jitterBufferDiagnosticsService != null) {
							_jitterBufferDiagnosticsService.Stop();
						}

						jitterBuffer.Destroy();
						_JitterBuffer = null;
						return;
					}
				}
			} else if (_closing) {
				return;
			}

			switch (Type) {
				case StreamType.Audio:
					// Audio updates the estimate on every packet, using the payload size as the
					// frame size.
					_JitterEstimator.UpdateEstimate(
						_InterFrameDelay.CalculateDelayMillis(frame.Timestamp, frame.TransportSystemTimestamp),
						frame.Buffer.DataBuffer.Length
					);
					jitterBuffer.JitterEstimateMillis = _JitterEstimator.JitterEstimate;
					break;
				case StreamType.Video:
					// Video passes a fixed size of 500 and updates only on packets with the marker
					// bit set.
					if (frame.Buffer.RtpHeader.Marker) {
						// only update jitter estimate with a full assembled frame
						_JitterEstimator.UpdateEstimate(
							_InterFrameDelay.CalculateDelayMillis(frame.Timestamp, frame.TransportSystemTimestamp),
							500);
						jitterBuffer.JitterEstimateMillis = _JitterEstimator.JitterEstimate;
					}
					if (!NackEnabled) {
						// The cast truncates, so an average of 33.7 ms becomes 33.
						var averageFrameDuration = _FrameDurationAverage.Average;
						if (averageFrameDuration > 0) {
							jitterBuffer.AverageFrameDurationMillis = (int)averageFrameDuration;
						}
					}
					break;
			}

			jitterBuffer.RoundTripTimeMillis = roundTripTime;
			// Push returns the extended indexes of packets it considers missing; the result may be
			// null or empty.
			long[] missingPacketIndexes = jitterBuffer.Push(frame, frame.TransportSystemTimestamp);

			// check if frames need to be nacked for
			if (missingPacketIndexes != null && missingPacketIndexes.Length > 0) {
				var sendControlFrames = SendControlFrames;
				if (sendControlFrames != null) {
					GenericNack nack = null;
					long offset = 0;
					var nacks = new System.Collections.Generic.List<GenericNack>();
					// Indexes are grouped into NACK entries, each a base PacketId (index modulo
					// 65536) plus marks for packets up to 16 after it. For missing indexes 100,
					// 103 and 120: 100 starts an entry, 103 is marked as +3 on it, and 120 is 20
					// past 100, so it starts a new entry.
					foreach (long missingPacketIndex in missingPacketIndexes) {
						if (nack == null) {
							nack = new GenericNack();
							nacks.Add(nack);
							nack.PacketId = (Int32)(missingPacketIndex % _RtpSequenceNumberRange);
							offset = missingPacketIndex;
						} else {
							long delta = missingPacketIndex - offset;
							if (delta > 16) {
								nacks.Add(nack = new GenericNack());
								nack.PacketId = (Int32)(missingPacketIndex % _RtpSequenceNumberRange);
								offset = missingPacketIndex;
							} else {
								// missed frame can fit in this nack
								nack.SetLostPacketIdPlus((int)delta, true);
							}
						}
					}

					// All entries go out in one control frame, and a successful send counts as one
					// NACK sent.
					GenericNackControlFrame frame2 = new GenericNackControlFrame(nacks.ToArray()) {
						MediaSourceSynchronizationSource = RemoteSynchronizationSource
					};
					if (sendControlFrames(new MediaControlFrame[] { frame2 }, -1) == VALMEBEX.BelneLio.MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameSuccess) {
						UpdateNackSenderStatistics();
					}
				}
			}
		}

		/// <summary>
		/// When FEC is off or the packet is not RED, the frame goes straight to the next stage. RED
		/// packets are rebuilt into raw header-plus-payload bytes and given to the FEC receiver,
		/// whose callback delivers the resulting media packets.
		/// </summary>
		private void ProcessFec(TFrame frame) {
			// check if enabled
			if (!FecEnabled) {
				// forward onto jitter buffer
				if (Legacy) {
					ProcessLegacyJitter(frame);
				} else {
					ProcessFinal(frame);
				}
				return;
			}

			// store a fec receiver for this stream
			if (_FecReceiver == null) {
				// The RED and ULPFEC payload types are looked up once, when the FEC receiver is
				// first needed.
				_FecReceiver = new VALMEBEX.BelneLio.Fec.Receiver(FecReceiverCallback);
				_RedPayloadType = FormatParameters.GetNegotiatedPayloadType(FormatParameters.RedFormat);
				_UlpFecPayloadType = FormatParameters.GetNegotiatedPayloadType(FormatParameters.UlpFecFormat);
			}

			// check if red
			if (frame.Buffer.RtpHeader.PayloadType == _RedPayloadType) {
				var frameHeader = frame.Buffer.RtpHeader;
				var originalHeaderLength = frameHeader.CalculateHeaderLength();
				var payloadBuffer = frame.Buffer.DataBuffer;
				// The FEC receiver takes whole packets, so the header is written again in front of
				// the payload in one new buffer.
				var rawPacketBuffer = DataBuffer.Allocate(originalHeaderLength + payloadBuffer.Length);
				frameHeader.WriteTo(rawPacketBuffer, 0);
				rawPacketBuffer.Write(payloadBuffer, originalHeaderLength);

				if (!_FecReceiver.AddReceivedRedPacket(originalHeaderLength, frameHeader.SequenceNumber, rawPacketBuffer.Data, rawPacketBuffer.Length, _UlpFecPayloadType)) {
					_log.Warn("Could not process RED packet.");
					return;
				}

				// RED packets that held only FEC are counted so that later frame sequence numbers
				// can be shifted down.
				if (_FecReceiver.LastPacketReceivedSoloFec) {
					_SoloFecCount++;
				}

				if (!_FecReceiver.ProcessReceivedFec()) {
					_log.Warn("Could not process FEC packet.");
					return;
				}
			} else {
				// pass to jitter buffer; we're done
				if (Legacy) {
					ProcessLegacyJitter(frame);
				} else {
					ProcessFinal(frame);
				}
				return;
			}
		}

		/// <summary>
		/// Called by the FEC receiver for each packet it yields, original or recovered. It parses
		/// the packet again into a frame and continues to the jitter stage, and does nothing once
		/// Destroy has removed the context.
		/// </summary>
		private void FecReceiverCallback(VALMEBEX.BelneLio.Fec.RawPacket raw, bool recovered) {
			if (_Context != null) {
				var buffer = DataBuffer.Wrap(raw.Data, 0, raw.Length);
				var header = RtpPacketHeader.ReadFrom(buffer);
				var format = FormatParameters.GetNegotiatedFormat(header.PayloadType);
				if (format != null) {
					var frame = GenerateFrame(header, buffer.Subset(header.CalculateHeaderLength()), format, _Context);
					if (frame != null) {
						if (recovered) {
							_PacketsRepaired.Increment();
						}
						// Extended index 5000 with 3 FEC-only packets so far becomes 4997; the RTP
						// number is recomputed as 4997 % 65536, and the frame, the buffer and the
						// header all get the new values.
						frame.SequenceNumber -= _SoloFecCount; // reset our sequence state from FEC only packets
						frame.RtpSequenceNumber = (int)(frame.SequenceNumber % _RtpSequenceNumberRange);
						frame.Buffer.SequenceNumber = frame.SequenceNumber;
						frame.Buffer.RtpHeader.SequenceNumber = frame.RtpSequenceNumber;

						if (Legacy) {
							ProcessLegacyJitter(frame);
						} else {
							ProcessFinal(frame);
						}
					}
				}
			}
		}

		/// <summary>
		/// Delivers the frame, then, for video, records one duration per distinct timestamp, since
		/// packets of the same video frame share a timestamp.
		/// </summary>
		private void ProcessFinal(TFrame frame) {
			var receiveFrame = ReceiveFrame;
			if (receiveFrame != null) {
				receiveFrame(frame);
			}
			if (Type == StreamType.Video && frame.Timestamp != _LastFinalTimestamp) {
				if (_LastFinalTimestamp != -1) {
					// Timestamps 90000 then 93000 give a delta of 3000, which is converted to a
					// duration using the current clock rate; the first timestamp only sets the
					// baseline.
					_FrameDurationAverage.Add(
						SoundUtility.CalculateDurationFromTimestampDelta((int)(frame.Timestamp - _LastFinalTimestamp), _CurrentClockRate)
					);
				}
				_LastFinalTimestamp = frame.Timestamp;
			}
		}

		/// <summary>
		/// Tracks the extended sequence range and totals, then updates the interarrival jitter.
		/// Transit is arrival time in RTP units minus the packet's RTP timestamp, both taken
		/// relative to the earliest seen. Jitter moves 1/16 of the way toward each absolute transit
		/// change, so from 0 a change of 32 gives 2.
		/// </summary>
		private void UpdateRtpReceiverStatistics(RtpPacketHeader header, long sequenceNumber, int clockRate, int packetLength, long networkSystemTimestamp) {
			lock (_ReceiveCountsLock) {
				if (_MinReceivedSystemTimestamp == -1) {
					_MinReceivedRtpTimestamp = header.Timestamp;
					_MinReceivedSystemTimestamp = networkSystemTimestamp;
					_MinReceivedPacketIndex = sequenceNumber;
					_MaxReceivedPacketIndex = sequenceNumber;
				}
				_MinReceivedRtpTimestamp = MathAssistant.Min(header.Timestamp, _MinReceivedRtpTimestamp);
				_MinReceivedSystemTimestamp = MathAssistant.Min(networkSystemTimestamp, _MinReceivedSystemTimestamp);
				_MinReceivedPacketIndex = MathAssistant.Min(sequenceNumber, _MinReceivedPacketIndex);
				_MaxReceivedPacketIndex = MathAssistant.Max(sequenceNumber, _MaxReceivedPacketIndex);
				_OctetsReceivedRtp.Add(packetLength);
				_PacketsReceivedRtp.Increment();

				// The arrival offset in ticks is scaled to RTP units (0.02 s at 8000 Hz is 160),
				// then the RTP timestamp offset is subtracted.
				var tempTransit = (networkSystemTimestamp - _MinReceivedSystemTimestamp) * clockRate / Constants.TicksPerSecond + _MinReceivedRtpTimestamp - header.Timestamp;
				var diff = tempTransit - _LastReceiveTransit;
				_LastReceiveTransit = tempTransit;
				if (diff < 0) diff = -diff;
				_ReceiveJitter += (diff - _ReceiveJitter) / 16d;
			}
		}

		public void UpdateRtcpReceiverStatistics(Int32 packetLength) {
			_OctetsReceivedRtcp.Add(packetLength);
			_PacketsReceivedRtcp.Increment();
		}

		/// <summary>
		/// Allows a PLI when none has been sent yet or when intervalTicks have passed since the
		/// last one. Allowing it also counts it as sent and restarts the interval.
		/// </summary>
		public Boolean CanSendPli(Int32 intervalTicks, Int64 transportSystemTimestamp) {
            if (_LastPliSendSystemTimestamp == -1 || (transportSystemTimestamp - _LastPliSendSystemTimestamp) >= intervalTicks) {
				_LastPliSendSystemTimestamp = transportSystemTimestamp;
                _PlisSent.Increment();
                return true;
            }
            return false;
        }

		public Boolean CanSendFir(Int32 intervalTicks, Int32 incrementIntervalTicks, Int64 transportSystemTimestamp) {
			if (CanSendCcm(intervalTicks, incrementIntervalTicks, transportSystemTimestamp)) {
                _FirsSent.Increment();
				return true;
			}
            return false;
		}

		public Boolean CanSendLrr(Int32 intervalTicks, Int32 incrementIntervalTicks, Int64 transportSystemTimestamp) {
			if (CanSendCcm(intervalTicks, incrementIntervalTicks, transportSystemTimestamp)) {
                _LrrsSent.Increment();
				return true;
			}
            return false;
		}

		/// <summary>
		/// Same gating as CanSendPli but without counting; NACKs are counted only after a
		/// successful send.
		/// </summary>
		public Boolean CanSendNack(Int32 intervalTicks, Int64 transportSystemTimestamp) {
			if (_LastNackSendSystemTimestamp == -1 || (transportSystemTimestamp - _LastNackSendSystemTimestamp) >= intervalTicks) {
				_LastNackSendSystemTimestamp = transportSystemTimestamp;
                return true;
            }
			return false;
		}

		/// <summary>
		/// FIR and LRR share one timer. The command sequence number advances only when the
		/// increment interval, raised to at least 200 ms, has also passed, so repeats inside it
		/// reuse the same number.
		/// </summary>
		private Boolean CanSendCcm(Int32 intervalTicks, Int32 incrementIntervalTicks, Int64 transportSystemTimestamp) {
			incrementIntervalTicks = MathAssistant.Max(incrementIntervalTicks, 200 * Constants.TicksPerMillisecond);
			if (_LastCcmSendSystemTimestamp == -1 || (transportSystemTimestamp - _LastCcmSendSystemTimestamp) >= intervalTicks) {
				if (_LastCcmSendIncrementSystemTimestamp == -1 || (transportSystemTimestamp - _LastCcmSendIncrementSystemTimestamp) >= incrementIntervalTicks) {
					_LastCcmSendIncrementSystemTimestamp = transportSystemTimestamp;
					IncrementCcmSendSequenceNumber();
				}
				_LastCcmSendSystemTimestamp = transportSystemTimestamp;
				return true;
            }
            return false;
		}

		private void IncrementCcmSendSequenceNumber() {
			// Wraps at 256; it starts at -1, so the first increment yields 0.
			_LastCcmSendSequenceNumber = (_LastCcmSendSequenceNumber + 1) % 256;
		}

		public int GetCcmSendSequenceNumber() {
			return _LastCcmSendSequenceNumber;
		}

		/// <summary>
		/// Compares packets received with packets expected since the last report block, without
		/// moving the baselines that GetReportBlock advances.
		/// </summary>
		public Boolean HasUnreportedLoss() {
			if (_MaxReceivedPacketIndex == -1) {
				return false;
			}

			long packetCount;
			long expectedPacketCount;
			long receivedPacketCount;
			lock (_ReceiveCountsLock) {
				var extendedHighestSequenceNumberReceived = _MaxReceivedPacketIndex;
				var minExtendedSequenceNumberReceived = _MinReceivedPacketIndex;
				packetCount = extendedHighestSequenceNumberReceived - minExtendedSequenceNumberReceived + 1;
				receivedPacketCount = _PacketsReceivedRtp.Value;
				expectedPacketCount = packetCount - _LastExpectedPacketCount;
				receivedPacketCount = receivedPacketCount - _LastReceivedPacketCount;
			}
			return receivedPacketCount < expectedPacketCount;
		}

		Int32 _InboundPacketsLostRtp;

		/// <summary>
		/// Builds an RTCP report block for the interval since the previous call and advances the
		/// interval baselines; it returns null before any packet has been received.
		/// </summary>
		public ReportBlock GetReportBlock(long transportSystemTimestamp) {
			if (_MaxReceivedPacketIndex == -1) {
				return null;
			}

			var reportBlock = new ReportBlock {
				SynchronizationSource = RemoteSynchronizationSource
			};

			var lastSenderReportInfo = _LastSenderReportInfo;
			long extendedHighestSequenceNumberReceived;
			long minExtendedSequenceNumberReceived;
			long packetCount;
			long receivedPacketCount;
			long expectedPacketCount;
			long lastReceivedPacketCount;
			long receiveJitter;
			lock (_ReceiveCountsLock) {
				extendedHighestSequenceNumberReceived = _MaxReceivedPacketIndex;
				minExtendedSequenceNumberReceived = _MinReceivedPacketIndex;
				packetCount = (extendedHighestSequenceNumberReceived - minExtendedSequenceNumberReceived) + 1;
				receivedPacketCount = _PacketsReceivedRtp.Value;
				expectedPacketCount = packetCount - _LastExpectedPacketCount;
				_LastExpectedPacketCount = packetCount;
				lastReceivedPacketCount = receivedPacketCount - _LastReceivedPacketCount;
				_LastReceivedPacketCount = receivedPacketCount;
				receiveJitter = (long)_ReceiveJitter;
			}

			var packetsLost = (Int32)(expectedPacketCount - lastReceivedPacketCount);
			if (expectedPacketCount != 0 && packetsLost > 0) {
				// Fraction lost is the loss over expected, scaled to 256: 5 lost out of 100
				// expected gives (5<<8)/100 = 12. It is left unset when there is no loss.
				reportBlock.FractionLost = (Int16)((packetsLost << 8) / expectedPacketCount);
			}
			// Cumulative loss is the whole sequence span minus everything received, so duplicates
			// can bring it below zero.
			var cumulativeNumberOfPacketsLost = packetCount - receivedPacketCount;
			reportBlock.CumulativeNumberOfPacketsLost = (Int32)cumulativeNumberOfPacketsLost;
			_InboundPacketsLostRtp = reportBlock.CumulativeNumberOfPacketsLost;
			reportBlock.ExtendedHighestSequenceNumberReceived = extendedHighestSequenceNumberReceived;
			reportBlock.InterarrivalJitter = receiveJitter;

			if (lastSenderReportInfo == null) {
				reportBlock.LastSenderReportTimestamp = 0;
				reportBlock.DelaySinceLastSenderReport = 0;
			} else {
				// Takes 32 bits starting at byte offset 2 of the NTP timestamp's 8-byte form.
				reportBlock.LastSenderReportTimestamp = Binary.FromBytes32(Binary.ToBytes64(lastSenderReportInfo.NtpTimestamp, false), 2, false);
				// The delay is in units of 1/65536 s: 0.5 s since the report gives 32768. Negative
				// gaps are clamped to 0.
				reportBlock.DelaySinceLastSenderReport = MathAssistant.Max(0, transportSystemTimestamp - lastSenderReportInfo.TransportSystemTimestamp) * 65536 / Constants.TicksPerSecond;
			}

			// The loss controller's estimate is updated with each report block built.
			_LossController.Update(reportBlock.PercentLost);
			return reportBlock;
		}

		/// <summary>
		/// Keeps the report for the LSR and DLSR fields and sets the RTP-to-system reference used
		/// by ProcessFrame.
		/// </summary>
		public void ProcessSRControlFrame(SRControlFrame controlFrame, long transportSystemTimestamp) {
			_LastSenderReportInfo = new LastSenderReportInfo {
				NtpTimestamp = controlFrame.NtpTimestamp,
				TransportSystemTimestamp = transportSystemTimestamp
			};
			var systemTimestampFromSenderReport = _NetworkTimeProtocol.NtpToTicks(controlFrame.NtpTimestamp);
			_ReferenceTimestamps = new FrameContext(controlFrame.RtpTimestamp, systemTimestampFromSenderReport);
		}

		/// <summary>
		/// Counts the NACK and, once more than 10 s have passed since the last log, logs the rate.
		/// For example, 300 NACKs over 12 s is 25 per second, above the warning level of 10 but
		/// below the critical level of 150.
		/// </summary>
		private void UpdateNackSenderStatistics() {
			_NacksSent.Increment();
			_NacksSentSinceLastReport++;
			long systemTimestamp = ManagedStopwatch.GetTimestamp();
			if (_LastNackRateReportSystemTimestamp == -1) {
				_LastNackRateReportSystemTimestamp = systemTimestamp;
			}
			var delta = systemTimestamp - _LastNackRateReportSystemTimestamp;
			if (delta > _NackRateReportDelayTicks) {
				var deltaMilliseconds = delta / Constants.TicksPerMillisecond;
				var nackRate = _NacksSentSinceLastReport * Constants.TicksPerSecond / delta;
				if (nackRate > _NackRateCritical) {
					_log.Warn(_LogScope, _logContext, "Critical network condition detected for this Receiver! Sent " + nackRate + " generic NACKs per second in the last " + deltaMilliseconds + "ms, exceeding critical threshold of " + _NackRateCritical + ".");
				} else if (nackRate > _NackRateWarning) {
					_log.Warn(_LogScope, _logContext, "Poor network condition detected for this Receiver! Sent " + nackRate + " generic NACKs per second in the last " + deltaMilliseconds + "ms, exceeding warning threshold of " + _NackRateWarning + ".");
				} else {
					_log.Debug(_LogScope, _logContext, String.Format("Sent {0} generic NACKs per second in the last {1}ms.", nackRate.ToString(), deltaMilliseconds.ToString()));
				}
				_NacksSentSinceLastReport = 0;
				_LastNackRateReportSystemTimestamp = systemTimestamp;
			}
		}

		/// <summary>
		/// Clears the measured bitrate and sets the loss controller's current bitrate to 0.
		/// </summary>
		public void ResetCurrentBitrate() {
			_BitrateMonitor.Reset();
			_LossController.CurrentBitrate = 0;
		}

		public void ResetBandwidthEstimate(double initialBandwidthEstimate) {
			_LossController.HardReset(initialBandwidthEstimate);
		}

		/// <summary>
		/// Builds a frame from a decrypted packet. The format is cloned and marked unencrypted, the
		/// timestamp is extended past rollover, and the sequence number is extended through the
		/// SRTP context's packet index. SDES header extensions fill Mid and the stream IDs, and the
		/// first stream IDs seen are adopted as the remote ones and reported to Parameters.
		/// </summary>
		private TFrame GenerateFrame(RtpPacketHeader header, DataBuffer payload, TFormat format, Srtp.Context context) {
			var createFrame = CreateFrame;
			if (createFrame == null) {
				return default(TFrame);
			}
			format = format.Clone();
			format.IsEncrypted = false;
			TFrame frame = createFrame(header, payload, format);
			frame.RtpTimestamp = header.Timestamp;
			frame.Timestamp = GetMediaFrameTimestamp(header.Timestamp);
			frame.RtpSequenceNumber = header.SequenceNumber;
			frame.SequenceNumber = context.GetRtpDecryptionPacketIndex(header.SequenceNumber);
			frame.Buffer.SequenceNumber = frame.SequenceNumber;
			frame.SynchronizationSource = header.SynchronizationSource;
			frame.ContributingSources = header.ContributingSources;
			var rawHeaderExtension = header.HeaderExtension as RawHeaderExtension;
			var headerExtensionRegistry = ExtensionParameters.RtpHeaderExtensionRegistry;
			if (rawHeaderExtension != null && headerExtensionRegistry != null && headerExtensionRegistry.NumberOfNegotiatedExtensions > 0) {
				var headerExtension = HeaderExtension.ParseRawHeaderExtension(rawHeaderExtension, headerExtensionRegistry);
				if (headerExtension != null) {
					var sdesMid = headerExtension.SdesMid;
					if (sdesMid != null) {
						frame.Mid = sdesMid.Text;
					}
					var sdesRtpStreamId = headerExtension.SdesRtpStreamId;
					if (sdesRtpStreamId != null) {
						frame.RtpStreamId = sdesRtpStreamId.Text;
						if (RemoteRtpStreamId == null) {
							RemoteRtpStreamId = frame.RtpStreamId;
							Parameters.UpdateRemoteSynchronizationSource(RemoteSynchronizationSource, RemoteRtpStreamId, null);
						}
					}
					var sdesRepairedRtpStreamId = headerExtension.SdesRepairedRtpStreamId;
					if (sdesRepairedRtpStreamId != null) {
						frame.RepairedRtpStreamId = sdesRepairedRtpStreamId.Text;
						if (RemoteRepairedRtpStreamId == null) {
							RemoteRepairedRtpStreamId = frame.RepairedRtpStreamId;
							Parameters.UpdateRemoteSynchronizationSource(RemoteSynchronizationSource, null, RemoteRepairedRtpStreamId);
						}
					}
				}
			}
			return frame;
		}

		long HighestTimestamp = -1;

		/// <summary>
		/// Extends a 32-bit RTP timestamp to 64 bits using HighestTimestamp and
		/// TimestampRolloverCounter; a distance of 0x80000000 decides the wrap direction. With
		/// highest 0xFFFFFF00 and a new value of 0x100, highest minus 0x80000000 exceeds the new
		/// value, so the counter becomes 1 and the result is 0x100000100.
		/// </summary>
		long GetMediaFrameTimestamp(long timestamp) {
			if (HighestTimestamp == -1) {
				HighestTimestamp = timestamp;
				return timestamp;
			}

			long timestampRolloverCounter;
			const long twoBytesMax = 0x80000000;

			if (HighestTimestamp < twoBytesMax) {
				// A value more than 0x80000000 above a low highest is taken as a late packet from
				// before the wrap: with highest 0x100 and counter 1, 0xFFFFFF00 maps to counter 0
				// without changing the stored state.
				if (timestamp - HighestTimestamp > twoBytesMax) {
					timestampRolloverCounter = (TimestampRolloverCounter - 1) % _fourBytesMax;
				} else {
					timestampRolloverCounter = TimestampRolloverCounter;
					HighestTimestamp = MathAssistant.Max(HighestTimestamp, timestamp);
				}
			} else {
				if ((HighestTimestamp - twoBytesMax) > timestamp) {
					timestampRolloverCounter = (TimestampRolloverCounter + 1) % _fourBytesMax;
					HighestTimestamp = timestamp;
					TimestampRolloverCounter = timestampRolloverCounter;
				} else {
					timestampRolloverCounter = TimestampRolloverCounter;
					HighestTimestamp = MathAssistant.Max(HighestTimestamp, timestamp);
				}
			}
			return _fourBytesMax * timestampRolloverCounter + timestamp;
		}

		private static ILog _log = Log.GetLogger(typeof(Receiver<,,,,>));
	}
}
