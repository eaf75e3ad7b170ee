using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Mixes 16-bit PCM from any number of inputs, keeping one queue per synchronization source. It
    /// produces one output stream paced by its own thread, with automatic gain that keeps the mix
    /// from clipping.
    /// </summary>
    public class AudioMixer : AudioPipe
    {
        public override string Label 
        {
            get
            {
                return "Audio Mixer";
            }
        }

        protected override bool AllowInputRateTimer
        {
            get
            {
                // we don't want to output stats on input frames.
                return false;
            }
        }

        protected override bool AllowDurationTimer
        {
            get
            {
                return false;
            }
        }

        protected override bool IsMixer
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the (output) frame duration.
        /// </summary>
        /// <value>The (output) frame duration.</value>
        public int FrameDuration { get; private set; }

        /// <summary>
        /// Gets the buffer latency.
        /// </summary>
        /// <value>The buffer latency.</value>
        public int Latency { get; private set; }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="config">The audio config (must match your inputs and outputs).</param>
        public AudioMixer(AudioConfig config) : this(config, 0)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="format">The audio format (must match your inputs and outputs).</param>
        public AudioMixer(AudioFormat format) : this(format, 0)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="input">The audio input.</param>
        public AudioMixer(IAudioOutput input) : this(input, 0)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="inputs">The audio inputs.</param>
        public AudioMixer(IAudioOutput[] inputs) : this(inputs, 0)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="config">The audio config (must match your inputs and outputs).</param>
        /// <param name="latency">The buffer latency. 0 = default (100 ms).</param>
        public AudioMixer(AudioConfig config, int latency) : this(config, latency, 0)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="format">The audio format (must match your inputs and outputs).</param>
        /// <param name="latency">The buffer latency. 0 = default (100 ms).</param>
        public AudioMixer(AudioFormat format, int latency) : this(format, latency, 0)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="input">The audio input.</param>
        /// <param name="latency">The buffer latency. 0 = default (100 ms).</param>
        public AudioMixer(IAudioOutput input, int latency) : this(input, latency, 0)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="inputs">The audio inputs.</param>
        /// <param name="latency">The buffer latency. 0 = default (100 ms).</param>
        public AudioMixer(IAudioOutput[] inputs, int latency) : this(inputs, latency, 0)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="config">The audio config (must match your inputs and outputs).</param>
        /// <param name="latency">The buffer latency. 0 = default (100 ms).</param>
        /// <param name="frameDuration">The frame duration in milliseconds. 0 = default (10 ms).</param>
        public AudioMixer(AudioConfig config, int latency, int frameDuration) : this(new Pcm.Format(config), latency, frameDuration)
        {
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="format">The audio format (must match your inputs and outputs).</param>
        /// <param name="latency">The buffer latency. 0 = default (100 ms).</param>
        /// <param name="frameDuration">The frame duration in milliseconds. 0 = default (10 ms).</param>
        public AudioMixer(AudioFormat format, int latency, int frameDuration) : base(format.Clone(), format.Clone())
        {
            // apply a random SSRC to the output format
            byte[] buffer = new byte[4];
            // The mixed output gets its own random synchronization source.
            LockedRandomizer.NextBytes(buffer);
            OutputSynchronizationSource = Binary.FromBytes32(buffer, 0, false);

            // Only PCM can be summed sample by sample.
            if (!format.IsPcm)
            {
                throw new Exception("Cannot mix non-PCM audio.");
            }

            if (frameDuration <= 0)
            {
                frameDuration = Constants.DefaultMillisecondsPerAudioFrame;
            }

            if (latency <= 0)
            {
                latency = AudioMixer.DefaultLatency;
            }

            this.FrameDuration = frameDuration;
            this.Latency = latency;

            // Counts samples across all channels. At 48000 Hz stereo with 10 ms frames, that is
            // 48000*2*10/1000 = 960 samples, or 1920 bytes per frame.
            _SamplesPerFrame = this.Config.ClockRate * this.Config.ChannelCount * this.FrameDuration / 1000;
            _BytesPerFrame = _SamplesPerFrame * AudioMixer.ShortLength;

            _locker = new object();

            // thread can be created outside the loop, as long as loop is re-enterable
            _ThreadActive = true;
            // Runs until DoDestroy clears _ThreadActive.
            _Thread = new ManagedThread(Loop);
            _Thread.Start();
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="input">The audio input.</param>
        /// <param name="latency">The buffer latency. 0 = default (100 ms).</param>
        /// <param name="frameDuration">The frame duration in milliseconds. 0 = default (10 ms).</param>
        public AudioMixer(IAudioOutput input, int latency, int frameDuration) : this(input.OutputFormat, latency, frameDuration)
        {
            AddInput(input);
        }

        /// <summary>
        /// Creates an audio mixer.
        /// </summary>
        /// <param name="inputs">The audio inputs.</param>
        /// <param name="latency">The buffer latency. 0 = default (100 ms).</param>
        /// <param name="frameDuration">The frame duration in milliseconds. 0 = default (10 ms).</param>
        public AudioMixer(IAudioOutput[] inputs, int latency, int frameDuration) : this(inputs[0].OutputFormat, latency, frameDuration)
        {
            AddInputs(inputs);
        }

        #region MediaBufferPipe Implementation

        readonly ManagedConcurrentDictionary<long, ManagedConcurrentQueue<AudioBuffer>> _BufferQueues = new ManagedConcurrentDictionary<long, ManagedConcurrentQueue<AudioBuffer>>();

        protected override void DoDestroy()
        {
            _ThreadActive = false;
        }

        /// <summary>
        /// The mixer uses a queue to hold on to previous buffers in the event input frames does not consistently arrive on time.
        /// This allows the mixer to "reset" input timing so it doesn't have to drop and sync up It can instead process what is already in the queues.
        /// The number of items that it keeps in the queue is determined by this property.
        /// </summary>
        int BufferQueueLength
        {
            // At 100 ms latency with 10 ms frames, 10 frames are held per source. At 100 ms with
            // 30 ms frames, the count rounds up to 4.
            get
            {
                // the higher the latency the more frames in the queue we need to hold on to.
                return (int)MathAssistant.Ceil(Latency/(double)FrameDuration);
            }
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            ManagedConcurrentQueue<AudioBuffer> bq = null;

            // The lookup takes no lock. The lock only guards adding a new source queue against the
            // mixer thread's enumeration of the queues.
            if (!_BufferQueues.TryGetValue(frame.SynchronizationSource, out bq))
            {
                // intentionally create standalone instance (that may not eventually be added to BufferQueues).
                bq = new ManagedConcurrentQueue<AudioBuffer>();

                // intentionally lock BufferQueues
                lock (_locker)
                {
                    bq = _BufferQueues.AddOrUpdate(frame.SynchronizationSource, bq);
                }
            }
            // Keep holds the buffer until it is freed, either when trimmed here or after mixing.
            bq.Enqueue(inputBuffer.Keep());

            // the higher the latency the more frames in the queue we need to hold on to.
            while (bq.Count > BufferQueueLength)
            {
                AudioBuffer ab = null;
                // The oldest buffers are dropped and freed. This keeps a source that sends faster
                // than the mixer consumes within the latency window.
                if(bq.TryDequeue(out ab))
                {
                    ab.Free();
                }
            }
        }

        #endregion

        #region Timer Thread Support

        private ManagedThread _Thread;
        private volatile bool _ThreadActive;

        private const float OUTPUT_CLIP = 1f;

        private const float OUTPUT_PEAK_MAX = 0.25f;
        private const float OUTPUT_PEAK_MIN = 0.01f;

        private const float OUTPUT_VOLUME_MIN = 0.1f;
        private const float OUTPUT_VOLUME_MAX = 1f;
        private const float OUTPUT_VOLUME_DEFAULT = 1f;

        float OutputFloatVolume = 1f;
        static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(AudioMixer));
        static ILog _log = Log.GetLogger(typeof(AudioMixer));
        /// <summary>
        /// A peak below this counts as silence and resets the volume to the default.
        /// </summary>
        const float EpsilonZero = 0.000000000000000000001f;
        const int ShortLength = 2;

        readonly int _SamplesPerFrame;
        readonly int _BytesPerFrame;
        readonly object _locker;

        const int DefaultLatency = 100;

        void Loop(ManagedThread thread)
        {
            // throbbing configuration
            float VOLUME_INCREASE_FACTOR = 0.9f;
            int VOLUME_INCREASE_INTERVAL_IN_SECONDS = 7;
            int VOLUME_DECREASE_INTERVAL_IN_SECONDS = 3;

            // Output frames per second, e.g. 100 at 10 ms.
            float PER_SECOND = Constants.MillisecondsPerSecond / FrameDuration;
            // At 10 ms frames, the increase step is 0.9/(7*100) ≈ 0.0013 per frame, so a rise of
            // 0.9 takes 7 s. The decrease step is 0.9/(3*100) = 0.003, so the same fall takes 3 s.
            float VOLUME_INCREASE_AMOUNT = VOLUME_INCREASE_FACTOR / (VOLUME_INCREASE_INTERVAL_IN_SECONDS * PER_SECOND);
            float VOLUME_DECREASE_AMOUNT = VOLUME_INCREASE_FACTOR / (VOLUME_DECREASE_INTERVAL_IN_SECONDS * PER_SECOND);

            var mixFloats = new float[_SamplesPerFrame];
            var audioBuffers = new List<AudioBuffer>();
            var silence = true;

            var stopwatch = new ManagedStopwatch();
            stopwatch.Start();

            var lastElapsedMilliseconds = 0.0;
            while (_ThreadActive)
            {                
                thread.LoopBegin();

                // Time is counted from mixer start in whole frame steps, so a delay is caught up
                // frame by frame instead of drifting.
                var totalElapsedMilliseconds = (int)(stopwatch.ElapsedMilliseconds - lastElapsedMilliseconds);

                while(totalElapsedMilliseconds >= FrameDuration) // catch up missed frames in order to keep output streams timely.
                {
                    audioBuffers.Clear();
                    // Takes at most one buffer per source for each output frame. A source with an
                    // empty queue is left out of this frame.
                    lock (_locker)
                    {
                        // intentionally lock BufferQueues
                        foreach (var bq in _BufferQueues.Values)
                        {
                            AudioBuffer ab = null;
                            if(bq.TryDequeue(out ab))
                            {
                                audioBuffers.Add(ab);
                            }
                        }                        
                    }
                    // Zeroing is skipped when the last frame had no input, because the buffer is
                    // still all zero.
                    if (!silence)
                    {
                        // clear the mix buffer
                        for (var i = 0; i < mixFloats.Length; i++)
                        {
                            mixFloats[i] = 0f;
                        }
                        silence = true;
                    }

                    foreach (var inputBuffer in audioBuffers)
                    {
                        // A shorter buffer is added into the start of the frame. A longer one
                        // would overrun mixFloats and is skipped.
                        if (inputBuffer.DataBuffer.Length > _BytesPerFrame)
                        {
                            _log.Error(Tag, "CRITICAL ERROR! Unexpected data frame size: " + inputBuffer.DataBuffer.Length + ".");
                            continue;
                        }

                        // internal mixer state
                        AddFixedToFloating(inputBuffer.DataBuffer, mixFloats);
                        silence = false;
                    }

                    var oldSilence = silence;
                    float mix1Max = 0f;
                    if (!oldSilence)
                    {
                        mix1Max = FindAbsoluteMax(mixFloats);
                    }
                    // On silence the volume resets. If the current volume would push the peak past
                    // full scale, it is lowered just enough for the peak to land at 1.0; for
                    // example, a summed peak of 2.5 sets the volume to 0.4.
                    if (mix1Max < EpsilonZero)
                    {
                        OutputFloatVolume = OUTPUT_VOLUME_DEFAULT;
                    }
                    else if (mix1Max * OutputFloatVolume > OUTPUT_CLIP)
                    {
                        OutputFloatVolume = OUTPUT_CLIP / mix1Max;
                    }

                    if (!oldSilence)
                    {
                        for (var i = 0; i < mixFloats.Length; i++)
                        {
                            // Clamps to [-1, 1] before conversion to 16-bit samples.
                            mixFloats[i] = MathAssistant.Max(-1f, MathAssistant.Min(1f, mixFloats[i]*OutputFloatVolume));
                        }
                    }

                    DataBuffer outputDataBuffer = null;

                    // output
                    try
                    {
                        // Freed once RaiseFrame returns. A pipe that holds the buffer longer takes
                        // its own reference, as DoProcessFrame does with Keep.
                        outputDataBuffer = _DataBufferPool.Take(_BytesPerFrame, true);
                        // When no input arrived, mixFloats is all zero, so a silent frame is still
                        // raised and the output stays continuous.
                        CopyFloatingToFixed(mixFloats, outputDataBuffer);
                        RaiseFrame(new AudioFrame(FrameDuration, new AudioBuffer(outputDataBuffer, this.OutputFormat)));
                    }
                    catch (Exception ex)
                    {
                        _log.Error("Could not raise frame from audio mixer.", ex);
                    }
                    finally
                    {  
                        if (outputDataBuffer != null)
                        {
                            outputDataBuffer.Free();
                        }
                    }

                    // update output volume
                    if (!oldSilence)
                    {
                        // Measured after scaling and clamping. A peak above 0.25 lowers the volume
                        // over about 3 s, a peak below 0.01 raises it over about 7 s, and in
                        // between it holds. The volume stays within 0.1 to 1.
                        var mixMax = FindAbsoluteMax(mixFloats);
                        if (mixMax > OUTPUT_PEAK_MAX)
                        {
                            OutputFloatVolume = MathAssistant.Max(OUTPUT_VOLUME_MIN, OutputFloatVolume - VOLUME_DECREASE_AMOUNT);
                        }
                        else if (mixMax < OUTPUT_PEAK_MIN)
                        {
                            OutputFloatVolume = MathAssistant.Min(OUTPUT_VOLUME_MAX, OutputFloatVolume + VOLUME_INCREASE_AMOUNT);
                        }
                    }

                    foreach (var inputBuffer in audioBuffers)
                    {
                        inputBuffer.Free();
                    }

                    // Advancing by exactly one frame keeps the output aligned to wall time.
                    lastElapsedMilliseconds += FrameDuration;
                    totalElapsedMilliseconds = (int)(stopwatch.ElapsedMilliseconds - lastElapsedMilliseconds);
                }

                // Sleeps for the whole gap only when it is over 50 ms. Otherwise it polls every 1
                // ms to keep frame timing tight.
                var sleepTime = FrameDuration - totalElapsedMilliseconds;

                // Slightly improves responsiveness when destroying
                if (sleepTime > 50)
                {
                    ManagedThread.Sleep(sleepTime);
                }
                else if (sleepTime > 0)
                {
                    ManagedThread.Sleep(1);
                }

                thread.LoopEnd();
            }
            stopwatch.Stop();
        }

        #endregion

        #region Float Utility Methods

        void AddFixedToFloating(DataBuffer sourceDataBuffer, float[] targetFloats)
        {
            var sourceBytes = sourceDataBuffer.Data;
            var sourceIndex = sourceDataBuffer.Index;
            // Reads the bytes as 16-bit samples and adds them into the targets. An odd trailing
            // byte is ignored.
            for (int i = sourceDataBuffer.Length, j = 0; j < i / 2; j++)
            {
                var value = SoundUtility.ReadPcmShort(sourceBytes, sourceIndex + j * 2);
                targetFloats[j] += SoundUtility.FloatFromShort(value);
            }
        }

        void CopyFloatingToFixed(float[] sourceFloats, DataBuffer targetDataBuffer)
        {
            var targetBytes = targetDataBuffer.Data;
            var targetIndex = targetDataBuffer.Index;
            // Writes as many samples as the target holds, which is _SamplesPerFrame for a
            // frame-sized buffer.
            for (int i = targetDataBuffer.Length, j = 0; j < i / 2; j++)
            {
                SoundUtility.WritePcmShort(SoundUtility.ShortFromFloat(sourceFloats[j]), targetBytes, targetIndex + j * 2);
            }
        }

        float FindAbsoluteMax(float[] sourceFloats)
        {
            var max = 0f;
            for (var i = 0; i < sourceFloats.Length; i++)
            {
                var value = MathAssistant.Abs(sourceFloats[i]);
                if (value > max)
                {
                    max = value;
                }
            }
            return max;
        }

        #endregion
    }
}
