/*
 * Reassembles RTP-packetized video into whole frames. Each input buffer becomes a fragment through
 * the subclass's DoCreateFragment. Fragments collect in PendingFragments until the list runs from
 * a First fragment to a Last one. They are then copied in order into one pooled DataBuffer, which
 * is raised as the frame's output buffer. Sequence gaps, lost frame starts and unfinished frames
 * discard the pending fragments and update the corrupted or dropped counters; a gap that
 * IsGapAllowed rejects also starts a keyframe wait. The keyframe gating mirrors the decoder's.
 * Until a keyframe arrives, assembled frames are dropped and a PLI or FIR is requested, at most
 * once per DoProcessFrame call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public abstract class VideoDepacketizer<TFragment> : VideoPipe
        where TFragment : VideoFragment
    {
        /// <summary>
        /// Static, so one pool tracer and one logger are shared by every closed form of this
        /// generic type.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(VideoDepacketizer<>));
        private static ILog _log = Log.GetLogger(typeof(VideoDepacketizer<>));
        private volatile bool KeyFrameReceived;
        private volatile bool KeyFrameEverReceived;
        /// <summary>
        /// The most recent fragment, kept alive by its own Keep so it survives
        /// ClearPendingFragments; it is passed to IsGapAllowed on the next gap and freed when
        /// replaced or in DoDestroy.
        /// </summary>
        private TFragment LastFragment;
        /// <summary>
        /// Limits SendKeyFrameRequest to one request between resets; DoProcessFrame clears it on
        /// entry.
        /// </summary>
        private volatile bool _SentKeyFrameRequestForCurrentFrame = false;

        /// <summary>
        /// Works on a clone so the caller's format object keeps its own IsPacketized value.
        /// </summary>
        private static VideoFormat CloneFormat(VideoFormat format, bool isPacketized)
        {
            var outputFormat = format.Clone();
            outputFormat.IsPacketized = isPacketized;
            return outputFormat;
        }

        /// <summary>
        /// Input side is marked packetized; a null format stays null.
        /// </summary>
        private static VideoFormat PrepareInputFormat(VideoFormat format)
        {
            if (format != null)
            {
                return CloneFormat(format, true);
            }
            return null;
        }

        /// <summary>
        /// Output side is marked not packetized; a null format stays null.
        /// </summary>
        private static VideoFormat PrepareOutputFormat(VideoFormat format)
        {
            if (format != null)
            {
                return CloneFormat(format, false);
            }
            return null;
        }

        protected abstract bool IsKeyFrame(DataBuffer inputBuffer);

        /// <summary>
        /// One format serves both sides; the two clones differ only in IsPacketized.
        /// </summary>
        public VideoDepacketizer(VideoFormat format)
            : base(PrepareInputFormat(format), PrepareOutputFormat(format))
        { }

        public VideoDepacketizer(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(PrepareInputFormat(inputFormat), PrepareOutputFormat(outputFormat))
        { }

        /// <summary>
        /// Formats come from the input's OutputFormat, so input must not be null; the input is
        /// connected after the base constructor runs.
        /// </summary>
        public VideoDepacketizer(IVideoOutput input)
            : base(PrepareInputFormat(input.OutputFormat), PrepareOutputFormat(input.OutputFormat))
        {
            AddInput(input);
        }

        protected override bool AllowDiagnosticTimer
        {
            get
            {
                return false;
            }
        }

        #region "Queue Properties"

        /// <summary>
        /// Defaults to true, so assembled frames are dropped until the first keyframe.
        /// </summary>
        private bool _DelayDepacketizeOnPendingKeyFrame = true;

        public bool DelayDepacketizeOnPendingKeyFrame
        {
            get { return _DelayDepacketizeOnPendingKeyFrame; }
            set { _DelayDepacketizeOnPendingKeyFrame = value; }
        }

        /// <summary>
        /// Re-read after the keyframe check in DoProcessFrame, so a request made there shows up
        /// here at once.
        /// </summary>
        protected bool DelayDepacketize
        {
            get { return (DelayDepacketizeOnPendingKeyFrame && !KeyFrameReceived); }
        }

        #endregion

        #region "Queue"

        /// <summary>
        /// -1 means no packet has been seen. LastCorruptTimestamp lets each frame timestamp add to
        /// FramesCorrupted at most once.
        /// </summary>
        private long LastSequenceNumber = -1;
        private long LastTimestamp = -1;
        private long LastCorruptTimestamp = -1;
        private List<TFragment> PendingFragments = new List<TFragment>();

        /// <summary>
        /// The default rejects every gap, so any lost packet starts a keyframe wait; subclasses can
        /// accept a gap by looking at the new fragment and the one before it.
        /// </summary>
        protected virtual bool IsGapAllowed(TFragment fragment, TFragment lastFragment)
        {
            return false;
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            // DoProcessFrame may execute with the current frame eligible to send a KeyFrame request, but not with the ability to send.
            _SentKeyFrameRequestForCurrentFrame = false;
            var timestamp = frame.Timestamp;
            var sequenceNumber = inputBuffer.SequenceNumber;
            // On the first packet the previous number is set one below, so no gap is seen.
            // Example: first sequence number 1000 sets 999, a difference of 1.
            if (LastSequenceNumber == -1)
            {
                LastSequenceNumber = sequenceNumber - 1;
            }

            // Sequence numbers must strictly increase; duplicates and reordered packets throw
            // instead of being reassembled.
            if (sequenceNumber <= LastSequenceNumber)
            {
                throw new Exception("Video depacketizer cannot process unordered packets.");
            }

            var fragment = DoCreateFragment(inputBuffer.RtpHeader, inputBuffer.DataBuffer);
            // This reference belongs to PendingFragments; a second Keep below gives LastFragment
            // its own reference.
            fragment.Keep();
            // A difference above 1 means packets are missing. Example: last 1000, now 1003, so two
            // packets were lost.
            if ((sequenceNumber - LastSequenceNumber) > 1)
            {
                if (!IsGapAllowed(fragment, LastFragment))
                {
                    KeyFrameReceived = false;
                }

                // A fragment was likely lost.
                if (PendingFragments.Count > 0)
                {
                    // A partly gathered frame is discarded, and the previous packet's timestamp is
                    // counted as corrupt unless it already was.
                    ClearPendingFragments();
                    if (LastCorruptTimestamp != LastTimestamp)
                    {
                        LastCorruptTimestamp = LastTimestamp;
                        _FramesCorrupted.Increment();
                    }
                }
                else if (fragment.First && LastCorruptTimestamp != LastTimestamp)
                {
                    // Nothing was pending and the new fragment starts a frame, so the loss is
                    // charged to the previous packet's timestamp, once.
                    LastCorruptTimestamp = LastTimestamp;
                    _FramesCorrupted.Increment();
                }
            }

            // Updated before the early return below, so the next gap check is relative to this
            // packet even if it is discarded.
            LastSequenceNumber = sequenceNumber;
            LastTimestamp = timestamp;
            // Takes the LastFragment reference on the new fragment before releasing the old one.
            fragment.Keep(); LastFragment?.Free();
            LastFragment = fragment;

            // A continuation fragment with nothing pending means the frame's start was lost. The
            // frame is counted corrupt once per timestamp, and the pending-list reference taken
            // above is released.
            if (PendingFragments.Count == 0 && !fragment.First)
            {
                // must have missed the beginning
                if (LastCorruptTimestamp != frame.Timestamp)
                {
                    LastCorruptTimestamp = frame.Timestamp;
                    _FramesCorrupted.Increment();
                }
                fragment.Free();
                return;
            }
            else if (PendingFragments.Count > 0 && fragment.First)
            {
                // did not finish the previous one
                ClearPendingFragments();
                // An unfinished previous frame counts as dropped, not corrupted.
                _FramesDropped.Increment();
            }

            PendingFragments.Add(fragment);

            // The frame is complete when the first pending fragment is First and the newest is
            // Last; a single fragment that is both completes at once.
            var firstFragment = PendingFragments[0];
            var lastFragment = PendingFragments[PendingFragments.Count - 1];
            if (firstFragment.First && lastFragment.Last)
            {
                // merge the fragments
                var dataBufferLength = 0;
                // Example: fragments of 1200, 1200 and 300 bytes give 2700 bytes, written at
                // offsets 0, 1200 and 2400.
                foreach (var pendingFragment in PendingFragments)
                {
                    dataBufferLength += pendingFragment.Buffer.Length;
                }

                int position;
                int writePosition = 0;
                var dataBuffer = _DataBufferPool.Take(dataBufferLength);
                foreach (var pendingFragment in PendingFragments)
                {
                    // The out position is where the next fragment's bytes start.
                    dataBuffer.Write(pendingFragment.Buffer, writePosition, out position);
                    writePosition = position;
                }

                // Releases the fragments' pending-list references; the merged bytes now live only
                // in dataBuffer.
                ClearPendingFragments();

                // Same gating as the decoder, applied to the reassembled frame.
                if (DelayDepacketize)
                {
                    if (IsKeyFrame(dataBuffer))
                    {
                        KeyFrameReceived = true;
                        if (!KeyFrameEverReceived)
                        {
                            KeyFrameEverReceived = true;
                        }
                        else
                        {
                            var input = Input;
                            if (input != null)
                            {
                                input.IncrementCcmSequenceNumber();
                            }
                        }
                    }
                    else
                    {
                        SendKeyFrameRequest("Video depacketizer needs keyframe.");
                    }
                }

                // Counts every completed frame, including those dropped below.
                _FramesReceived.Increment();

                // Still true when the frame was not a keyframe, because the request just sent
                // cleared KeyFrameReceived.
                if (DelayDepacketize)
                {
                    // - don't process this frame and keep requesting until we get a key frame
                    _FramesDropped.Increment();
                }
                else
                {
                    // - output processed buffer
                    frame.AddBuffer(new VideoBuffer(inputBuffer.Width, inputBuffer.Height, dataBuffer, OutputFormat));
                    // The new buffer keeps the input buffer's width and height, wraps the merged
                    // data and uses the output format.
                    RaiseFrame(frame);
                }
                // Runs after RaiseFrame returns in both branches, releasing this method's
                // reference to the pooled buffer.
                dataBuffer.Free();
            }
            else if (PendingFragments[PendingFragments.Count - 1].Last)
            {
                // intermediate fragments were lost
                foreach (var pendingFragment in PendingFragments)
                {
                    pendingFragment.Free();
                    pendingFragment.Destroy();
                }
                PendingFragments.Clear();
            }
        }

        /// <summary>
        /// The flag stops repeat requests until DoProcessFrame resets it. The request type follows
        /// the same rule as the decoder: FIR with the input's CCM sequence number only before any
        /// keyframe and when an input exists, otherwise PLI. KeyFrameReceived is cleared
        /// afterwards.
        /// </summary>
        protected void SendKeyFrameRequest(string reason)
        {
            if (!_SentKeyFrameRequestForCurrentFrame)
            {
                _SentKeyFrameRequestForCurrentFrame = true;
                var input = Input;
                if (KeyFrameEverReceived || input == null)
                {
                    if(_log.IsVerboseEnabled)
                    {
                        _log.Verbose(string.Format("Video decoder raising picture loss indication (PLI). {0}", reason));
                    }
                    RaiseControlFrame(new PliControlFrame());
                }
                else
                {
                    if (_log.IsVerboseEnabled)
                    {
                        _log.Verbose(string.Format("Video decoder raising full intra request (FIR). {0}", reason));
                    }
                    RaiseControlFrame(new FirControlFrame(input.GetCcmSequenceNumber()));
                }

                // Prevent additional picture loss indications until a keyframe is received.
                KeyFrameReceived = false;
            }
        }

        /// <summary>
        /// Shares the once-per-call flag, so after any request this does nothing until the next
        /// DoProcessFrame call.
        /// </summary>
        internal void ProcessKeyFrameRequest(string reason)
        {
            SendKeyFrameRequest(reason);
        }

        private AtomicLong _FramesReceived = new AtomicLong();

        public long FramesReceived { get { return _FramesReceived.Value; } }

        private AtomicLong _FramesDropped = new AtomicLong();

        public long FramesDropped { get { return _FramesDropped.Value; } }

        private AtomicLong _FramesCorrupted = new AtomicLong();

        public long FramesCorrupted { get { return _FramesCorrupted.Value; } }

        /// <summary>
        /// Base stats first, then the received, dropped and corrupted counters.
        /// </summary>
        protected override void DoProcessTrackStatsFromInput(MediaTrackStats trackStats)
        {
            base.DoProcessTrackStatsFromInput(trackStats);

            trackStats.FramesReceived = FramesReceived;
            trackStats.FramesDropped = FramesDropped;
            trackStats.FramesCorrupted = FramesCorrupted;
        }

        #endregion

        /// <summary>
        /// The fragment's First and Last flags and its Buffer drive the reassembly.
        /// </summary>
        protected abstract TFragment DoCreateFragment(RtpPacketHeader header, DataBuffer dataBuffer);

        /// <summary>
        /// Each fragment's pending-list reference is freed before it is destroyed, then the list is
        /// emptied.
        /// </summary>
        private void ClearPendingFragments()
        {
            foreach (var pendingFragment in PendingFragments)
            {
                pendingFragment.Free();
                pendingFragment.Destroy();
            }
            PendingFragments.Clear();
        }

        /// <summary>
        /// Releases both the pending references and LastFragment's reference, then resets the field
        /// so it is not freed again.
        /// </summary>
        protected override void DoDestroy()
        {
            ClearPendingFragments();
            LastFragment?.Free();
            LastFragment = default(TFragment);
        }
    }
}
