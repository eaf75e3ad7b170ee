namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Represents a video packetizer.
    /// </summary>
    public abstract class VideoPacketizer : VideoPipe {
        /// <summary>
        /// Clones before setting IsPacketized so that the caller's format object is never changed.
        /// </summary>
        private static VideoFormat CloneFormat(VideoFormat format, bool isPacketized) {
            var clonedFormat = format.Clone();
            clonedFormat.IsPacketized = isPacketized;
            return clonedFormat;
        }

        /// <summary>
        /// The input side is always marked unpacketized and the output side packetized. A null
        /// format passes through as null.
        /// </summary>
        private static VideoFormat PrepareInputFormat(VideoFormat format) {
            if (format != null) {
                return CloneFormat(format, false);
            } else {
                return null;
            }
        }

        private static VideoFormat PrepareOutputFormat(VideoFormat format) {
            if (format != null) {
                return CloneFormat(format, true);
            } else {
                return null;
            }
        }

        private AtomicLong _FramesSent = new AtomicLong();

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoPacketizer" /> class.
        /// </summary>
        /// <param name="format">The video format.</param>
        public VideoPacketizer(VideoFormat format)
            : base(PrepareInputFormat(format), PrepareOutputFormat(format)) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoPacketizer" /> class.
        /// </summary>
        /// <param name="inputFormat">The input format.</param>
        /// <param name="outputFormat">The output format.</param>
        public VideoPacketizer(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(PrepareInputFormat(inputFormat), PrepareOutputFormat(outputFormat)) {
        }

        /// <summary>
        /// Creates an instance.
        /// </summary>
        /// <param name="input">The input.</param>
        public VideoPacketizer(IVideoOutput input)
            : base(PrepareInputFormat(input.OutputFormat), PrepareOutputFormat(input.OutputFormat)) {
            // Formats are taken from input.OutputFormat before this line, so input must be
            // non-null. The input is attached only after the base pipe is constructed.
            AddInput(input);
        }

        protected override bool AllowDiagnosticTimer {
            get {
                // The diagnostic timer is turned off for all packetizers.
                return false;
            }
        }

        /// <summary>
        /// Processes a video frame.
        /// </summary>
        public override bool ProcessFrame(VideoFrame frame) {
            // Counted before the base call, so frames the base rejects are still included in
            // FramesSent.
            _FramesSent.Increment();
            return base.ProcessFrame(frame);
        }

        protected override bool CanPauseBitrate {
            get {
                return true;
            }
        }

        public long FramesSent {
            get {
                return _FramesSent.Value;
            }
        }

        protected override void DoProcessTrackStatsFromOutput(MediaTrackStats trackStats) {
            base.DoProcessTrackStatsFromOutput(trackStats);

            // Set after the base call, so this count is the value left in trackStats.
            trackStats.FramesSent = FramesSent;
        }
    }
}
