using System;
using static VALMEBEX.BelneLio.Constants;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Base for audio sources. PCM frames are cut into chunks of FrameDuration milliseconds before
    /// they are raised. Non-PCM frames are raised as they are. Missing timestamps are filled in,
    /// and Volume is applied on the way out.
    /// </summary>
    public abstract class AudioSource : MediaSource<IAudioOutput, IAudioInput, IAudioInputCollection, AudioSource, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>, IAudioOutput
    {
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
                // Clamped to [0, 1]. For example, 1.5 becomes 1 and -0.2 becomes 0.
                _Volume = MathAssistant.Min(MathAssistant.Max(value, 0), 1);
            }
        }
        double _Volume = 1;

        /// <summary>
        /// Gets the configuration for this source.
        /// </summary>
        /// <returns>The configuration for this source.</returns>
        public AudioConfig Config
        {
            get
            {
                var outputFormat = OutputFormat;
                // Null until an output format is set.
                return outputFormat == null ? null : outputFormat.Config;
            }
        }

        public AudioSource(AudioFormat outputFormat) : this(outputFormat, DefaultMillisecondsPerAudioFrame)
        {
        }

        SoundReframerContext _ReframerContext;

        /// <summary>
        /// -1 means no base yet. Both values stay -1 until the first frame that needs a timestamp
        /// derived.
        /// </summary>
        long _BaseTimestamp = -1;
        long _BaseSystemTimestamp = -1;

        public AudioSource(AudioFormat outputFormat, int frameDuration) : base(outputFormat)
        {
            // validation

            if (frameDuration <= 0)
            {
                // Zero or negative durations fall back to the default rather than failing.
                frameDuration = DefaultMillisecondsPerAudioFrame;
            }

            // outputFormat must not be null; its Config is read here.
            _ReframerContext = new SoundReframerContext(frameDuration, outputFormat.Config);
            // Unsubscribed in DoDestroy so the reframer stops calling into a destroyed source.
            _ReframerContext.OnFrame += DoRaiseFrame;
        }

        protected override void DoDestroy()
        {
            _ReframerContext.OnFrame -= DoRaiseFrame;
            base.DoDestroy();
        }

        /// <summary>
        /// Gets or sets a value indicating whether the timestamp reset should be disabled. The source will still chunk PCM audio to exact frame durations. 
        /// Setting DisableTimestampReset to true will allow the preservation of the original timestamps of audio sources buffers (set manually or automatically). 
        /// The timestamps of the ChunkedFrames may not be accurate unless ForceTimestampReset or TimestampResetInterval is set.
        /// </summary>
        /// <value><c>true</c> if should disable timestamp reset; otherwise, <c>false</c>.</value>
        public bool DisableTimestampReset
        {
            get
            {
                return _ReframerContext.DisableTimestampReset;
            }
            set
            {
                _ReframerContext.DisableTimestampReset = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the timestamp reset should be forced. The source will chunk PCM audio to exact frame durations, and set the original timestamps of audio sources buffers (set manually or automatically). 
        /// The timestamps of the frames will be set in increments (i.e. not derived from the buffer timestamps), and will be continuously incremented until a major inconsistency or default time (1 minute) is reached.
        /// </summary>
        /// <value><c>true</c> if should force timestamp reset; otherwise, <c>false</c>.</value>
        public bool ForceTimestampReset
        {
            get
            {
                return _ReframerContext.ForceTimestampReset;
            }
            set
            {
                _ReframerContext.ForceTimestampReset = value;
            }
        }

        /// <summary>
        /// Gets or sets the timestamp reset interval in milliseconds.
        /// </summary>
        /// <value>The timestamp reset interval in milliseconds.</value>
        public int TimestampResetInterval
        {
            get
            {
                return _ReframerContext.TimestampResetInterval;
            }
            set
            {
                _ReframerContext.TimestampResetInterval = value;
            }
        }

        /// <summary>
        /// Gets the (output) frame duration.
        /// </summary>
        /// <value>The (output) frame duration.</value>
        public int FrameDuration
        {
            get
            {
                return _ReframerContext.FrameDuration;
            }
        }        

        /// <summary>
        /// Calculates duration based on provided data length (in bytes).
        /// </summary>
        /// <returns>The duration.</returns>
        /// <param name="dataLength">Data length.</param>
        public int CalculateDuration(int dataLength)
        {
            // Needs a non-null OutputFormat.
            return SoundUtility.CalculateDuration(dataLength, OutputFormat.Config);
        }

        /// <summary>
        /// Calculates duration (float) based on provided data length (in bytes).
        /// </summary>
        /// <returns>The duration.</returns>
        /// <param name="dataLength">Data length.</param>
        public int CalculateDurationFloat(int dataLength)
        {
            return SoundUtility.CalculateDurationFloat(dataLength, OutputFormat.Config);
        }
        /// <summary>
        /// Calculates duration based on provided data length (in bytes).
        /// </summary>
        /// <returns>The duration.</returns>
        /// <param name="dataLength">Data length.</param>
        /// <param name="config">Config.</param>
        [Obsolete("Use SoundUtility.CalculateDuration instead.")]
        public static int CalculateDuration(int dataLength, AudioConfig config)
        {
            return SoundUtility.CalculateDuration(dataLength, config);
        }
        /// <summary>
        /// Calculates duration based on provided data length (in bytes).
        /// </summary>
        /// <returns>The duration.</returns>
        /// <param name="dataLength">Data length.</param>
        /// <param name="clockRate">Clock rate.</param>
        /// <param name="channelCount">Channel count.</param>
        [Obsolete("Use SoundUtility.CalculateDuration instead.")]
        public static int CalculateDuration(int dataLength, int clockRate, int channelCount)
        {
            return SoundUtility.CalculateDuration(dataLength, clockRate, channelCount);
        }

        /// <summary>
        /// Calculates duration (float) based on provided data length (in bytes).
        /// </summary>
        /// <returns>The duration (float).</returns>
        /// <param name="dataLength">Data length.</param>
        /// <param name="clockRate">Clock rate.</param>
        /// <param name="channelCount">Channel count.</param>
        [Obsolete("Use SoundUtility.CalculateDurationFloat instead.")]
        public static int CalculateDurationFloat(int dataLength, int clockRate, int channelCount)
        {
            return SoundUtility.CalculateDurationFloat(dataLength, clockRate, channelCount);
        }

        protected override IAudioInputCollection CreateInputCollection(IAudioOutput output)
        {
            return new IAudioInputCollection(output);
        }

        internal bool DisableAutoTimestamp
        {
            get;
            set;
        }

        protected override void RaiseFrame(AudioFrame frame)
        {
            // Set internally to turn off both timestamp derivations.
            if (!DisableAutoTimestamp)
            {
                // With neither timestamp set, the frame is stamped with the current stopwatch
                // time. The two calls below can then derive the media timestamp from it.
                if (frame.Timestamp == -1 && frame.SystemTimestamp == -1)
                {
                    frame.SystemTimestamp = ManagedStopwatch.GetTimestamp(); // raised without timestamps: captured now
                }
                // Order matters. A frame that has only a media timestamp gets a system timestamp
                // here. A frame that has only a system timestamp gets a media timestamp on the
                // next line. Each call does nothing when its own field is already set.
                TrySetSystemTimestamp(frame); // set a timestamp on the frame, if possible, should not be interfered with by chunking
                TrySetTimestamp(frame);
            }

            var buffer = frame.LastBuffer;
            if(buffer.Format.Name != AudioFormat.PcmName)
            {
                buffer = null; // not PCM
            }

            if (buffer == null)
            {
                // Encoded frames skip the reframer, so nothing else will give them a timestamp.
                // This throws mainly when DisableAutoTimestamp is set and the caller supplied
                // none.
                if (frame.Timestamp == -1)
                {
                    throw new Exception("Encoded audio requires a timestamp to be specified.");
                }
                DoRaiseFrame(frame);
                return;
            }

            // The reframer may emit zero or more fixed-duration frames. They arrive through
            // OnFrame in DoRaiseFrame, not back through RaiseFrame, so timestamps are not derived
            // twice.
            _ReframerContext.ProcessFrame(frame, buffer);
        }

        /// <summary>
        /// Tries to set a frame's system timestamp, may produce an inaccurate result.
        /// </summary>
        /// <returns><c>true</c>, if system timestamp was set, <c>false</c> otherwise.</returns>
        /// <param name="frame">Frame.</param>
        protected bool TrySetSystemTimestamp(AudioFrame frame)
        {
            if (frame.Timestamp != -1
                && frame.SystemTimestamp == -1)
            {
                // The base pair is shared with TrySetTimestamp. Whichever method first needs it
                // anchors it once, and later frames are computed relative to it.
                if (_BaseSystemTimestamp == -1) // need to generate a base timestamp
                {
                    _BaseSystemTimestamp = ManagedStopwatch.GetTimestamp();
                    _BaseTimestamp = frame.Timestamp;
                }
                frame.SystemTimestamp = MediaFrame<AudioBuffer, AudioBufferCollection, AudioFormat, AudioFrame>.CalculateSystemTimestamp(_BaseSystemTimestamp, frame.Timestamp, OutputFormat.ClockRate, _BaseTimestamp);
            }
            // Also true when the frame already carried a system timestamp.
            return frame.SystemTimestamp >= 0;
        }

        /// <summary>
        /// Tries to set a frame's timestamp using the system timestamp, may produce an inaccurate result.
        /// </summary>
        /// <returns><c>true</c>, if timestamp was set, <c>false</c> otherwise.</returns>
        /// <param name="frame">Frame.</param>
        protected bool TrySetTimestamp(AudioFrame frame)
        {
            if (frame.SystemTimestamp != -1
                && frame.Timestamp == -1)
            {
                // The first system timestamp seen becomes the base, so later media timestamps
                // count from that moment at the output clock rate.
                if (_BaseSystemTimestamp == -1)
                {
                    _BaseSystemTimestamp = frame.SystemTimestamp;
                }
                frame.Timestamp = MediaFrame<AudioBuffer, AudioBufferCollection, AudioFormat, AudioFrame>.CalculateTimestamp(_BaseSystemTimestamp, frame.SystemTimestamp, OutputFormat.ClockRate);
            }
            // Also true when the frame already carried a media timestamp.
            return frame.Timestamp >= 0;
        }

        private void DoRaiseFrame(AudioFrame frame)
        {
            // Gain applies only to PCM output; encoded frames pass through unchanged.
            if (OutputFormat.IsPcm)
            {
                var buffer = frame.GetBuffer(AudioFormat.PcmName);
                if (buffer != null)
                {
                    // Unity gain, the default, skips the gain pass.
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
