/*
 * Puts incoming RTP media frames back in sequence-number order and hands them, one at a time, to
 * the pop callback. Push releases the first frame at once as the base. It pops each next-in-order
 * frame directly. Out-of-order frames are held in a sorted list, and the sequence numbers skipped
 * before them are recorded as missing. Held frames are released past a gap once they expire or a
 * VP8 gap is allowed. For audio, Push also detects remote timestamp resets and shifts later
 * timestamps by an accumulated offset. Destroy stops new pushes, waits briefly for a Push in
 * progress, then frees the kept payload.
 */
using VALMEBEX.BelneLio.Diagnostics;
using VALMEBEX.BelneLio.Vp8;
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Rtp {
	internal class JitterBuffer<TFrame, TBuffer, TBufferCollection, TFormat> : IDiagnosticsProvider
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat> {

		private readonly int _ClockRate;
		/// <summary>
		/// Receives each delivered frame in sequence order; it is invoked only from Pop, after the
		/// last-popped state has been updated.
		/// </summary>
		private readonly Action1<TFrame> _Pop;

		/// <summary>
		/// Kept in ascending sequence-number order by TryHold, so Head is the lowest held frame and
		/// Tail the highest.
		/// </summary>
		private readonly List<TFrame> _HeldFrames = new List<TFrame>();
		/// <summary>
		/// Sequence numbers not yet received. Missing adds them in ascending runs; TryFound removes
		/// one when it arrives, and TryLost removes a run when a gap is skipped.
		/// </summary>
		private readonly List<MissingFrame> _MissingFrames = new List<MissingFrame>();

		/// <summary>
		/// -1 means nothing has been popped yet, so the next Push is taken as the base frame.
		/// </summary>
		private long _LastPoppedSequenceNumber = -1;
		private long _LastPoppedTimestamp = -1;
		private long _LastPoppedLocalTimestamp = -1;
		/// <summary>
		/// The header and payload of the last popped frame, which ShouldPopGap compares as a VP8
		/// fragment; Pop keeps each payload and frees the one it replaces.
		/// </summary>
		private RtpPacketHeader _LastPoppedHeader;
		private DataBuffer _LastPoppedPayload;

		private long _LateCount;
		private long _DuplicateCount;
		private long _FoundCount;
		private long _LostCount;

		/// <summary>
		/// A remote audio timestamp that is off from the expected one by at least this much counts
		/// as a possible reset; Push converts it to RTP units on first use.
		/// </summary>
		private readonly long _RemoteTimestampJumpMillis = (5 * Constants.MillisecondsPerSecond);
		/// <summary>
		/// A large remote jump is accepted as real, not as a reset, when the local time since the
		/// last pop matches it within this margin.
		/// </summary>
		private readonly long _LocalTimestampAllowedDeltaMillis = Constants.MillisecondsPerSecond;
		private long _RemoteTimestampJump = -1;
		/// <summary>
		/// Accumulated correction, in RTP units, added to every audio frame's timestamp after a
		/// reset has been detected.
		/// </summary>
		private long _TimestampOffset;

		private bool _IsAudio;
		private bool _StreamTypeInitialized;
		/// <summary>
		/// Expected RTP units per audio frame, computed once from AverageFrameDurationMillis; for
		/// example, 20 ms at 48000 Hz gives 960.
		/// </summary>
		private long _AverageFrameDurationRtp = -1;

		public bool Holding {
			get { return _HeldFrames.Count != 0; }
		}

		public int HeldCount {
			get { return _HeldFrames.Count; }
		}

		public long[] HeldSequenceNumbers {
			get {
				var sequenceNumbers = new List<long>();
				foreach (var frame in _HeldFrames) {
					sequenceNumbers.Add(frame.SequenceNumber);
				}

				return Utility.ToLongArray(sequenceNumbers);
			}
		}

		public int MissingCount {
			get { return _MissingFrames.Count; }
		}

		public MissingFrame[] MissingFrames {
			get { return _MissingFrames.ToArray(); }
		}

		public long[] MissingSequenceNumbers {
			get {
				var sequenceNumbers = new List<long>();
				foreach (var frame in _MissingFrames) {
					sequenceNumbers.Add(frame.SequenceNumber);
				}

				return Utility.ToLongArray(sequenceNumbers);
			}
		}

		public long LateCount {
			get { return _LateCount; }
		}

		public long DuplicateCount {
			get { return _DuplicateCount; }
		}

		public long FoundCount {
			get { return _FoundCount; }
		}

		public long LostCount {
			get { return _LostCount; }
		}

		public bool NackEnabled { get; set; }

		public long AverageFrameDurationTicks { get; set; }

		public int AverageFrameDurationMillis {
			get { return (int)(AverageFrameDurationTicks / Constants.TicksPerMillisecond); }
			set { AverageFrameDurationTicks = value * Constants.TicksPerMillisecond; }
		}

		public long RoundTripTimeTicks { get; set; }

		public int RoundTripTimeMillis {
			get { return (int)(RoundTripTimeTicks / Constants.TicksPerMillisecond); }
			set {
				// RTT is floored at 20 ms, so setting 5 stores 20 ms worth of ticks.
				int limitedValue = Math.Max(20, value);
				RoundTripTimeTicks = limitedValue * Constants.TicksPerMillisecond;
			}
		}

		public long JitterEstimateTicks { get; set; }

		public int JitterEstimateMillis {
			get { return (int)(JitterEstimateTicks / Constants.TicksPerMillisecond); }
			set { JitterEstimateTicks = value * Constants.TicksPerMillisecond; }
		}

		/// <summary>
		/// How far, in ticks, held frames may run past the last popped timestamp before a gap is
		/// skipped. Audio uses max(2×jitter, frame) + frame: jitter 10 ms and frame 20 ms give 40
		/// ms. Video uses 6×jitter + frame: jitter 10 ms and frame 33 ms give 93 ms.
		/// </summary>
		public long ExpiryTicks {
			get {
				return _IsAudio ?
					Math.Max(2 * JitterEstimateTicks, AverageFrameDurationTicks) + AverageFrameDurationTicks :
					6 * JitterEstimateTicks + AverageFrameDurationTicks;
			}
		}

		public int ExpiryMillis {
			get { return (int)(ExpiryTicks / Constants.TicksPerMillisecond); }
		}

		private TFrame Head {
			get {
				var heldFrames = _HeldFrames;
				if (heldFrames.Count == 0) {
					return null;
				}

				return heldFrames[0];
			}
		}

		private TFrame Tail {
			get {
				var heldFrames = _HeldFrames;
				if (heldFrames.Count == 0) {
					return null;
				}

				return heldFrames[heldFrames.Count - 1];
			}
		}

		/// <summary>
		/// Gets the synchronization source.
		/// </summary>
		/// <value>
		/// The synchronization source.
		/// </value>
		public long SynchronizationSource { get; set; }

		/// <summary>
		/// Gets the RTP stream ID.
		/// </summary>
		/// <value>
		/// The RTP stream ID.
		/// </value>
		public string RtpStreamId { get; set; }

		/// <summary>
		/// An SSRC of -1 or a null RID means that part is unknown and is left out of the prefix.
		/// </summary>
		private string LogScope {
			get {
				string rid = RtpStreamId;
				long ssrc = SynchronizationSource;

				if (rid == null && ssrc == -1) {
					return string.Empty;
				} else if (rid == null) {
					return string.Format("SSRC:{0}", ssrc.ToString());
				} else if (ssrc == -1) {
					return string.Format("RID:{0}", rid);
				} else {
					return string.Format("RID:{0}|SSRC:{1}", rid, ssrc.ToString());
				}
			}
		}

		public JitterBuffer(int clockRate, Action1<TFrame> pop) {
			_ClockRate = clockRate;
			_Pop = pop;
		}

		/// <summary>
		/// Volatile, so Destroy running on another thread sees whether a Push is in progress and
		/// stops further pushes.
		/// </summary>
		private volatile bool _Processing;

		private volatile bool _Accepting = true;

		public long[] Push(TFrame frame, long systemTimestamp) {
			if (!_Accepting) {
				return null;
			}
			_Processing = true;

			// The very first frame is popped unconditionally. It sets the baseline sequence
			// number, timestamp and stream type.
			if (_LastPoppedSequenceNumber == -1) {
				// base sequence number
				Pop(frame);
				_Processing = false;
				return null;
			}

			try {
				long delta = frame.SequenceNumber - _LastPoppedSequenceNumber;
				// Zero or negative means the frame is a duplicate of, or older than, an already
				// delivered frame; it is only counted and then dropped.
				if (delta <= 0) {
					_LateCount++;
				} else {
					if (_IsAudio) {
						if (!frame.Buffer.Format.IsInjected) {
							// Computed lazily, because the first Pop may set
							// AverageFrameDurationMillis from AudioFrame.Duration.
							if (_AverageFrameDurationRtp == -1)
								_AverageFrameDurationRtp = ((long)AverageFrameDurationMillis * _ClockRate) / Constants.MillisecondsPerSecond;
							long timestamp = GetTimestamp(frame);
							// _LastPoppedTimestamp already includes the offset while the incoming
							// timestamp does not, so the offset is subtracted. Example: last 1960,
							// offset 1000, delta 1, duration 960 gives an expected raw 1920.
							long expectedTimestamp = _LastPoppedTimestamp + (delta * _AverageFrameDurationRtp) - _TimestampOffset;

							// audio timestamp reset w/ marker bit support
							if (frame.Buffer.RtpHeader.Marker) {
								_Log.Debug(LogScope, "Timestamp reset detected on the remote audio stream. Marker bit set.");
								// Growing the offset by this difference places this frame exactly
								// at the expected timestamp.
								_TimestampOffset += expectedTimestamp - timestamp;
							} else {
								// audio timestamp reset w/o marker bit support
								if (_RemoteTimestampJump == -1) {
									_RemoteTimestampJump = (_RemoteTimestampJumpMillis * _ClockRate) / Constants.MillisecondsPerSecond;
								}
								long timestampOffset = timestamp - expectedTimestamp;
								// At 48000 Hz the threshold is 240000. A 10 s jump is treated as a
								// reset only if the local time since the last pop differs from 10
								// s by more than 1 s.
								if (MathAssistant.Abs(timestampOffset) >= _RemoteTimestampJump) {
									long remoteTimestampJumpMillis = (timestampOffset * Constants.MillisecondsPerSecond) / _ClockRate;
									long localTimestampJumpMillis = (ManagedStopwatch.GetTimestamp() - _LastPoppedLocalTimestamp) / Constants.TicksPerMillisecond;
									if (_LastPoppedLocalTimestamp != -1 && MathAssistant.Abs(localTimestampJumpMillis - remoteTimestampJumpMillis) <= _LocalTimestampAllowedDeltaMillis) {
										_Log.Debug(LogScope, string.Format("Large frame timestamp jump {0}ms corresponds to local timestamp jump {1}ms. Timestamp not reset.",	remoteTimestampJumpMillis.ToString(), localTimestampJumpMillis.ToString()));
									} else {
										_Log.Debug(LogScope, string.Format("Timestamp reset detected on the remote audio stream. Marker bit was not set, but the timestamp was off by {0}ms.",	remoteTimestampJumpMillis.ToString()));
										_TimestampOffset += expectedTimestamp - timestamp;
									}
								}
							}
						}

						if (_TimestampOffset != 0) {
							frame.Timestamp += _TimestampOffset;
							// The RTP timestamp wraps to 32 bits, and the header is rewritten to
							// match the shifted value.
							frame.RtpTimestamp = frame.Timestamp % (1L << 32);
							frame.Buffer.RtpHeader.Timestamp = frame.RtpTimestamp;
						}
					}

					// The expected next frame: clear it from the missing list, deliver it, then
					// drain any consecutive held frames.
					if (delta == 1) {
						// good
						TryFound(frame.SequenceNumber);
						Pop(frame);
						while (TryPopHead()) {}
					} else if (TryHold(frame)) {
						// A held frame outlives this call, so its buffer is retained; it is freed
						// after it is popped from the held list. Duplicates return false and are
						// not retained.
						frame.Buffer.Keep();
					}
				}

				// Runs after every non-base Push, including late ones, so expired held frames are
				// released even when no in-order frame arrives.
				TryPopGap();
			} catch (Exception ex) {
				_Log.Error("Error while processing an RTP frame in jitter buffer", ex);
			} finally {
				_Processing = false;
			}

			// The NACK list is computed even when processing above threw.
			return TryGetNackSequenceNumbers(systemTimestamp);
		}

		private void Pop(TFrame frame) {
			_LastPoppedSequenceNumber = frame.SequenceNumber;
			_LastPoppedTimestamp = GetTimestamp(frame);
			_LastPoppedLocalTimestamp = ManagedStopwatch.GetTimestamp();
			_LastPoppedHeader = frame.Buffer.RtpHeader;
			// The new payload is kept before the previous one is freed, so the same buffer is
			// never freed while it is still the last popped payload.
			var nextPayload = frame.Buffer.DataBuffer.Keep();
			var lastPayload = _LastPoppedPayload;
			if (lastPayload != null) {
				lastPayload.Free();
			}
			_LastPoppedPayload = nextPayload;
			_Pop(frame);

			// Stream type is decided only once, from the base frame; any frame that is not an
			// AudioFrame leaves _IsAudio false.
			if (!_StreamTypeInitialized) {
				if (frame is AudioFrame audioFrame) {
					_IsAudio = true;
					if (audioFrame.Duration > 0) {
						AverageFrameDurationMillis = audioFrame.Duration;
					}
				}
				_StreamTypeInitialized = true;
			}
		}

		private bool TryPopHead() {
			var head = Head;
			if (head == null) {
				return false;
			}

			// Only a frame that directly follows the last popped one can be released; callers loop
			// until the chain breaks.
			if (head.SequenceNumber - _LastPoppedSequenceNumber != 1) {
				return false;
			}

			TryUnhold(head.SequenceNumber);
			Pop(head);

			head.Buffer.Free();

			return true;
		}

		/// <summary>
		/// Skips gaps: the missing numbers before the head are counted lost, the head is popped,
		/// and consecutive frames are drained. This repeats while ShouldPopGap holds, and returns
		/// false only when nothing is held.
		/// </summary>
		private bool TryPopGap() {
			var head = Head;
			var tail = Tail;
			if (head == null || tail == null) {
				return false;
			}
			while (head != null && tail != null) {
				if (ShouldPopGap(head, tail)) {
					TryLost(_LastPoppedSequenceNumber + 1, head.SequenceNumber);
					TryUnhold(head.SequenceNumber);
					Pop(head);
					head.Buffer.Free();
					while (TryPopHead()) {}

					head = Head;
					tail = Tail;
				} else {
					head = null;
					tail = null;
				}
			}
			return true;
		}

		private bool ShouldPopGap(TFrame head, TFrame tail) {
			long tailTimestamp = GetTimestamp(tail);
			// Converts the RTP-unit span from the last pop to the newest held frame into ticks. At
			// 90000 Hz a span of 9000 is 100 ms, which expires when ExpiryTicks is under 100 ms.
			if (((tailTimestamp - _LastPoppedTimestamp) * Constants.TicksPerSecond) / _ClockRate > ExpiryTicks) {
				// the entire frame has expired
				return true;
			} else {
				long headTimestamp = GetTimestamp(head);
				if (headTimestamp != tailTimestamp) {
					int sequenceNumberDelta = (int)(head.SequenceNumber - _LastPoppedSequenceNumber);

					// A delta of 2 or more means at least one packet is missing before the head.
					if (sequenceNumberDelta >= 2 && head.Buffer.Format.Name == VideoFormat.Vp8Name) {
						var headFragment = new Vp8.Fragment(head.Buffer.RtpHeader, head.Buffer.DataBuffer);
						var lastPoppedPayload = _LastPoppedPayload;
						if (lastPoppedPayload == null) {
							// With no kept payload there is nothing to compare against, so the gap
							// stays open.
							return false;
						}
						var lastPoppedFragment = new Vp8.Fragment(_LastPoppedHeader, lastPoppedPayload);

						// The missing sequence numbers are built only for the debug log; the
						// decision rests on IsGapAllowed alone.
						if (UtilityExtension.IsGapAllowed(headFragment, lastPoppedFragment)) {
							if (_Log.IsDebugEnabled) {
								int missingPacketCount = sequenceNumberDelta - 1;
								var sequenceNumberStrings = new string[missingPacketCount];
								for (int ix = 0; ix < missingPacketCount; ++ix) {
									sequenceNumberStrings[ix] = (_LastPoppedSequenceNumber + ix + 1).ToString();
								}

								if (lastPoppedFragment.Last) {
									_Log.Debug(LogScope, string.Format("Ignoring {0} missing VP8 packet(s) with timestamp {1} and sequence number(s) {2} -- the first packet(s) in a frame with temporal layer index {3}.",
										missingPacketCount.ToString(),
										headTimestamp.ToString(),
										string.Join(", ", sequenceNumberStrings),
										headFragment.TemporalLayerIndex.ToString()));
								} else if (headFragment.First) {
									_Log.Debug(LogScope, string.Format("Ignoring {0} missing VP8 packet(s) with timestamp {1} and sequence number(s) {2} -- the last packet(s) in a frame with temporal layer index {3}.",
										missingPacketCount.ToString(),
										_LastPoppedTimestamp.ToString(),
										string.Join(", ", sequenceNumberStrings),
										lastPoppedFragment.TemporalLayerIndex.ToString()));
								} else {
									_Log.Debug(LogScope, string.Format("Ignoring {0} missing VP8 packet(s) with timestamp {1} and sequence number(s) {2} -- the middle packet(s) in a frame with temporal layer index {3}.",
										missingPacketCount.ToString(),
										_LastPoppedTimestamp.ToString(),
										string.Join(", ", sequenceNumberStrings),
										lastPoppedFragment.TemporalLayerIndex.ToString()));
								}
							}
							return true;
						}
					}
				}
			}

			return false;
		}

		// when constructing payload, need to conbine dtmf duration
		private long GetTimestamp(TFrame frame) {
			// For DTMF, the packet's Duration is added when the payload parses; every other format
			// returns the frame timestamp unchanged.
			long timestamp = frame.Timestamp;
			// only needed if delayed payloader
			if (frame.Buffer.Format.Name == AudioFormat.DtmfName) {
				var packet = Dtmf.Packet.ReadFrom(frame.Buffer.DataBuffer);
				if (packet != null) {
					timestamp += packet.Duration;
				}
			}

			return timestamp;
		}

		private long[] TryGetNackSequenceNumbers(long systemTimestamp) {
			// Returns null when nothing is held or NACK is off. MissingFrame.Nackable decides each
			// entry from the RTT and expiry, and Nacked records the send time.
			if (!Holding || !NackEnabled) {
				return null;
			}

			List<long> sequenceNumbers = null;
			int missingFramesCount = _MissingFrames.Count;
			for (int ix = 0; ix < missingFramesCount; ix++) {
				var missingFrame = _MissingFrames[ix];
				if (missingFrame != null && missingFrame.Nackable(systemTimestamp, RoundTripTimeTicks, ExpiryTicks)) {
					if (sequenceNumbers == null) {
						sequenceNumbers = new List<long>();
					}
					sequenceNumbers.Add(missingFrame.SequenceNumber);
					missingFrame.Nacked(systemTimestamp);
				}
			}

			if (sequenceNumbers == null) {
				return null;
			}

			return Utility.ToLongArray(sequenceNumbers);
		}

		/// <summary>
		/// Walks the held list in ascending order. An equal sequence number is a duplicate and is
		/// rejected. Inserting before a larger number fills a missing slot, so TryFound runs.
		/// Appending at the end marks the numbers between the previous highest (or last popped) and
		/// this frame as missing. Example: last popped 10, held [12], push 15 gives missing 13 and
		/// 14.
		/// </summary>
		private bool TryHold(TFrame frame) {
			long prevSeqNum = _LastPoppedSequenceNumber;
			int heldFramesCount = _HeldFrames.Count;
			for(int ix = 0; ix < heldFramesCount; ix++) {
				var heldFrame = _HeldFrames[ix];
				long heldSeqNum = -1;
				bool isNull = heldFrame == null;
				bool isLast = ix == (_HeldFrames.Count - 1);
				if (!isNull) {
					heldSeqNum = heldFrame.SequenceNumber;
					if (heldSeqNum == frame.SequenceNumber) {
						_DuplicateCount++;
						return false;
					}
				}
				if (heldSeqNum > frame.SequenceNumber || (isNull && isLast) ) {
					_HeldFrames.Insert(ix, frame);
					TryFound(frame.SequenceNumber);
					return true;
				}
				if (heldSeqNum != -1) {
					prevSeqNum = heldSeqNum;
				}
			}
			_HeldFrames.Add(frame);
			if (frame.SequenceNumber - prevSeqNum > 1) {
				Missing(prevSeqNum + 1, frame.SequenceNumber);
			}
			return true;
		}

		/// <summary>
		/// Removes the first held frame with that sequence number, by linear search.
		/// </summary>
		private bool TryUnhold(long sequenceNumber) {
			int heldFramesCount = _HeldFrames.Count;
			for (int ix = 0; ix < heldFramesCount; ix++) {
				if (_HeldFrames[ix].SequenceNumber == sequenceNumber) {
					_HeldFrames.RemoveAt(ix);
					return true;
				}
			}
			return false;
		}

		private bool TryFound(long sequenceNumber) {
			// With nothing held, no missing entries are looked up and none are counted as found.
			if (_HeldFrames.Count == 0) {
				return false;
			}
			int missingFramesCount = _MissingFrames.Count;
			for (int ix = 0; ix < missingFramesCount; ix++) {
				if (_MissingFrames[ix].SequenceNumber == sequenceNumber) {
					_MissingFrames.RemoveAt(ix);
					_FoundCount++;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// From the index of the first number, removes (to − from) entries at that same index and
		/// counts each one as lost. Returns false when the first number is not in the missing list.
		/// </summary>
		private bool TryLost(long fromSequenceNumberInclusive, long toSequenceNumberExclusive) {
			int missingFramesCount = _MissingFrames.Count;
			for (int ix = 0; ix < missingFramesCount; ix++) {
				if (_MissingFrames[ix].SequenceNumber == fromSequenceNumberInclusive) {
					for (long seqNum = fromSequenceNumberInclusive; seqNum < toSequenceNumberExclusive; seqNum++) {
						_MissingFrames.RemoveAt(ix);
						_LostCount++;
					}
					return true;
				}
			}
			return false;
		}

		private void Missing(long fromSequenceNumberInclusive, long toSequenceNumberExclusive) {
			for (long seqNum = fromSequenceNumberInclusive; seqNum < toSequenceNumberExclusive; seqNum++) {
				_MissingFrames.Add(new MissingFrame(seqNum));
			}
		}

		public void Destroy() {
			// Blocks new pushes before waiting, so _Processing can only clear. The wait is at most
			// six 5 ms sleeps; if a Push is still running, the last payload is not freed.
			_Accepting = false;
			int attempts = 0;
			while (_Processing && attempts < 6) { // spin
				attempts++;
				_Log.Warn("At shutdown, RTP jitter buffer is processing an outbound frame. Will wait for 5 ms before destroying. Attempt #" + attempts.ToString());
				ManagedThread.Sleep(5);
			}
			if (_Processing) {
				_Log.Warn("At shutdown, RTP jitter buffer is processing an outbound frame. Made " + attempts.ToString() + " attempts to destroy. Skipping and proceeding with the shutdown.");
				return;
			}
			if (_LastPoppedPayload != null) {
				_LastPoppedPayload.Free();
				_LastPoppedPayload = null;
			}
		}

		/// <summary>
		/// A single logger shared by every closed generic type of this class.
		/// </summary>
		private static ILog _Log = Log.GetLogger(typeof(JitterBuffer<,,,>));

		public string ComponentName {
			get { return "JitterBuffer"; }
		}

		/// <summary>
		/// Returns a snapshot of the counters and timing estimates under the component name.
		/// </summary>
		public DiagnosticsData GetDiagnostics() {
			var data = new DiagnosticsData(ComponentName);

			data.Add("JitterEstimateMillis", JitterEstimateMillis);
			data.Add("HeldCount", HeldCount);
			data.Add("ExpiryMillis", ExpiryMillis);
			data.Add("LateCount", LateCount);
			data.Add("FoundCount", FoundCount);
			data.Add("LostCount", LostCount);
			data.Add("MissingCount", MissingCount);
			data.Add("DuplicateCount", DuplicateCount);

			return data;
		}
	}
}
