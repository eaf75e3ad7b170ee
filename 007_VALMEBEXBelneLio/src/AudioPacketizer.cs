/*
 * Base for pipes that packetize audio. The input format is cloned as not packetized and keeps its
 * byte order; the output format is cloned as packetized with LittleEndian false. Every frame that
 * enters ProcessFrame is counted, and the count is reported as FramesSent in the output track
 * stats.
 */
namespace VALMEBEX.BelneLio
{
    public abstract class AudioPacketizer : AudioPipe
    {
        protected override bool AllowDiagnosticTimer
        {
            get
            {
                return false;
            }
        }

        protected override bool CanPauseBitrate
        {
            get
            {
                return true;
            }
        }

        #region Utility

        private static AudioFormat CloneFormat(AudioFormat format, bool isPacketized, bool littleEndian)
        {
            // Works on a clone, so the format the caller passed in is left unchanged.
            var clonedFormat = format.Clone();
            clonedFormat.IsPacketized = isPacketized;
            clonedFormat.LittleEndian = littleEndian;
            return clonedFormat;
        }

        private static AudioFormat PrepareInputFormat(AudioFormat format)
        {
            return format == null ? null : AudioPacketizer.CloneFormat(format, false, format.LittleEndian);
        }

        private static AudioFormat PrepareOutputFormat(AudioFormat format)
        {
            // The output clone always has LittleEndian cleared, whatever the source format had.
            return format == null ? null : AudioPacketizer.CloneFormat(format, true, false);
        }

        #endregion

        #region Stats

        AtomicLong _FramesSent = new AtomicLong();

        #endregion

        public AudioPacketizer(AudioFormat format) : base(PrepareInputFormat(format), PrepareOutputFormat(format))
        {
        }

        public AudioPacketizer(AudioFormat inputFormat, AudioFormat outputFormat) : base(PrepareInputFormat(inputFormat), PrepareOutputFormat(outputFormat))
        {
        }

        public AudioPacketizer(IAudioOutput input) : base(PrepareInputFormat(input.OutputFormat), PrepareOutputFormat(input.OutputFormat))
        {
            AddInput(input);
        }

        public override bool ProcessFrame(AudioFrame frame)
        {
            // The count goes up before the base runs, so it includes frames whatever the base
            // returns.
            _FramesSent.Increment();

            return base.ProcessFrame(frame);
        }

        #region Stats

        public long FramesSent
        {
            get
            {
                return _FramesSent.Value;
            }
        }

        #endregion

        protected override void DoProcessTrackStatsFromOutput(MediaTrackStats trackStats)
        {
            // The base fills the stats first, then FramesSent is set from this pipe's own counter.
            base.DoProcessTrackStatsFromOutput(trackStats);

            trackStats.FramesSent = FramesSent;
        }
    }
}
