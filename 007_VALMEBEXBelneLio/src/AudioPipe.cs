/*
 * Audio version of the generic media pipe. ProcessFrame sets the input format from the incoming
 * frame and applies Gain to its PCM buffer before the base processes it. RaiseFrame applies Volume
 * to the PCM buffer of each outgoing frame before the base raises it. Config reports the output
 * side of the pipe.
 */
namespace VALMEBEX.BelneLio
{
    public abstract class AudioPipe : MediaPipe<IAudioOutput, IAudioOutputCollection, IAudioInput, IAudioInputCollection, AudioPipe, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>, IAudioInput, IAudioOutput
    {
        /// <summary>
        /// Gets or sets the gain.
        /// </summary>
        /// <value>The gain.</value>
        public double Gain
        {
            get {
                return _Gain;
            }
            set
            {
                // Only negative values are clamped, so -0.5 becomes 0. There is no upper limit, so
                // 3 stays 3.
                _Gain = MathAssistant.Max(value, 0);
            }
        }
        double _Gain = 1;

        /// <summary>
        /// Gets or sets the volume.
        /// </summary>
        /// <value>The volume.</value>
        public double Volume
        {
            get
            {
                return _Volume;
            }
            set
            {
                // The value is clamped to the range 0 to 1, so 1.5 becomes 1 and -1 becomes 0.
                _Volume = MathAssistant.Min(MathAssistant.Max(value, 0), 1);
            }
        }
        double _Volume = 1;

        /// <summary>
        /// Gets the configuration for this pipe.
        /// </summary>
        /// <value>The configuration for this pipe.</value>
        public AudioConfig Config
        {
            get
            {
                return OutputConfig;
            }
        }

        /// <summary>
        /// Gets the configuration for the InputFormat.
        /// </summary>
        /// <returns>The input configuration.</returns>
        public AudioConfig InputConfig
        {
            get
            {
                var inputFormat = InputFormat;
                // Returns null while no input format is known.
                return inputFormat == null ? null : inputFormat.Config;
            }
        }

        /// <summary>
        /// Gets the configuration for the OutputFormat.
        /// </summary>
        /// <returns>The output configuration.</returns>
        public AudioConfig OutputConfig
        {
            get
            {
                var outputFormat = OutputFormat;
                return outputFormat == null ? null : outputFormat.Config;
            }
        }

        /// <summary>
        /// The input format starts out null in this form of the constructor.
        /// </summary>
        public AudioPipe(AudioFormat outputFormat) : base(null, outputFormat)
        {
        }

        public AudioPipe(AudioFormat inputFormat, AudioFormat outputFormat) : base(inputFormat, outputFormat)
        {
        }

        protected override AudioFrame CreateFrame(AudioBuffer buffer)
        {
            // A duration of -1 makes AudioFrame work out its duration later from its PCM buffer.
            return new AudioFrame(-1, buffer);
        }

        protected override IAudioOutputCollection CreateOutputCollection(IAudioInput input)
        {
            return new IAudioOutputCollection(input);
        }

        protected override IAudioInputCollection CreateInputCollection(IAudioOutput output)
        {
            return new IAudioInputCollection(output);
        }

        public override bool ProcessFrame(AudioFrame frame)
        {
            // This has to run before InputFormat is read on the next line.
            TrySetInputFormat(frame);

            if (InputFormat.IsPcm)
            {
                var buffer = frame.GetBuffer(AudioFormat.PcmName);
                if (buffer != null)
                {
                    // Gain is applied only when the input is PCM and the frame has a PCM buffer,
                    // and the call is skipped when Gain is exactly 1.
                    if (Gain != 1) // value passed in from user input
                    {
                        buffer.ApplyGain(Gain);
                    }
                }
            }

            return base.ProcessFrame(frame);
        }

        protected override void RaiseFrame(AudioFrame frame)
        {
            if (OutputFormat.IsPcm)
            {
                var buffer = frame.GetBuffer(AudioFormat.PcmName);
                if (buffer != null)
                {
                    // The same rules apply on the way out: Volume is applied only to a PCM buffer
                    // of a PCM output, and only when Volume is not 1.
                    if (Volume != 1) // value passed in from user input
                    {
                        buffer.ApplyGain(Volume);
                    }
                }
            }

            base.RaiseFrame(frame);
        } 
    }
}
