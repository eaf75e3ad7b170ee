/*
 * Base class for video encoders. It works out the bitrate limits, keeps encode statistics and
 * turns keyframe feedback into ForceKeyFrame. Codec limits come from OutputFormat. Configured
 * minimum, maximum and target values are stored as -1 until set and combined with those limits
 * through ConstraintUtility. The output limits use either the codec limits or the configured ones,
 * depending on StaticOutputBitrate, and fall back to the input limits when they come to -1. PLI,
 * FIR and LRR control frames aimed at this encoder's output SSRC set ForceKeyFrame before the
 * batch goes to the base class. ProcessFrame records the frame size; RaiseFrame counts frames and
 * measures the frame rate.
 */
using System.Linq;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A video encoder.
    /// </summary>
    public abstract class VideoEncoder : VideoPipe
    {
        /// <summary>
        /// Static, so every encoder writes through one logger.
        /// </summary>
        private static readonly ILog _log = Log.GetLogger(typeof(VideoEncoder));

        /// <summary>
        /// Set to true by DoProcessControlFrames when keyframe feedback arrives; while it is
        /// already true, further feedback is ignored.
        /// </summary>
        public abstract bool ForceKeyFrame { get; set; }

        /// <summary>
        /// 0 when there is no output format, otherwise the format's minimum.
        /// </summary>
        public virtual int MinCodecBitrate
        {
            get
            {
                var format = OutputFormat;
                if (format == null)
                {
                    return 0;
                }
                return format.MinBitrate;
            }
        }

        /// <summary>
        /// -1 when there is no output format, otherwise the format's maximum.
        /// </summary>
        public virtual int MaxCodecBitrate
        {
            get
            {
                var format = OutputFormat;
                if (format == null)
                {
                    return -1;
                }
                return format.MaxBitrate;
            }
        }

        /// <summary>
        /// When true, the output limits follow the codec limits and MinBitrate and MaxBitrate are
        /// ignored.
        /// </summary>
        public bool StaticOutputBitrate { get; set; }

        public override int MinOutputBitrate
        {
            get
            {
                // Ensure that min output bitrate always falls above min codec bitrate. Unless min codec bitrate is -1, 
                // in which case ensure that min output bitrate always falls above min input brtiate.

                var minOutputBitrate = (StaticOutputBitrate ? MinCodecBitrate : MinBitrate);
                // A -1 from either source falls back to MinInputBitrate.
                if (minOutputBitrate == -1)
                {
                    minOutputBitrate = MinInputBitrate;
                }
                return minOutputBitrate;
            }
            // Writes MinBitrate, which the getter reads only while StaticOutputBitrate is false.
            protected set
            {
                MinBitrate = value;
            }
        }
        
        /// <summary>
        /// -1 until MinBitrate is set.
        /// </summary>
        private int _MinBitrate = -1;

        /// <summary>
        /// The stored value is combined with the codec minimum through ConstraintUtility.Max each
        /// time it is read, so a read can return something other than what was set.
        /// </summary>
        public virtual int MinBitrate
        {
            get { return ConstraintUtility.Max(_MinBitrate, MinCodecBitrate); }
            set { _MinBitrate = value; }
        }

        public override int MaxOutputBitrate
        {
            get
            {
                // Ensure that max output bitrate always falls below max codec bitrate. Unless max codec bitrate is -1, 
                // in which case ensure max output bitrate always falls below max input bitrate.

                var maxOutputBitrate = (StaticOutputBitrate ? MaxCodecBitrate : MaxBitrate);
                // A -1 from either source falls back to MaxInputBitrate.
                if (maxOutputBitrate == -1)
                {
                    maxOutputBitrate = MaxInputBitrate;
                }
                return maxOutputBitrate;
            }
            // Writes MaxBitrate, which the getter reads only while StaticOutputBitrate is false.
            protected set
            {
                MaxBitrate = value;
            }
        }

        private int _MaxBitrate = -1;

        /// <summary>
        /// The stored value is combined with the codec maximum through ConstraintUtility.Min on
        /// every read.
        /// </summary>
        public virtual int MaxBitrate
        {
            get { return ConstraintUtility.Min(_MaxBitrate, MaxCodecBitrate); }
            set { _MaxBitrate = value; }
        }

        /// <summary>
        /// Reads and writes go through TargetBitrate.
        /// </summary>
        public override int TargetOutputBitrate
        {
            get
            {
                return TargetBitrate;
            }
            protected set
            {
                TargetBitrate = value;
            }
        }
        
        private int _TargetBitrate = -1;

        /// <summary>
        /// NOTE: The output bitrate should be redirected to the output bitrate, for both output bitrate implementations.
        /// </summary>
        public virtual int TargetBitrate
        {
            // Clamped against the current output limits on every read, so a change in the limits
            // affects the target without setting it again.
            get { return ConstraintUtility.ClampMin(_TargetBitrate, MinOutputBitrate, MaxOutputBitrate); }
            set { _TargetBitrate = value; }
        }

        private int _Bitrate = -1;

        public virtual int Bitrate
        {
            // Reads are clamped to the codec limits; the protected setter stores the raw value.
            get { return ConstraintUtility.ClampMin(_Bitrate, MinCodecBitrate, MaxCodecBitrate); }
            protected set
            {
                // Events fire only when the stored value changes; setting the same value again is
                // silent.
                if (_Bitrate != value)
                {
                    _Bitrate = value;

                    // Each handler is copied to a local before the null check, so an unsubscribe
                    // between the check and the call cannot leave a null delegate. The
                    // parameterless event fires first, then the one that passes the encoder.
                    var handler = OnBitrateChange;
                    if (handler != null)
                    {
                        handler();
                    }

                    var handlerWithCaller = OnBitrateChangeWithCaller;
                    if (handlerWithCaller != null)
                    {
                        handlerWithCaller(this);
                    }
                }
            }
        }

        /// <summary>
        /// Subclasses should be overriding if they need more logic for the setting of these values.
        /// </summary>
        protected override bool CanChangeBitrate
        {
            get
            {
                // A value in ForceCanChangeBitrate overrides the format check. Without one, the
                // bitrate can change only when an output format exists and is not fixed-bitrate.
                if (ForceCanChangeBitrate.HasValue)
                {
                    return ForceCanChangeBitrate.Value;
                }
                return (OutputFormat != null && !OutputFormat.IsFixedBitrate);
            }
        }

        /// <summary>
        /// Null means the output format decides.
        /// </summary>
        internal bool? ForceCanChangeBitrate { get; set; }

        public event Action0 OnBitrateChange;

        public event Action1<VideoEncoder> OnBitrateChangeWithCaller;

        public VideoEncoder(VideoFormat inputFormat, VideoFormat outputFormat)
            : this(inputFormat, outputFormat, null)
        { }

        public VideoEncoder(VideoFormat inputFormat, VideoFormat outputFormat, LogContext logContext)
            : base(inputFormat, outputFormat, logContext)
        { }

        /// <summary>
        /// Records the size of the frame's last buffer before the base class processes it, so
        /// FrameWidth and FrameHeight describe the encoder's input.
        /// </summary>
        public override bool ProcessFrame(VideoFrame frame)
        {
            FrameWidth = frame.LastBuffer.Width;
            FrameHeight = frame.LastBuffer.Height;
            return base.ProcessFrame(frame);
        }

        private readonly AtomicLong _FramesEncoded = new AtomicLong();

        private long _LastFrameRateUpdateTimestamp = -1;

        private long _LastFrameRateCount = 0;

        /// <summary>
        /// Same windowed rate as the decoder. Example: 60 frames over two seconds' worth of ticks
        /// gives 30. FrameRate stays 0 until the first full second has passed.
        /// </summary>
        protected override void RaiseFrame(VideoFrame frame)
        {
            _FramesEncoded.Increment();

            var timestamp = ManagedStopwatch.GetTimestamp();
            if (_LastFrameRateUpdateTimestamp == -1)
            {
                _LastFrameRateCount = 0;
                _LastFrameRateUpdateTimestamp = timestamp;
            }
            else
            {
                var timespan = timestamp - _LastFrameRateUpdateTimestamp;
                if (timespan >= Constants.TicksPerSecond)
                {
                    var entryFramesEncoded = FramesEncoded;
                    FrameRate = (entryFramesEncoded - _LastFrameRateCount) * Constants.TicksPerSecond / (double)timespan;
                    _LastFrameRateCount = entryFramesEncoded;
                    _LastFrameRateUpdateTimestamp = timestamp;
                }
            }

            base.RaiseFrame(frame);
        }

        protected override void DoProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            // Read once for the whole batch; -1 means feedback for any media source is accepted.
            var ssrc = OutputSynchronizationSource;

            foreach (var controlFrame in controlFrames)
            {
                // Only payload-specific feedback is considered; its message type then selects PLI,
                // FIR or LRR.
                if (controlFrame.PayloadType == PayloadSpecificControlFrame.RegisteredPayloadType)
                {
                    var payloadSpecificControlFrame = controlFrame as PayloadSpecificControlFrame;
                    if (payloadSpecificControlFrame != null)
                    {
                        // Each case sets ForceKeyFrame only when the frame targets this SSRC and
                        // no keyframe is already forced, so repeats in one batch are logged once.
                        if (payloadSpecificControlFrame.FeedbackMessageType == PliControlFrame.RegisteredFeedbackMessageType)
                        {
                            var pliControlFrame = controlFrame as PliControlFrame;
                            if (pliControlFrame != null &&
                                (ssrc == -1 || pliControlFrame.MediaSourceSynchronizationSource == ssrc) && 
                                !ForceKeyFrame)
                            {
                                _log.Debug(string.Format("Processing picture loss indication (PLI) for {0} (SSRC {1}).", Label, ssrc));
                                ForceKeyFrame = true;
                            }
                        }
                        else if (payloadSpecificControlFrame.FeedbackMessageType == FirControlFrame.RegisteredFeedbackMessageType)
                        {
                            var firControlFrame = controlFrame as FirControlFrame;
                            if (firControlFrame != null &&
                                (ssrc == -1 || firControlFrame.MediaSourceSynchronizationSource == ssrc) && 
                                !ForceKeyFrame)
                            {
                                _log.Debug(string.Format("Processing full intra request (FIR) for {0} (SSRC {1}).", Label, ssrc));
                                ForceKeyFrame = true;
                            }
                        }
                        else if (payloadSpecificControlFrame.FeedbackMessageType == LrrControlFrame.RegisteredFeedbackMessageType)
                        {
                            var lrrControlFrame = controlFrame as LrrControlFrame;
                            if (lrrControlFrame != null)
                            {
                                if (ssrc == -1 || lrrControlFrame.MediaSourceSynchronizationSource == ssrc)
                                {
                                    if (!ForceKeyFrame)
                                    {
                                        _log.Debug(string.Format("Processing layer refresh request (LRR) for {0} (SSRC {1}).", Label, ssrc));
                                        ForceKeyFrame = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Every control frame, handled or not, still goes to the base class.
            base.DoProcessControlFrames(controlFrames);
        }

        public int FrameWidth { get; private set; }

        public int FrameHeight { get; private set; }

        public double FrameRate { get; private set; }

        public long FramesEncoded { get { return _FramesEncoded.Value; } }

        /// <summary>
        /// Writes the bitrate limits, the current bitrate, the frame size, the frame rate and the
        /// encoded count after the base output stats.
        /// </summary>
        protected override void DoProcessTrackStatsFromOutput(MediaTrackStats trackStats)
        {
            base.DoProcessTrackStatsFromOutput(trackStats);

            trackStats.MinBitrate = MinBitrate;
            trackStats.MaxBitrate = MaxBitrate;
            trackStats.Bitrate = Bitrate;
            trackStats.FrameWidth = FrameWidth;
            trackStats.FrameHeight = FrameHeight;
            trackStats.FrameRate = FrameRate;
            trackStats.FramesEncoded = FramesEncoded;
        }
    }
}
