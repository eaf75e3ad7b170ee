namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Audio frame whose duration in milliseconds is either given or derived from its PCM buffer.
    /// </summary>
    public class AudioFrame : MediaFrame<AudioBuffer, AudioBufferCollection, AudioFormat, AudioFrame>
    {
        int _Duration;

        /// <summary>
        /// Gets or sets the duration.
        /// </summary>
        /// <value>The duration.</value>
        public int Duration
        {
            get
            {
                // -1 means compute on demand. The result is cached once a PCM buffer exists;
                // without one, -1 is returned and a later read tries again.
                if (_Duration == -1)
                {
                    var buffer = GetBuffer(AudioFormat.PcmName);
                    if (buffer != null)
                    {
                        _Duration = SoundUtility.CalculateDuration(buffer.DataBuffer.Length, buffer.Format.Config);
                    }
                }
                return _Duration;
            }
            set
            {
                _Duration = value;
            }
        }

        public AudioFrame(int duration)
        {
            Duration = duration; // -1 indicates automatic calculation from the PCM buffer.
        }

        public AudioFrame(int duration, AudioBuffer buffer) : base(buffer)
        {
            Duration = duration; // -1 indicates automatic calculation from the PCM buffer.
        }

        public AudioFrame(int duration, AudioBuffer[] buffers) : base(buffers)
        {
            Duration = duration; // -1 indicates automatic calculation from the PCM buffer.
        }

        public override AudioFrame Clone()
        {
            AudioFrame clone = base.Clone();

            // Reads the property, so a pending -1 is resolved before it is copied.
            clone.Duration = this.Duration;

            return clone;
        }

        public override AudioFrame CreateInstance()
        {
            // -1 so that the duration is derived from the PCM buffer on first read.
            return new AudioFrame(-1);
        }

        protected override AudioBufferCollection CreateMediaBufferCollection()
        {
            return new AudioBufferCollection();
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return "Audio Frame (" + Duration.ToString() + "ms)";
        }

        /// <summary>
        /// Calculates the timestamp duration (delta) for the specified duration.
        /// </summary>
        /// <param name="duration">The duration.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <returns>The timestamp duration.</returns>
        public static int CalculateTimestampDelta(int duration, int clockRate)
        {
            // Multiplying first keeps precision under integer division, e.g. 20 ms at 48000 Hz
            // gives 960. Large products overflow int.
            return clockRate * duration / Constants.MillisecondsPerSecond;
        }

        /// <summary>
        /// Generates a new PCM audio frame.
        /// </summary>
        public static AudioFrame GeneratePcmFrame(int duration, AudioConfig config)
        {
            return new AudioFrame(duration, new AudioBuffer(DataBuffer.Allocate(SoundUtility.CalculateDataLength(duration, config), true), new Pcm.Format(config)));
        }
    }
}
