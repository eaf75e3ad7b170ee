/*
 * End point for audio. Each incoming frame that has a PCM buffer has Gain applied to that buffer
 * before the generic sink handles it. Config comes from the input format, because a sink has no
 * output.
 */
namespace VALMEBEX.BelneLio
{
    public abstract class AudioSink : MediaSink<IAudioOutput, IAudioOutputCollection, IAudioInput, AudioSink, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>, IAudioInput
    {
        /// <summary>
        /// Gets or sets the sink gain.
        /// </summary>
        /// <value>The sink gain.</value>
        public double Gain
        {
            get
            {
                return _Gain;
            }
            set
            {
                // Negative values become 0, so -2 becomes 0; there is no upper limit.
                _Gain = MathAssistant.Max(value, 0);
            }
        }
        double _Gain = 1;

        /// <summary>
        /// Gets the configuration for this sink.
        /// </summary>
        /// <returns>The configuration for this sink.</returns>
        public AudioConfig Config
        {
            get
            {
                var inputFormat = InputFormat;
                // Returns null until an input format has been set.
                return inputFormat == null ? null : inputFormat.Config;
            }
        }

        public AudioSink() : base()
        {
        }

        public AudioSink(AudioFormat inputFormat) : base(inputFormat)
        {
        }

        protected override IAudioOutputCollection CreateOutputCollection(IAudioInput input)
        {
            return new IAudioOutputCollection(input);
        }

        public override bool ProcessFrame(AudioFrame frame)
        {
            // This must run before InputFormat.IsPcm is read on the next line.
            TrySetInputFormat(frame);

            if (InputFormat.IsPcm)
            {
                var buffer = frame.GetBuffer(AudioFormat.PcmName);
                if (buffer != null)
                {
                    // Gain is skipped when it is exactly 1, so frames then reach the base
                    // unchanged.
                    if (Gain != 1) // value passed in from user input
                    {
                        buffer.ApplyGain(Gain);
                    }
                }
            }

            return base.ProcessFrame(frame);
        }
    }
}
