/*
 * Sends one media stream's RTP and RTCP traffic. Each outgoing frame buffer is split into RTP
 * header and payload, then stamped with sequence number, timestamp, SSRC, payload type and header
 * extensions. It is then SRTP-encrypted, kept for NACK retransmission when buffering is on, and
 * handed to the RTP transport. Once receiver reports show enough loss, frames take a FEC path
 * instead: each media packet is wrapped in RED and followed by generated ULPFEC packets numbered
 * from the same sequence counter. Incoming feedback (report blocks, generic NACKs, PLI, FIR, LRR)
 * updates round-trip time, FEC activation, the loss-based bandwidth estimate and counters, which
 * in turn feed GetStats and sender reports. The SRTP context is created in the constructor and
 * cleared by Destroy, after which sends return the no-encryption-context error.
 */
namespace VALMEBEX.BelneLio.Rtp {
	using VALMEBEX.BelneLio;
	using VALMEBEX.BelneLio.Fec;
	using VALMEBEX.BelneLio.Rtcp;
	using VALMEBEX.BelneLio.Srtp;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// The type parameters bind frame, buffer and format types together so one sending path serves
	/// any media kind meeting the constraints. Return codes nevertheless come from the audio
	/// MediaTransport constants for every media kind.
	/// </summary>
	internal class Sender<TFrame, TBuffer, TBufferCollection, TFormat, TFormatCollection> where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> where TBuffer : MediaBuffer<TFormat, TBuffer> where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat> where TFormat : MediaFormat<TFormat> where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection> {

		/// <summary>
		/// Used to set log context from derived classes
		/// Note that each instance listed here should be included in the code which clones LogContext
		/// </summary>
		private LogContext _logContext;
		/// <summary>
		/// Created lazily with RtpSenderId taken from Id. UpdateLogContext replaces this field and
		/// also sets the sender id, so both paths yield a context that names this sender.
		/// </summary>
		protected internal LogContext LogContext {
			get {
				if (_logContext == null) {
					_logContext = new LogContext {
						RtpSenderId = Id
					};
				}
				return _logContext;
			}
		}

		/// <summary>
		/// Used to update the log context external to the instance
		/// </summary>
		internal void UpdateLogContext(LogContext context) {
			// A null context yields a fresh empty one. In both branches the sender's Id is stamped
			// on afterwards, so callers cannot overwrite it.
			if (context != null) {
				_logContext = context.Clone();
			} else {
				_logContext = new LogContext();
			}
			_logContext.RtpSenderId = Id;
		}

		/// <summary>
		/// Running totals for RTP/RTCP traffic and received feedback. They are read by the public
		/// properties, GetStats and GetSRControlFrame, and RTP totals are also fed to the bitrate
		/// monitor after every SendFrame.
		/// </summary>
		private readonly AtomicLong _OctetsSentRtp = new AtomicLong();
		private readonly AtomicLong _PacketsSentRtp = new AtomicLong();
		private readonly AtomicLong _OctetsSentRtcp = new AtomicLong();
		private readonly AtomicLong _PacketsSentRtcp = new AtomicLong();
		private readonly AtomicLong _NacksReceived = new AtomicLong();
		private readonly AtomicLong _PlisReceived = new AtomicLong();
		private readonly AtomicLong _FirsReceived = new AtomicLong();
		private readonly AtomicLong _LrrsReceived = new AtomicLong();

		/// <summary>
		/// -1 means no PLI has been accepted yet, so CanReceivePli accepts the first one regardless
		/// of the interval.
		/// </summary>
		private long _LastPliReceiveSystemTimestamp = -1;

		/// <summary>
		/// Shared by FIR and LRR. -1 means none has been accepted yet, so the first one is always
		/// accepted.
		/// </summary>
		private int _LastCcmReceiveSequenceNumber = -1;

		/// <summary>
		/// NACK control frames counted since the last rate log; UpdateNackReceiverStatistics resets
		/// it to 0 after each log.
		/// </summary>
		private int _NacksReceivedSinceLastReport = -1;
		/// <summary>
		/// The NACK rate is evaluated and logged at most once per ten seconds.
		/// </summary>
		private readonly int _NackRateReportDelayTicks = 10 * Constants.TicksPerSecond;
		private long _LastNackRateReportSystemTimestamp = -1;
		// Sec 5.1 https://tools.ietf.org/html/rfc4585#section-5.1
		// RTCP messages sent no more than once per second on average:
		// https://tools.ietf.org/html/draft-ietf-avtext-trr-reqs-03
		private readonly int _NackRateWarning = 10;
		/// <summary>
		/// Thresholds in NACK control frames per second; above the critical value the warning names
		/// the critical threshold instead.
		/// </summary>
		private readonly int _NackRateCritical = 150;

		/// <summary>
		/// RTT is logged at most once per ten seconds. Thresholds are in milliseconds, matching the
		/// value fed to the round-trip-time filter.
		/// </summary>
		private readonly int _RoundTripTimeReportDelayTicks = 10 * Constants.TicksPerSecond;
		private long _LastRoundTripTimeReportSystemTimestamp = -1;
		/// <summary>
		/// Warning level in milliseconds; ProcessReportBlock raises a warning or info log only when
		/// the estimate exceeds this and has risen since the previous report.
		/// </summary>
		private readonly int _RoundTripTimeWarning = 300;
		private readonly int _RoundTripTimeCritical = 750;

		/// <summary>
		/// A logger.
		/// </summary>
		private static readonly ILog _log = Log.GetLogger(typeof(Sender<,,,,>));

		/// <summary>
		/// -1 until a non-injected buffer has been prepared. GetCodecStats returns null while it is
		/// -1.
		/// </summary>
		private int _CurrentPayloadType = -1;
		/// <summary>
		/// Random starting RTP sequence number, at least 512. IncrementRtpSequenceNumber wraps it
		/// to 0 after 65535.
		/// </summary>
		private int _CurrentRtpSequenceNumber = LockedRandomizer.Next(64512) + 512;
		/// <summary>
		/// -1 until GetRtpTimestamp first runs; that first frame timestamp becomes the base
		/// subtracted from all later ones.
		/// </summary>
		private long _SendBaseTimestamp = -1;
		/// <summary>
		/// Random offset added to every generated RTP timestamp. It is set to 0 once frames arrive
		/// with their own RTP timestamp.
		/// </summary>
		private int _RtpTimestampOffset = LockedRandomizer.Next(65535, 2147483647);
		/// <summary>
		/// System timestamp of the last prepared frame. GetSRControlFrame falls back to it when its
		/// caller passes -1.
		/// </summary>
		private long _LastSystemTimestamp = -1;

		/// <summary>
		/// Converts between system ticks and NTP/compact-NTP formats for sender reports, RTT and
		/// abs-send-time.
		/// </summary>
		private readonly NetworkTimeProtocol _NetworkTimeProtocol = NetworkTimeProtocol.Absolute;

		/// <summary>
		/// Sdes
		/// </summary>
		public bool IncludeRtpStreamIdSdes { get; set; }
		/// <summary>
		/// Both flags start true when the matching local id is non-null. DoSendFrame clears them
		/// for good once a frame lacks the id, and GetSdesChunk omits the item while they are
		/// false.
		/// </summary>
		public bool IncludeRepairedRtpStreamIdSdes { get; set; }

		#region Transport

		public string Id { get; private set; }

		/// <summary>
		/// Read again on every send and RoundTripTime query, so replacing it redirects later
		/// packets.
		/// </summary>
		public Transport RtpTransport { get; internal set; }

		public Transport RtcpTransport { get; internal set; }

		public StreamType Type { get; private set; }

		public NackConfig NackConfig { get; private set; }

		public RedFecConfig FecConfig { get; private set; }

		public long LocalSynchronizationSource { get; private set; }

		public string LocalRtpStreamId { get; private set; }

		public string LocalRepairedRtpStreamId { get; private set; }

		public IParameters Parameters { get; private set; }

		public IFormatParameters<TFormat> FormatParameters { get; private set; }

		public IExtensionParameters ExtensionParameters { get; private set; }

		public ProtectionParameters LocalProtectionParameters { get; private set; }

		public ProtectionParameters RemoteProtectionParameters { get; private set; }

		public HexDump HexDump { get; private set; }

		/// <summary>
		/// NACK support requires a config without DisableBuffering. _SendBuffer exists only when
		/// this was true at construction, and every use is guarded by this check.
		/// </summary>
		public bool NackEnabled {
			get {
				var nackConfig = NackConfig;
				return nackConfig != null && !nackConfig.DisableBuffering;
			}
		}

		/// <summary>
		/// FEC can only activate through ProcessReportBlock while this is true.
		/// </summary>
		public bool FecEnabled {
			get {
				var fecConfig = FecConfig;
				return fecConfig != null && !fecConfig.Disabled;
			}
		}

		public long OctetsSentRtp {
			get { return _OctetsSentRtp.Value; }
		}

		public long PacketsSentRtp {
			get { return _PacketsSentRtp.Value; }
		}

		public long OctetsSentRtcp {
			get { return _OctetsSentRtcp.Value; }
		}

		public long PacketsSentRtcp {
			get { return _PacketsSentRtcp.Value; }
		}

		public long NacksReceived {
			get { return _NacksReceived.Value; }
		}

		public long PlisReceived {
			get { return _PlisReceived.Value; }
		}

		public long FirsReceived {
			get { return _FirsReceived.Value; }
		}

		public long LrrsReceived {
			get { return _LrrsReceived.Value; }
		}

		public int CurrentPayloadType {
			get { return _CurrentPayloadType; }
		}

		/// <summary>
		/// Comes from the RTP transport, not from this sender's own round-trip-time filter. It is
		/// -1 when no transport is set.
		/// </summary>
		public int RoundTripTime {
			get {
				// this will be the rtp transport.
				var rtpTransport = RtpTransport;
				if (rtpTransport != null) {
					return rtpTransport.RoundTripTime;
				}
				return -1;
			}
		}

		/// <summary>
		/// Maintained by the loss controller, which gets the current bitrate after each SendFrame
		/// and loss fractions from ProcessReportBlock.
		/// </summary>
		public double LossBasedBandwidthEstimate {
			get { return _LossController.BandwidthEstimate; }
		}

		public double InitialLossBasedBandwidthEstimate {
			get { return _LossController.InitialBandwidthEstimate; }
		}

		/// <summary>
		/// When set, this hook receives each encrypted packet before sending, retransmissions
		/// included. Whatever it returns is sent, and returning null drops the packet so
		/// SendEncryptedRtpBuffer reports false.
		/// </summary>
		public Function1<DataBuffer, DataBuffer> TestSendingRtpBuffer { get; set; }

		/// <summary>
		/// Both protection parameter objects are dereferenced here to build the SRTP context, so
		/// neither may be null. The log context is applied only after Id exists, so RtpSenderId is
		/// filled in.
		/// </summary>
		public Sender(StreamType type, long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialBandwidthEstimate, NackConfig nackConfig, RedFecConfig fecConfig, IParameters parameters, IFormatParameters<TFormat> formatParameters, IExtensionParameters extensionParameters, ProtectionParameters localProtectionParameters, ProtectionParameters remoteProtectionParameters, HexDump hexDump, Transport rtpTransport, Transport rtcpTransport, LogContext logContext) {
			RtpTransport = rtpTransport;
			RtcpTransport = rtcpTransport;
			Type = type;
			LocalSynchronizationSource = localSynchronizationSource;
			LocalRtpStreamId = localRtpStreamId;
			LocalRepairedRtpStreamId = localRepairedRtpStreamId;
			NackConfig = nackConfig;
			FecConfig = fecConfig;
			Parameters = parameters;
			FormatParameters = formatParameters;
			ExtensionParameters = extensionParameters;
			LocalProtectionParameters = localProtectionParameters;
			RemoteProtectionParameters = remoteProtectionParameters;
			HexDump = hexDump;

			// Both estimators get their own SystemClock. SendFrame feeds the monitor's bitrate
			// into the controller.
			_BitrateMonitor = new BitrateMonitor(new SystemClock());
			_LossController = new LossController(new SystemClock(), initialBandwidthEstimate);

			// Id must be generated before UpdateLogContext, which copies it into the log context.
			Id = Utility.GenerateId();
			IncludeRtpStreamIdSdes = localRtpStreamId != null;
			IncludeRepairedRtpStreamIdSdes = localRepairedRtpStreamId != null;

			UpdateLogContext(logContext);

			// The send buffer length comes from the NACK config and is fixed for the sender's
			// lifetime.
			if (NackEnabled) {
				_SendBuffer = new SendBuffer(NackConfig.SendBufferLength);
			}

			// Log scope is the lower-cased stream type and SSRC; a video stream with SSRC 1234
			// logs as "video-1234".
			_LogScope = string.Format("{0}-{1}", Type.ToString().ToLower(), localSynchronizationSource.ToString());
			_RoundTripTimeFilter = new RoundTripTimeFilter(_LogScope);

			// attach the encipherment context for this stream.
			_Context = new Srtp.Context(localProtectionParameters.ProtectionProfileString, localProtectionParameters.Key, localProtectionParameters.Salt, remoteProtectionParameters.Key, remoteProtectionParameters.Salt) {
				LocalSynchronizationSource = localSynchronizationSource
			};
			// The SRTP context logs with this sender's context, which already carries the sender
			// id.
			_Context.UpdateLogContext(LogContext);
			// Duration timers are named by stream type and SSRC and released in Destroy.
			_EncryptDurationTimer = Diagnostics.Timers.GetDurationTimer(string.Format("RTP Encrypt ({0} {1})", Type.ToString(), localSynchronizationSource.ToString()));
			_ReEncryptDurationTimer = Diagnostics.Timers.GetDurationTimer(string.Format("RTP Re-Encrypt ({0} {1})", Type.ToString(), localSynchronizationSource.ToString()));
		}

		/// <summary>
		/// Each resource is checked and nulled, so a second call does nothing. After this,
		/// DoSendFrame, EncryptBuffer and SendControlFrames find no context and return errors.
		/// </summary>
		public void Destroy() {
			if (_Context != null) {
				_Context.Destroy();
				_Context = null;
			}
			if (_EncryptDurationTimer != null) {
				_EncryptDurationTimer.Destroy();
				_EncryptDurationTimer = null;
			}
			if (_ReEncryptDurationTimer != null) {
				_ReEncryptDurationTimer.Destroy();
				_ReEncryptDurationTimer = null;
			}
		}

		/// <summary>
		/// Snapshot of counters, the transport's round-trip time and the last report block. Codec
		/// is null until a negotiated payload type has been used.
		/// </summary>
		public MediaSenderStats GetStats() {
			return new MediaSenderStats {
				Id = Id,
				Timestamp = DateTime.UtcNow,
				SynchronizationSource = LocalSynchronizationSource,
				RtpStreamId = LocalRtpStreamId,
				RepairedRtpStreamId = LocalRepairedRtpStreamId,
				Codec = GetCodecStats(),
				NackCount = _NacksReceived.Value,
				PliCount = _PlisReceived.Value,
				FirCount = _FirsReceived.Value,
				LrrCount = _LrrsReceived.Value,
				BytesSent = _OctetsSentRtp.Value,
				PacketsSent = _PacketsSentRtp.Value,
				RoundTripTime = RoundTripTime,
				LastRemoteReceiverStats = _LastRemoteReceiverStats
			};
		}

		/// <summary>
		/// Returns null when nothing non-injected has been prepared yet or the last payload type no
		/// longer maps to a negotiated format. Channel count is filled only for audio streams with
		/// an AudioFormat.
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
			var stats = new CodecStats {
				Id = Id,
				Timestamp = DateTime.UtcNow,
				Name = format.Name,
				ClockRate = format.ClockRate,
				Parameters = format.Parameters,
				PayloadType = payloadType,
				CodecType = CodecType.Encode
			};
			if (Type == StreamType.Audio) {
				var audioFormat = format as AudioFormat;
				if (audioFormat != null) {
					stats.ChannelCount = audioFormat.ChannelCount;
				}
			}
			return stats;
		}

		/// <summary>
		/// Prepares the buffer in place (headers, sequence numbers, timestamps), then sends through
		/// the FEC path when loss has activated FEC, or the plain path otherwise.
		/// </summary>
		public int SendFrame(TFrame frame, TBuffer buffer) {
			try {
				// prepare and RTP encapsulate the buffer.
				var prepareResult = PrepareBufferForSend(buffer, frame);
				// Any preparation error is returned unchanged and nothing is sent.
				if (prepareResult != MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameSuccess) {
					return prepareResult;
				}

				// check whether we should use FEC
				if (_FecActivated) {
					// do the work of sending the frame with fec
					return DoSendFrameWithFec(frame);
				}

				// normal sending, no FEC
				return DoSendFrame(frame);
			} finally {
				// Runs even when preparation or sending fails. The monitor receives total RTP bits
				// sent so far, for example 125000 octets becomes 1000000 bits.
				_BitrateMonitor.Update(OctetsSentRtp * 8);
				_LossController.CurrentBitrate = _BitrateMonitor.Bitrate;
			}
		}

		/// <summary>
		/// The FEC producer, protection parameters and RED/ULPFEC payload types are set up once on
		/// first use. Parameters missing from the config default to a mask type chosen by the
		/// Bursty flag.
		/// </summary>
		private int DoSendFrameWithFec(TFrame frame) {
			if (_FecProducer == null) {
				_FecProducer = new Producer(new VALMEBEX.BelneLio.Fec.Context());
				_FecKeyFrameParameters = FecConfig.KeyFrameParameters;
				if (_FecKeyFrameParameters == null) {
					_FecKeyFrameParameters = new FecProtectionParameters {
						MaskType = FecConfig.Bursty ? FecMaskType.Bursty : FecMaskType.Random
					};
				}
				_FecDeltaParameters = FecConfig.DeltaParameters;
				if (_FecDeltaParameters == null) {
					_FecDeltaParameters = new FecProtectionParameters {
						MaskType = FecConfig.Bursty ? FecMaskType.Bursty : FecMaskType.Random
					};
				}
				_RedPayloadType = FormatParameters.GetNegotiatedPayloadType(FormatParameters.RedFormat);
				_UlpFecPayloadType = FormatParameters.GetNegotiatedPayloadType(FormatParameters.UlpFecFormat);
			}
			// Key-frame protection applies only to video frames whose last buffer is a key frame.
			// Audio, non-VideoFrame frames and delta frames all use delta parameters.
			if (Type == StreamType.Video) {
				var videoFrame = frame as VideoFrame;
				if (videoFrame == null) {
					_FecProducer.SetFecParameters(_FecDeltaParameters, 0);
				} else {
					if (videoFrame.LastBuffer.IsKeyFrame) {
						_FecProducer.SetFecParameters(_FecKeyFrameParameters, 0);
					}
					else {
						_FecProducer.SetFecParameters(_FecDeltaParameters, 0);
					}
				}
			} else {
				_FecProducer.SetFecParameters(_FecDeltaParameters, 0);
			}
			// Works from the frame's last buffer, which must be packetized with one header per
			// data buffer; otherwise ToRtpPackets yields null and the FEC failure code is
			// returned.
			var buffer = frame.LastBuffer;
			int[] rtpHeaderLengths = null;
			var rtpPacketBuffers = ToRtpPackets(buffer, out rtpHeaderLengths);
			if (rtpPacketBuffers == null) {
				return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorFecFailure;
			}
			// For each media packet, a RED copy is sent first, then the original is fed to the
			// producer, and then any FEC packets it has ready are drained and sent.
			for (var i = 0; i < rtpPacketBuffers.Length; ++i) {
				var rtpPacketBuffer = rtpPacketBuffers[i];
				var rtpHeaderLength = rtpHeaderLengths[i];
				// Payload length is the serialized packet minus its header, for example 1012 bytes
				// with a 12-byte header gives 1000.
				var rtpPayloadLength = rtpPacketBuffer.Length - rtpHeaderLength;
				{
					// The RED packet is reparsed so its header and payload can ride in a clone of
					// the buffer marked with the RED format. A cloned frame holding only that
					// buffer goes through the ordinary DoSendFrame encryption path.
					var redPacket = _FecProducer.BuildRedPacket(rtpPacketBuffer, rtpPayloadLength, rtpHeaderLength, _RedPayloadType);
					var dataBuffer = DataBuffer.Wrap(redPacket.Data, 0, redPacket.Length);
					var redPacketHeader = RtpPacketHeader.ReadFrom(dataBuffer);
					var redBuffer = buffer.Clone();
					redBuffer.RtpHeader = redPacketHeader;
					redBuffer.DataBuffer = dataBuffer.Subset(redPacketHeader.CalculateHeaderLength());
					redBuffer.Format = FormatParameters.RedFormat;
					var cloneFrame = frame.Clone();
					cloneFrame.RemoveBuffers();
					cloneFrame.AddBuffer(redBuffer);
					DoSendFrame(cloneFrame);
					// The producer receives the unwrapped media packet; if it rejects it, the
					// remaining packets of this buffer are not sent.
					if (!_FecProducer.AddRtpPacketAndGenerateFec(rtpPacketBuffer, rtpPayloadLength, rtpHeaderLength)) {
						return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorFecFailure;
					}
				}
				// Each FEC packet takes a fresh number from the same counter as media. The header
				// length of the current media packet is passed to the producer.
				while (_FecProducer.FecAvailable) {
					long nextMediaSequenceNumber;
					var nextRtpSequenceNumber = GetNextRtpSequenceNumber(out nextMediaSequenceNumber);
					var redPacket = _FecProducer.GetFecPacket(_RedPayloadType, _UlpFecPayloadType, nextRtpSequenceNumber, rtpHeaderLength);
					var dataBuffer = DataBuffer.Wrap(redPacket.Data, 0, redPacket.Length);
					var redPacketHeader = RtpPacketHeader.ReadFrom(dataBuffer);
					var redBuffer = buffer.Clone();
					redBuffer.RtpHeader = redPacketHeader;
					redBuffer.DataBuffer = dataBuffer.Subset(redPacketHeader.CalculateHeaderLength());
					redBuffer.Format = FormatParameters.RedFormat;
					var cloneFrame = frame.Clone();
					cloneFrame.RemoveBuffers();
					cloneFrame.AddBuffer(redBuffer);
					DoSendFrame(cloneFrame);
				}
			}
			return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameSuccess;
		}

		/// <summary>
		/// Serializes each header and its payload into one contiguous byte array. Header lengths
		/// are returned in a parallel array, for example a 12-byte header and 1000-byte payload
		/// give a 1012-byte array and length 12.
		/// </summary>
		private byte[][] ToRtpPackets(TBuffer buffer, out int[] rtpHeaderLengths) {
			// Null for both outputs when the buffer is unpacketized or header and data counts
			// differ. Callers test only the returned array.
			if (!buffer.IsPacketized) {
				rtpHeaderLengths = null;
				return null;
			}
			var rtpHeaders = buffer.RtpHeaders;
			var dataBuffers = buffer.DataBuffers;
			if (rtpHeaders.Length != dataBuffers.Length) {
				rtpHeaderLengths = null;
				return null;
			}
			var rtpPacketBuffers = new byte[rtpHeaders.Length][];
			rtpHeaderLengths = new int[rtpHeaders.Length];
			for (var i = 0; i < rtpPacketBuffers.Length; ++i) {
				var rtpHeader = rtpHeaders[i];
				var dataBuffer = dataBuffers[i];
				var rtpHeaderLength = rtpHeader.CalculateHeaderLength();
				var rtpPacketBuffer = DataBuffer.Allocate(rtpHeaderLength + dataBuffer.Length);
				rtpHeader.WriteTo(rtpPacketBuffer, 0);
				rtpPacketBuffer.Write(dataBuffer, rtpHeaderLength);
				rtpPacketBuffers[i] = rtpPacketBuffer.Data;
				rtpHeaderLengths[i] = rtpHeaderLength;
			}
			return rtpPacketBuffers;
		}

		/// <summary>
		/// Sends the specified frame.
		/// </summary>
		/// <param name="frame">The frame.</param>
		private int DoSendFrame(TFrame frame) {
			// The context is read once into a local so a concurrent Destroy cannot null it midway
			// through this send.
			var context = _Context;
			if (context == null) {
				_log.Error(_LogScope, _logContext, "Cannot send frame. No context set. Did you SetParameters and Start?");
				return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorNoEncryptionContext;
			}

			// disable extension parameters which cannot be used.
			if (IncludeRtpStreamIdSdes && frame.RtpStreamId == null) {
				// Once any frame lacks a stream id, SDES items for it stay off for the rest of
				// this sender's life, even if later frames carry one.
				IncludeRtpStreamIdSdes = false;
			}
			if (IncludeRepairedRtpStreamIdSdes && frame.RepairedRtpStreamId == null) {
				IncludeRepairedRtpStreamIdSdes = false;
			}

			// look for a buffer that is already encrypted.
			var decryptedBuffer = frame.GetBuffer(true, true);
			// When the frame already holds such a buffer, it is sent without encrypting again; the
			// RED path relies on this when it re-sends cloned frames.
			if (decryptedBuffer == null) {

				// take the packetized buffer for our frame.
				var encryptedBuffer = frame.GetBuffer(true);
				// Falls back to the packetized buffer, which is encrypted and then appended to the
				// frame so later sends of the same frame reuse it.
				if (encryptedBuffer == null) {
					// nothing at all for us to send.
					_log.Error(_LogScope, _logContext, "Frame has no packetized buffers to send.");
					return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorNoPacketizedBuffers;
				}

				// now we encrypt the buffer for our frame.
				decryptedBuffer = EncryptBuffer(encryptedBuffer);
				if (decryptedBuffer == null) {
					return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorEncryptionFailed;
				}

				// save the encrypted buffer with the frame.
				frame.AddBuffer(decryptedBuffer);
			}

			// send the contents
			foreach (var encryptedRtpBuffer in decryptedBuffer.DataBuffers) {
				// try and save our RTP packet buffer for NACK.
				if (NackEnabled) {
					// Each encrypted packet is written to the send buffer before transmission, so
					// ResendRtpPacket can later find it by sequence number.
					_SendBuffer.Write(encryptedRtpBuffer);
				}
				
				// send RTP packet buffer
				SendEncryptedRtpBuffer(encryptedRtpBuffer);

				// free the buffer
				encryptedRtpBuffer.Free();
			}
			return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameSuccess;
		}

		/// <summary>
		/// Returns false when NACK buffering is off, when the packet is no longer held, or when
		/// SendEncryptedRtpBuffer fails. The buffer read from the send buffer is freed after the
		/// attempt even if sending throws.
		/// </summary>
		private bool ResendRtpPacket(int sequenceNumber) {
			DataBuffer rtpBuffer;
			bool hasSent;
			if (NackEnabled) {
				rtpBuffer = _SendBuffer.Read(sequenceNumber);
				if (rtpBuffer == null) {
					return false;
				}
				try {
					hasSent = SendEncryptedRtpBuffer(rtpBuffer);
				} finally {
					rtpBuffer.Free();
				}
			}
			else {
				return false;
			}
			return hasSent;
		}

		/// <summary>
		/// Encrypts the buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		private TBuffer EncryptBuffer(TBuffer buffer) {
			// Any failure on a single packet — missing header, exception or null result — discards
			// the whole buffer by returning default.
			var context = _Context;
			if (context == null) {
				_log.Error(_LogScope, _logContext, "Discarding outbound frame. Missing encryption context.");
				return default(TBuffer);
			}

			// encipher RTP frame contents using information in buffer.
			var rtpBuffers = buffer.DataBuffers;
			var rtpHeaders = buffer.RtpHeaders;
			var encryptedRtpBuffers = new DataBuffer[rtpBuffers.Length];
			for (var x = 0; x < rtpBuffers.Length; x++) {
				if (rtpHeaders[x] == null) {
					_log.Error(_LogScope, _logContext, "Discarding outbound frame. Buffer is missing an RTP header.");
					return default(TBuffer);
				}

				// dump raw RTP packets out if we're dumping
				var hexDump = HexDump;
				// The hex dump receives the plaintext header and payload, before encryption.
				if (hexDump != null) {
					hexDump.WriteRtp(true, ManagedStopwatch.GetTimestamp(), rtpHeaders[x], rtpBuffers[x]);
				}

				// encrypt the buffer
				DataBuffer encryptedRtpBuffer = null;
				try {
					// The RTP lock is shared with UpdateHmac, so encryption and HMAC rewrites
					// never use the SRTP context at the same time.
					lock (_EncryptRtpLock) {
						var durationSample = _EncryptDurationTimer.BeginSample();
						try {
							encryptedRtpBuffer = context.EncryptRtp(rtpHeaders[x], rtpBuffers[x]);
						} finally {
							_EncryptDurationTimer.EndSample(durationSample);
						}
					}
				} catch (Exception e) {
					_log.Error(_LogScope, _logContext, "Discarding outbound frame. Encryption failed.", e);
					return default(TBuffer);
				}
				if (encryptedRtpBuffer == null) {
					_log.Error(_LogScope, _logContext, "Discarding outbound frame. Encryption failed.");
					return default(TBuffer);
				}
				encryptedRtpBuffers[x] = encryptedRtpBuffer;
			}

			// create a new buffer to encapsulate encrypted RTP buffers
			var encryptedBuffer = buffer.Clone();
			encryptedBuffer.Format.IsEncrypted = true;
			encryptedBuffer.DataBuffers = encryptedRtpBuffers;

			return encryptedBuffer;
		}

		/// <summary>
		/// Updates the HMAC of an existing buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		private void UpdateHmac(DataBuffer buffer) {
			// Recomputes the authentication tag after SendEncryptedRtpBuffer rewrites header
			// extensions in an already encrypted packet. It is skipped when the context is
			// disabled, and failures are only logged while the packet is still sent.
			var context = _Context;
			if (context == null) {
				_log.Error(_LogScope, _logContext, "Discarding outbound frame. Missing encryption context.");
				return;
			}
			if (!context.Disabled) {
				try {
					lock (_EncryptRtpLock) {
						context.UpdateHmac(buffer);
					}
				} catch (Exception e) {
					_log.Error(_LogScope, _logContext, "Discarding outbound frame. Encryption failed.", e);
				}
			}
		}

		/// <summary>
		/// Wraps RTP frames for the frame specified.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="frame">The frame.</param>
		private int PrepareBufferForSend(TBuffer buffer, TFrame frame) {
			// prepare the sequence number array.
			if (buffer.SequenceNumbers == null) {
				// One slot per data buffer; -1 marks a packet that has no media sequence number
				// yet.
				buffer.SequenceNumbers = new long[buffer.DataBuffers.Length];
				// prepare the array
				for (var x = 0; x < buffer.SequenceNumbers.Length; x++) {
					buffer.SequenceNumbers[x] = -1;
				}
			}

			// if buffer is not yet packetized then packetize it.
			if (!buffer.IsPacketized) {
				// split each data buffer into RTP header and payload.
				buffer.RtpHeaders = new RtpPacketHeader[buffer.DataBuffers.Length];
				// An unpacketized buffer is treated as holding complete RTP packets: each header
				// is parsed out and the data buffer is replaced by its payload.
				for (var x = 0; x < buffer.DataBuffers.Length; x++) {
					var packet = RtpPacket.Wrap(buffer.DataBuffers[x]);
					buffer.RtpHeaders[x] = RtpPacketHeader.ReadFrom(packet.Header);
					buffer.DataBuffers[x] = packet.Payload;
				}
			}

			// input validation
			if (buffer.DataBuffers.Length != buffer.RtpHeaders.Length) {
				// Reached when a buffer arrives already packetized but with mismatched header and
				// payload counts.
				_log.Error(_LogScope, _logContext, "Discarding outbound frame. Buffer is missing RTP headers.");
				return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorMissingRtpHeaders;
			}

			// validate and update header information.
			for (var x = 0; x < buffer.DataBuffers.Length; x++) {
				// A missing header is replaced by a blank one, whose fields are all filled below.
				if (buffer.RtpHeaders[x] == null) {
					buffer.RtpHeaders[x] = new RtpPacketHeader();
				}

				// prepare header
				var rtpHeader = buffer.RtpHeaders[x];

				// prepare the header extensions
				var form = HeaderExtensionForm.OneByte;
				// Extensions are rebuilt for each packet from the negotiated directions and the
				// frame's ids, replacing any extension the header already had.
				var elements = new List<HeaderExtensionElement>();

				// mid
				if (ExtensionParameters.SdesMidDirection == StreamDirection.SendOnly || ExtensionParameters.SdesMidDirection == StreamDirection.SendReceive) {
					if (frame.Mid != null) {
						elements.Add(new HeaderSdesMid(form, frame.Mid) {
							Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.SdesMid)
						});
					}
				}

				// rsid
				if (frame.RtpStreamId != null) {
					if (ExtensionParameters.SdesRtpStreamIdDirection == StreamDirection.SendOnly || ExtensionParameters.SdesRtpStreamIdDirection == StreamDirection.SendReceive) {
						elements.Add(new HeaderSdesRtpStreamId(form, frame.RtpStreamId) {
							Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.SdesRtpStreamId)
						});
					}
				}

				// rrsid
				if (frame.RepairedRtpStreamId != null) {
					if (ExtensionParameters.SdesRepairedRtpStreamIdDirection == StreamDirection.SendOnly || ExtensionParameters.SdesRepairedRtpStreamIdDirection == StreamDirection.SendReceive) {
						elements.Add(new HeaderSdesRepairedRtpStreamId(form, frame.RepairedRtpStreamId) {
							Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.SdesRepairedRtpStreamId)
						});
					}
				}

				// abs-send-time
				if (ExtensionParameters.AbsoluteSenderTimeDirection == StreamDirection.SendOnly || ExtensionParameters.AbsoluteSenderTimeDirection == StreamDirection.SendReceive) {
					// Abs-send-time and transport-wide CC start as 0 placeholders.
					// SendEncryptedRtpBuffer fills in real values just before each packet is
					// transmitted.
					elements.Add(new HeaderAbsSendTime(form, 0) {
						Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.AbsSendTime)
					});
				}

				// transport-wide-cc
				if (ExtensionParameters.TransportWideCCDirection == StreamDirection.SendOnly || ExtensionParameters.TransportWideCCDirection == StreamDirection.SendReceive) {
					elements.Add(new HeaderTransportWideCC(form, 0) {
						Id = ExtensionParameters.RtpHeaderExtensionRegistry.RegisteredIdForRtpHeaderExtensionType(HeaderExtensionType.TransportWideCC)
					});
				}

				// save elements.
				if (elements.Count > 0) {
					rtpHeader.HeaderExtension = new HeaderExtension(form, elements.ToArray());
				}
				else {
					rtpHeader.HeaderExtension = null;
				}

				// prepare the sequence number
				if (buffer.SequenceNumbers[x] == -1) {
					// A fresh sequence number is taken when the slot is empty, and the media
					// counter value is stored. A packet already numbered keeps its header's
					// number.
					long nextMediaSequenceNumber;
					rtpHeader.SequenceNumber = GetNextRtpSequenceNumber(out nextMediaSequenceNumber);
					buffer.SequenceNumbers[x] = nextMediaSequenceNumber;
				} else {
					if (rtpHeader.SequenceNumber < 0) {
						var sb = new StringBuilder();
						sb.Append(string.Format("Invalid sequence number ({0}).", frame.SequenceNumber.ToString()));
						for (var y = 0; y < frame.Buffers.Length; y++) {
							if (y == 0) {
								sb.Append(frame.Buffers[y].Format.Name);
							} else {
								sb.Append(string.Format(" -> {0}", frame.Buffers[y].Format.Name));
							}
						}
						_log.Error(_LogScope, _logContext, sb.ToString());
						// A negative header number is rebuilt from the stored media number modulo
						// 65536; a stored 70000 gives 4464.
						rtpHeader.SequenceNumber = (int) (buffer.SequenceNumbers[x] % 65536);
					}
				}

				// assert frame timestamps
				if (frame.RtpTimestamp == -1) {
					// A frame without an RTP timestamp gets one derived from its Timestamp on the
					// first packet. Later packets reuse it, so every packet of a frame carries the
					// same value.
					if (frame.Timestamp == -1) {
						// no timestamp set.
						_log.Error(_LogScope, _logContext, "Discarding outbound frame. Timestamp not set.");
						return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorNoTimestamp;
					}
					frame.RtpTimestamp = GetRtpTimestamp(frame.Timestamp);
				} else if (x == 0) {
					// RTP timestamp already set; use it without offset.
					_RtpTimestampOffset = 0;
					// With caller-supplied RTP timestamps, base and offset become 0, so
					// GetRtpTimestamp returns its input modulo 2^32, which keeps sender reports in
					// the caller's timeline.
					_SendBaseTimestamp = 0;
				}

				// set all other header fields
				rtpHeader.Timestamp = frame.RtpTimestamp;
				// Recorded so GetSRControlFrame has a fallback when its caller passes -1.
				_LastSystemTimestamp = frame.SystemTimestamp;
				frame.SynchronizationSource = LocalSynchronizationSource;
				rtpHeader.SynchronizationSource = LocalSynchronizationSource;
				rtpHeader.ContributingSources = frame.ContributingSources;
				// A format that is not negotiated aborts the send. Injected formats still set the
				// packet's payload type but do not change CurrentPayloadType.
				var payloadType = FormatParameters.GetNegotiatedPayloadType(buffer.Format);
				if (payloadType == -1) {
					_log.Error(_LogScope, _logContext, "Discarding outbound frame. Buffer is using a non-negotiated format.");
					return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorUnknownPayloadType;
				}
				rtpHeader.PayloadType = payloadType;
				if (!buffer.Format.IsInjected) {
					_CurrentPayloadType = payloadType;
				}
			}

			// Only non-injected formats update the reference timestamps used in sender reports.
			if (!buffer.Format.IsInjected) {
				UpdateSynchronization(frame, buffer.Format);
			}

			return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameSuccess;
		}

		/// <summary>
		/// -1 means no wait is running; otherwise this is the earliest tick at which a missing
		/// system timestamp gets a warning.
		/// </summary>
		private long _earliestTimeToLogMissingSystemTimestampTicks = -1;

		/// <summary>
		/// A frame with a system timestamp becomes the reference pairing its Timestamp, before
		/// offset, with the system clock and the format's clock rate. GetSRControlFrame
		/// extrapolates from this pair. Missing timestamps are warned about once, and only after 30
		/// seconds without any.
		/// </summary>
		private void UpdateSynchronization(TFrame frame, TFormat format) {
			// video/audio synchronization
			var synchronizationSource = frame.SynchronizationSource;
			if (frame.SystemTimestamp != -1) {
				// reset the wait for missing system timestamps.
				_earliestTimeToLogMissingSystemTimestampTicks = -1;
				// Recovery after a logged warning is reported at info level once. A first-time
				// presence is reported only at verbose level.
				if (_SystemTimestampMissingLogged && !_SystemTimestampPresentLogged) {
					_SystemTimestampMissingLogged = false;
					_SystemTimestampPresentLogged = true;
					_log.Info(_LogScope, _logContext, "Source " + synchronizationSource + " is now sending frames with system timestamp. Remote peer will now have the ability to properly synchronize streams.");
				} else if (!_SystemTimestampPresentLogged) {
					_SystemTimestampPresentLogged = true;
					_log.Verbose(_LogScope, _logContext, "Source " + synchronizationSource + " is sending frames with system timestamp. Remote peer will have the ability to properly synchronize streams.");
				}
				_ReferenceTimestamps = new FrameContext(frame.Timestamp, frame.SystemTimestamp) {
					ClockRate = format.ClockRate
				};
			}
			else {
				// The warning fires once the 30-second wait has passed. A frame with a system
				// timestamp in between resets the wait to -1.
				if (_earliestTimeToLogMissingSystemTimestampTicks > -1 && ManagedStopwatch.GetTimestamp() > _earliestTimeToLogMissingSystemTimestampTicks) {
					// missing timestamps. log warning.
					if (!_SystemTimestampMissingLogged) {
						_SystemTimestampMissingLogged = true;
						_log.Warn(_LogScope, _logContext, "Source " + synchronizationSource + " is sending frames with no system timestamp. Remote peer may not be able to properly synchronize streams.");
					}
				} else if (_earliestTimeToLogMissingSystemTimestampTicks == -1) {
					// start waiting a bit
					_earliestTimeToLogMissingSystemTimestampTicks = ManagedStopwatch.GetTimestamp() + (30 * Constants.TicksPerSecond);
				}
			}
		}

		/// <summary>
		/// Each log message fires once per transition; the flags are volatile because they are read
		/// and written from the send path.
		/// </summary>
		private volatile bool _SystemTimestampPresentLogged;
		private volatile bool _SystemTimestampMissingLogged;

		/// <summary>
		/// Updates the RTP sender statistics.
		/// </summary>
		/// <param name="packetLength">Length of the packet.</param>
		private void UpdateRtpSenderStatistics(int packetLength) {
			_PacketsSentRtp.Increment();
			_OctetsSentRtp.Add(packetLength);
		}

		/// <summary>
		/// Updates the RTCP sender statistics.
		/// </summary>
		/// <param name="packetLength">Length of the packet.</param>
		private void UpdateRtcpSenderStatistics(int packetLength) {
			_PacketsSentRtcp.Increment();
			_OctetsSentRtcp.Add(packetLength);
		}

		/// <summary>
		/// The media counter grows without wrapping, while the RTP counter wraps: 65535 is returned
		/// and the counter then becomes 0.
		/// </summary>
		private int IncrementRtpSequenceNumber(out long nextMediaSequenceNumber) {
			nextMediaSequenceNumber = _CurrentMediaSequenceNumber++;
			var nextRtpSequenceNumber = _CurrentRtpSequenceNumber++;
			if (_CurrentRtpSequenceNumber == 65536) {
				_CurrentRtpSequenceNumber = 0;
			}
			return nextRtpSequenceNumber;
		}

		/// <summary>
		/// Returns the next RTP sequence number.
		/// </summary>
		/// <param name="nextMediaSequenceNumber">Next media sequence number.</param>
		private int GetNextRtpSequenceNumber(out long nextMediaSequenceNumber) {
			// Shared by media packets and FEC packets, so both draw from one numbering.
			return IncrementRtpSequenceNumber(out nextMediaSequenceNumber);
		}

		/// <summary>
		/// Returns an RTP timestamp for the specified timestamp.
		/// </summary>
		/// <param name="timestamp">The timestamp.</param>
		private long GetRtpTimestamp(long timestamp) {
			// decide-once
			if (_SendBaseTimestamp == -1) {
				// The first timestamp seen fixes the base, so the first generated RTP timestamp
				// equals the offset.
				_SendBaseTimestamp = timestamp;
			}
			// For example, base 1000, offset 5000 and timestamp 1900 give 5900. The result wraps
			// modulo 2^32.
			return (timestamp - _SendBaseTimestamp + _RtpTimestampOffset) % 4294967296;
		}

		/// <summary>
		/// Set by UpdateSynchronization. Null means no sender report can be built yet.
		/// </summary>
		private FrameContext _ReferenceTimestamps;

		/// <summary>
		/// Set for every packet handed on in SendEncryptedRtpBuffer and cleared when a sender
		/// report is built, so no report is produced without new traffic.
		/// </summary>
		private volatile bool _SentPacketsSinceLastSRControlFrame;

		/// <summary>
		/// All control frames are encrypted together into one buffer and sent on the RTCP
		/// transport. RTCP counters use the encrypted length.
		/// </summary>
		public int SendControlFrames(MediaControlFrame[] controlFrames) {
			var packets = new Packet[controlFrames.Length];
			for (var x = 0; x < controlFrames.Length; x++) {
				packets[x] = new Packet(controlFrames[x].DataBuffer);
			}
			var context = _Context;
			if (context == null) {
				_log.Error(_LogScope, _logContext, "Discarding outbound control frame(s). Missing encryption context.");
				return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorNoEncryptionContext;
			}

			// dump raw RTCP packets out if we're dumping.
			var hexDump = HexDump;
			if (hexDump != null) {
				hexDump.WriteRtcp(true, ManagedStopwatch.GetTimestamp(), packets);
			}

			DataBuffer encryptedRtcpBuffer = null;
			try {
				lock (_EncryptRtcpLock) {
					encryptedRtcpBuffer = context.EncryptRtcp(packets);
				}
			} catch (Exception e) {
				_log.Error(_LogScope, _logContext, "Discarding outbound control frame(s). Encryption failed.", e);
				return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorEncryptionFailed;
			}
			if (encryptedRtcpBuffer == null) {
				_log.Error(_LogScope, _logContext, "Discarding outbound control frame(s). Encryption failed.");
				return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameErrorEncryptionFailed;
			}
			UpdateRtcpSenderStatistics(encryptedRtcpBuffer.Length);
			RtcpTransport.Send(encryptedRtcpBuffer);
			return MediaTransport<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, AudioFormatCollection>.SendFrameSuccess;
		}

		/// <summary>
		/// Every PLI is counted, but it is accepted only when at least intervalTicks have passed
		/// since the last accepted one. With last 100 and interval 50, a PLI at 140 is rejected and
		/// one at 150 is accepted.
		/// </summary>
		public bool CanReceivePli(int intervalTicks, long transportSystemTimestamp) {
			_PlisReceived.Increment();

			// no need to track sequence number for pli
			if (_LastPliReceiveSystemTimestamp == -1 || transportSystemTimestamp - _LastPliReceiveSystemTimestamp >= intervalTicks) {
				_LastPliReceiveSystemTimestamp = transportSystemTimestamp;
				return true;
			}
			return false;
		}

		/// <summary>
		/// FIR and LRR are counted separately but share one last-accepted sequence number.
		/// </summary>
		public bool CanReceiveFir(int sequenceNumber) {
			_FirsReceived.Increment();
			return CanReceiveCcm(sequenceNumber);
		}

		public bool CanReceiveLrr(int sequenceNumber) {
			_LrrsReceived.Increment();
			return CanReceiveCcm(sequenceNumber);
		}

		/// <summary>
		/// Accepts only when CcmUtility reports a positive delta from the last accepted number, and
		/// then remembers the new number.
		/// </summary>
		private bool CanReceiveCcm(int sequenceNumber) {
			var sequenceNumberDelta = 1;
			if (_LastCcmReceiveSequenceNumber != -1) {
				sequenceNumberDelta = CcmUtility.GetSequenceNumberDelta(sequenceNumber, _LastCcmReceiveSequenceNumber);
			}
			if (sequenceNumberDelta > 0) {
				_LastCcmReceiveSequenceNumber = sequenceNumber;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns null until reference timestamps exist and packets have been sent since the last
		/// report. Building a report clears that flag.
		/// </summary>
		public SRControlFrame GetSRControlFrame(ReportBlock[] reportBlocks, long frameSystemTimestamp) {
			// do not send sender report if nothing to report.
			var referenceTimestamps = _ReferenceTimestamps;
			if (referenceTimestamps == null || !_SentPacketsSinceLastSRControlFrame) {
				return null;
			}

			// fall back to the last system timestamp.
			if (frameSystemTimestamp == -1) {
				frameSystemTimestamp = _LastSystemTimestamp;
			}

			_SentPacketsSinceLastSRControlFrame = false;
			var frame = new SRControlFrame(reportBlocks) {
				SynchronizationSource = LocalSynchronizationSource
			};

			// prepare NTP timestamp
			if (frame.NtpTimestamp == 0) {
				// Fields still at 0 after construction are filled; the NTP time comes from the
				// frame system timestamp, or the last recorded one.
				frame.NtpTimestamp = _NetworkTimeProtocol.TicksToNtp(frameSystemTimestamp);
			}

			// prepare RTP timestamp
			if (frame.RtpTimestamp == 0) {
				// The RTP timestamp is extrapolated from the reference pair. At a 90000 Hz clock,
				// one second of ticks past the reference adds 90000 before the offset is applied.
				var ticksDelta = (frameSystemTimestamp - referenceTimestamps.SystemTimestamp);
				var rtpClockDelta = ticksDelta * referenceTimestamps.ClockRate / Constants.TicksPerSecond;
				frame.RtpTimestamp = GetRtpTimestamp(referenceTimestamps.RtpTimestamp + rtpClockDelta);
			}

			// prepare counts.
			if (frame.PacketCount == 0) {
				// Counts are cumulative RTP totals, including retransmissions and FEC packets.
				frame.PacketCount = _PacketsSentRtp.Value;
			}
			if (frame.OctetCount == 0) {
				frame.OctetCount = _OctetsSentRtp.Value;
			}

			return frame;
		}

		/// <summary>
		/// Returns an SDES chunk providing the CNAME of the peer.
		/// </summary>
		internal static SdesChunk GetSdesChunk(long ssrc, string canonicalName, string mid, string rtpStreamId, string repairedRtpStreamId) {
			// CNAME is always the first item. Mid, RTP stream id and repaired stream id follow in
			// that order when non-null.
			var items = new List<SdesItem> { new SdesItem((int) SdesItemType.CanonicalName, canonicalName) };
			if (mid != null) {
				items.Add(new SdesItem((int) SdesItemType.Mid, mid));
			}
			if (rtpStreamId != null) {
				items.Add(new SdesItem((int) SdesItemType.RtpStreamId, rtpStreamId));
			}
			if (repairedRtpStreamId != null) {
				items.Add(new SdesItem((int) SdesItemType.RepairedRtpStreamId, repairedRtpStreamId));
			}
			return new SdesChunk(ssrc, items.ToArray());
		}

		/// <summary>
		/// Stream ids are included only while the SDES flags remain set.
		/// </summary>
		public SdesChunk GetSdesChunk(string mid) {
			var rsid = IncludeRtpStreamIdSdes ? LocalRtpStreamId : null;
			var rrsid = IncludeRepairedRtpStreamIdSdes ? LocalRepairedRtpStreamId : null;
			return GetSdesChunk(LocalSynchronizationSource, Parameters.CanonicalName, mid, rsid, rrsid);
		}

		/// <summary>
		/// Every block advances the FEC report count, updates last receiver stats and feeds its
		/// loss to the loss controller. RTT is computed only when the block echoes a sender report.
		/// </summary>
		public void ProcessReportBlock(ReportBlock reportBlock, long transportSystemTimestamp) {
			_ReportBlocksProcessed++;
			// check for RTT -- RTT = Current Time - Last Sender Report Time - Receiver Delay.
			if (reportBlock.LastSenderReportTimestamp > 0) {
				var lastSenderReportTickTimestamp = _NetworkTimeProtocol.CompactNtpToTicks(reportBlock.LastSenderReportTimestamp);
				// Delay since the last sender report is in 1/65536-second units; 32768 becomes
				// half a second of ticks.
				var receiverDelayTicks = reportBlock.DelaySinceLastSenderReport * Constants.TicksPerSecond / 65536;
				var currentCompactNtp = _NetworkTimeProtocol.TicksToCompactNtp(transportSystemTimestamp);
				var currentSenderTickTimestamp = _NetworkTimeProtocol.CompactNtpToTicks(currentCompactNtp);
				// Compact NTP repeats every 65536 seconds, so a current value below the echoed one
				// is moved forward by one full period.
				if (currentSenderTickTimestamp < lastSenderReportTickTimestamp) {
					currentSenderTickTimestamp += 65536L * Constants.TicksPerSecond;
				}

				var oldRoundTripTime = _RoundTripTimeFilter.RoundTripTime;
				// RTT in milliseconds is current time minus echoed report time minus receiver
				// delay, clamped at 0.
				_RoundTripTimeFilter.Update((int)MathAssistant.Max(0, (currentSenderTickTimestamp - lastSenderReportTickTimestamp - receiverDelayTicks) / Constants.TicksPerMillisecond));

				var currentTimestamp = ManagedStopwatch.GetTimestamp();
				// The first measurement only starts the reporting interval.
				if (_LastRoundTripTimeReportSystemTimestamp == -1) {
					_LastRoundTripTimeReportSystemTimestamp = currentTimestamp;
				}
				// After ten seconds, a rising estimate above the warning level is logged at info
				// or warning level. Anything else is logged as verbose, and the interval restarts.
				if (currentTimestamp - _LastRoundTripTimeReportSystemTimestamp > _RoundTripTimeReportDelayTicks) {
					if (_RoundTripTimeFilter.RoundTripTime > _RoundTripTimeWarning && _RoundTripTimeFilter.RoundTripTime > oldRoundTripTime) {
						if (_RoundTripTimeFilter.RoundTripTime > _RoundTripTimeCritical) {
							_log.Warn(_LogScope, _logContext, string.Format("Deteriorating network conditions detected on this connection! Round trip time is estimated to be {0}ms, exceeding critical threshold {1}ms.", _RoundTripTimeFilter.RoundTripTime.ToString(), _RoundTripTimeCritical.ToString()));
						} else {
							_log.Info(_LogScope, _logContext, string.Format("Deteriorating network conditions detected on this connection! Round trip time is estimated to be {0}ms, exceeding warning threshold {1}ms.", _RoundTripTimeFilter.RoundTripTime.ToString(), _RoundTripTimeWarning.ToString()));
						}
					}
					else {
						_log.Verbose(_LogScope, _logContext, string.Format("Round trip time is estimated to be {0}ms on this connection.", _RoundTripTimeFilter.RoundTripTime.ToString()));
					}
					_LastRoundTripTimeReportSystemTimestamp = currentTimestamp;
				}
			}

			// check for FEC
			if (FecEnabled && _ReportBlocksProcessed > FecConfig.MinimumReportsBeforeFec) {
				// PercentLost is a fraction; 0.05 becomes 5 and is compared with the percent
				// threshold. FEC switches only after MinimumReportsBeforeFec blocks, and the same
				// threshold applies for both switching on and off.
				var percentLost = reportBlock.PercentLost * 100;
				if (_FecActivated) {
					if (percentLost < FecConfig.ActivationThreshold) {
						_FecActivated = false;
						_log.Debug(_LogScope, _logContext, string.Format("FEC deactivated. {0}% loss is < activation threshold of {1}%.", Utility.FormatDoubleAsPercent(reportBlock.PercentLost, 0), FecConfig.ActivationThreshold.ToString()));
					}
				}
				else {
					if (percentLost >= FecConfig.ActivationThreshold) {
						_FecActivated = true;
						_log.Debug(_LogScope, _logContext, string.Format("FEC activated. {0}% loss is >= activation threshold of {1}%.", Utility.FormatDoubleAsPercent(reportBlock.PercentLost, 0), FecConfig.ActivationThreshold.ToString()));
					}
				}
			}

			// Kept for GetStats; each block replaces the previous one.
			_LastRemoteReceiverStats = new RemoteReceiverStats {
				SynchronizationSource = reportBlock.SynchronizationSource,
				FractionLost = reportBlock.FractionLost,
				PercentLost = reportBlock.PercentLost,
				CumulativeNumberOfPacketsLost = reportBlock.CumulativeNumberOfPacketsLost,
				ExtendedHighestSequenceNumberReceived = reportBlock.ExtendedHighestSequenceNumberReceived,
				InterarrivalJitter = reportBlock.InterarrivalJitter,
				LastSenderReportTimestamp = reportBlock.LastSenderReportTimestamp,
				DelaySinceLastSenderReport = reportBlock.DelaySinceLastSenderReport
			};

			_LossController.Update(reportBlock.PercentLost);
		}

		/// <summary>
		/// Each NACK entry names a packet id plus a bitmask of following ids. Packets that were
		/// actually resent are marked handled on the entry. The NACK statistic counts once per
		/// control frame.
		/// </summary>
		public void ProcessGenericNackControlFrame(GenericNackControlFrame controlFrame) {
			var nacks = controlFrame.GenericNacks;
			foreach (var nack in nacks) {

				if (ResendRtpPacket(nack.PacketId)) {
					nack.SetLostPacketIdPlusHandled(0, true);
				}

				var startingSequenceNumber = nack.PacketId;
				for (var l = 1; l <= nack.LostPacketIdPlusLength; l++) {
					// Following ids wrap at 65536, so packet id 65535 with bit 2 set asks for 1.
					if (nack.GetLostPacketIdPlus(l) && ResendRtpPacket((startingSequenceNumber + l) % 65536)) {
						nack.SetLostPacketIdPlusHandled(l, true);
					}
				}
			}
			UpdateNackReceiverStatistics();
		}

		/// <summary>
		/// Counts NACK control frames and, every ten seconds at most, logs their rate per second at
		/// a level picked by the thresholds.
		/// </summary>
		private void UpdateNackReceiverStatistics() {
			_NacksReceived.Increment();
			_NacksReceivedSinceLastReport++;

			var currentTimestamp = ManagedStopwatch.GetTimestamp();
			if (_LastNackRateReportSystemTimestamp == -1) {
				_LastNackRateReportSystemTimestamp = currentTimestamp;
			}

			// process 1x per _NackRateReportDelayTicks
			var timestampDelta = currentTimestamp - _LastNackRateReportSystemTimestamp;
			if (timestampDelta > _NackRateReportDelayTicks) {
				var intervalMilliseconds = timestampDelta / Constants.TicksPerMillisecond;
				// Rate is count times ticks per second over elapsed ticks; 300 frames over 15
				// seconds gives 20, which exceeds the warning threshold of 10.
				var nackRatePerSecond = (long)_NacksReceivedSinceLastReport * Constants.TicksPerSecond / timestampDelta;

				// Warn on bad connection.
				if (nackRatePerSecond > _NackRateCritical) {
					_log.Warn(_LogScope, _logContext, string.Format("Critical network condition detected for this Sender! Received {0} generic NACKs per second in the last {1}ms, exceeding critical threshold of {2}.", nackRatePerSecond.ToString(), intervalMilliseconds.ToString(), _NackRateCritical.ToString()));
				} else if (nackRatePerSecond > _NackRateWarning) {
					_log.Warn(_LogScope, _logContext, string.Format("Poor network condition detected for this Sender! Received {0} generic NACKs per second in the last {1}ms, exceeding warning threshold of {2}.", nackRatePerSecond.ToString(), intervalMilliseconds.ToString(), _NackRateWarning.ToString()));
				}
				else {
					_log.Debug(_LogScope, _logContext, string.Format("Received {0} generic NACKs per second in the last {1}ms for this Sender.", nackRatePerSecond.ToString(), intervalMilliseconds.ToString()));
				}

				// reset
				_NacksReceivedSinceLastReport = 0;
				_LastNackRateReportSystemTimestamp = currentTimestamp;
			}
		}

		/// <summary>
		/// Clears the measured bitrate and tells the loss controller the current bitrate is 0.
		/// </summary>
		public void ResetCurrentBitrate() {
			_BitrateMonitor.Reset();
			_LossController.CurrentBitrate = 0;
		}

		/// <summary>
		/// Restarts the loss-based estimate from the given initial value.
		/// </summary>
		public void ResetBandwidthEstimate(double initialBandwidthEstimate) {
			_LossController.HardReset(initialBandwidthEstimate);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Applies the test hook, updates RTP statistics and the sender-report flag before checking
		/// the transport. When a transport exists, negotiated abs-send-time and transport-wide CC
		/// values are written into the encrypted packet's header extension.
		/// </summary>
		private bool SendEncryptedRtpBuffer(DataBuffer encryptedRtpBuffer) {
			var testSendingRtpBuffer = TestSendingRtpBuffer;
			if (testSendingRtpBuffer != null) {
				encryptedRtpBuffer = testSendingRtpBuffer(encryptedRtpBuffer);
				if (encryptedRtpBuffer == null) {
					// failure!
					return false;
				}
			}

			// update stats.
			UpdateRtpSenderStatistics(encryptedRtpBuffer.Length);

			// send
			_SentPacketsSinceLastSRControlFrame = true;
			var transport = RtpTransport;
			var extensionParameters = ExtensionParameters;
			if (transport != null) {
				// update abs send time
				var absSendTime = extensionParameters != null && (extensionParameters.AbsoluteSenderTimeDirection == StreamDirection.SendReceive || ExtensionParameters.AbsoluteSenderTimeDirection == StreamDirection.SendOnly);
				// update twc
				var transportWideCC = extensionParameters != null && (extensionParameters.TransportWideCCDirection == StreamDirection.SendReceive || ExtensionParameters.TransportWideCCDirection == StreamDirection.SendOnly);
				// do we need to update the header?
				if (absSendTime || transportWideCC) {
					// parse the header.
					var header = RtpPacketHeader.ReadFrom(encryptedRtpBuffer);
					// The header extension is cast to its raw form. It is parsed only when the
					// registry has negotiated extensions.
					var rawHeaderExtension = (RawHeaderExtension)header.HeaderExtension;
					if (rawHeaderExtension != null && extensionParameters.RtpHeaderExtensionRegistry != null && extensionParameters.RtpHeaderExtensionRegistry.NumberOfNegotiatedExtensions > 0) {
						// parse an extension element set according to our registry.
						var headerExtension = HeaderExtension.ParseRawHeaderExtension(rawHeaderExtension, ExtensionParameters.RtpHeaderExtensionRegistry);
						if (headerExtension != null) {
							// set twcc extension
							if (transportWideCC && headerExtension.TransportWideCC != null) {
								// The transport-wide sequence number comes from the transport's
								// counter, reduced modulo 65536.
								headerExtension.TransportWideCC.TransportWideSequenceNumber = transport.NextTransportSequenceNumber % 65536;
							}
							// set abs send time extension
							if (absSendTime && headerExtension.AbsSendTime != null) {
								// Abs-send-time is taken from the current NTP time at the moment
								// of sending, not from when the frame was prepared.
								headerExtension.AbsSendTime.AbsSendTime24 = _NetworkTimeProtocol.TicksToNtp(ManagedStopwatch.GetTimestamp());
							}
						}
						// The parsed extension, or null if parsing failed, replaces the raw one
						// before the header is written back in place. The HMAC is then recomputed,
						// since SRTP authenticates the header.
						header.HeaderExtension = headerExtension;
					}

					// write the packet header back into the RTP packet.
					header.WriteTo(encryptedRtpBuffer, encryptedRtpBuffer.Index);
				}

				// update the HMAC now that we have overwritten RTP header.
				UpdateHmac(encryptedRtpBuffer);

				// send packet. transport will handle freeing.
				transport.Send(encryptedRtpBuffer);
				return true;
			}
			return false;
		}

		#endregion

		/// <summary>
		/// Counts processed report blocks so FEC is not considered before the configured minimum.
		/// </summary>
		private int _ReportBlocksProcessed;
		/// <summary>
		/// Resolved once, when the FEC producer is first created.
		/// </summary>
		private int _RedPayloadType;
		private int _UlpFecPayloadType;

		/// <summary>
		/// FEC producer.
		/// </summary>
		private VALMEBEX.BelneLio.Fec.Producer _FecProducer;

		/// <summary>
		/// FEC delta frame parameters.
		/// </summary>
		private FecProtectionParameters _FecDeltaParameters;

		/// <summary>
		/// FEC key frame parameters.
		/// </summary>
		private FecProtectionParameters _FecKeyFrameParameters;

		/// <summary>
		/// LBBE implementation.
		/// </summary>
		private readonly BitrateMonitor _BitrateMonitor;
		/// <summary>
		/// Receives the current bitrate after each SendFrame and loss fractions from report blocks;
		/// it supplies both bandwidth estimate properties.
		/// </summary>
		private readonly LossController _LossController;

		/// <summary>
		/// Null when NACK buffering was off at construction.
		/// </summary>
		private readonly SendBuffer _SendBuffer;

		private RemoteReceiverStats _LastRemoteReceiverStats;

		/// <summary>
		/// Fed in ProcessReportBlock and used only for RTT logging there; the public RoundTripTime
		/// comes from the transport.
		/// </summary>
		private readonly RoundTripTimeFilter _RoundTripTimeFilter;

		/// <summary>
		/// FEC activated flag.
		/// </summary>
		private bool _FecActivated;

		/// <summary>
		/// This scope.
		/// </summary>
		private readonly string _LogScope;

		/// <summary>
		/// SRTP context.
		/// </summary>
		private VALMEBEX.BelneLio.Srtp.Context _Context;

		/// <summary>
		/// Encryption locking.
		/// </summary>
		private readonly object _EncryptRtpLock = new object();
		/// <summary>
		/// RTCP encryption uses its own lock, separate from RTP encryption and HMAC updates.
		/// </summary>
		private readonly object _EncryptRtcpLock = new object();

		/// <summary>
		/// Diagnostics.
		/// </summary>
		private Diagnostics.DurationTimer _EncryptDurationTimer;
		/// <summary>
		/// Released in Destroy along with the encrypt timer.
		/// </summary>
		private Diagnostics.DurationTimer _ReEncryptDurationTimer;

		/// <summary>
		/// Current media sequence number.
		/// </summary>
		private int _CurrentMediaSequenceNumber;
	}
}
