/*
 * Produces a synthetic sine-wave tone as PCM audio. An AudioClock calls RaiseData once per frame,
 * which takes a pooled buffer and fills it with 16-bit samples written identically to each
 * channel. It then raises the frame and frees the buffer. _SignalCounter carries the sine phase
 * across frames so consecutive frames join without a jump, and DoStart resets it to zero on every
 * start.
 */
namespace VALMEBEX.BelneLio
{
    using System;

    public class FakeAudioSource : AudioSource
    {
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(FakeAudioSource));
        private AudioClock _Clock;
        /// <summary>
        /// Running sample index since start, multiplied by the per-sample phase step to get the
        /// sine argument.
        /// </summary>
        private long _SignalCounter;

        /// <summary>
        /// The frequency of the fake sine wave.
        /// </summary>
        public float Frequency { get; private set; }

        /// <summary>
        /// The amplitude of the fake sine wave.
        /// </summary>
        public int Amplitude { get; private set; }

        public int Latency { get; private set; }

        /// <summary>
        /// The label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Fake Audio Source";
            }
        }

        /// <summary>
        /// Defaults cascade through the constructors: 440 Hz, amplitude 16384, latency 100.
        /// </summary>
        public FakeAudioSource(AudioConfig config)
            : this(config, 440)
        { }

        public FakeAudioSource(AudioConfig config, float frequency)
            : this(config, frequency, 16384)
        { }

        public FakeAudioSource(AudioConfig config, float frequency, int amplitude)
            : this(config, frequency, amplitude, 100)
        { }

        public FakeAudioSource(AudioConfig config, float frequency, int amplitude, int latency)
            : base(new VALMEBEX.BelneLio.Pcm.Format(config))
        {
            Frequency = frequency;
            Amplitude = amplitude;
            Latency = latency;

            OutputSynchronizable = true;
            DisableTimestampReset = true;
        }

        protected override Future<object> DoStart()
        {
            var promise = new Promise<object>();

            try
            {
                _SignalCounter = 0;
                // A fresh clock is built per start and calls RaiseData with each frame's byte size
                // and duration.
                _Clock = new AudioClock(Config.ClockRate, Config.ChannelCount, RaiseData);
                _Clock.StrictDuration = Constants.DefaultMillisecondsPerAudioFrame;
                _Clock.Start();
                promise.Resolve(null);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            return promise;
        }

        protected override Future<object> DoStop()
        {
            var promise = new Promise<object>();

            try
            {
                // If DoStart has not run, _Clock is null, the call throws and the promise is
                // rejected instead.
                _Clock.Stop();
                promise.Resolve(null);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            return promise;
        }

        private void RaiseData(int frameSize, int frameDuration)
        {
            DataBuffer dataBuffer = null;

            try
            {
                // The buffer goes back to the pool in the finally block, whether or not raising
                // succeeds.
                dataBuffer = _DataBufferPool.Take(frameSize, true);
                FillDataBuffer(frameDuration, dataBuffer);
                RaiseFrame(new AudioFrame(frameDuration, new AudioBuffer(dataBuffer, OutputFormat)));
            }
            catch (Exception ex)
            {
                Log.Error("Could not raise frame.", ex);
            }
            finally
            {
                if (dataBuffer != null)
                {
                    dataBuffer.Free();
                }
            }
        }

        private void FillDataBuffer(int frameDuration, DataBuffer dataBuffer)
        {
            // Integer math: at 48000 Hz and 20 ms this gives 960 samples per channel. With two
            // channels that is 1920 16-bit samples, or 3840 bytes.
            var numSamplesPerChannel = OutputFormat.ClockRate * frameDuration / 1000;
            // Phase step in radians per sample. At 440 Hz and a 48000 Hz clock it is about 0.0576.
            double m = 2.0 * MathAssistant.Pi * Frequency / OutputFormat.ClockRate;
            int sampleIndex = 0;

            // fill samples
            for (int s = 0; s < numSamplesPerChannel; s++)
            {
                // Amplitude scales a sine value in the range -1 to 1, and the default 16384 stays
                // within the Int16 range.
                var sample = (short)(Amplitude * MathAssistant.Sin(m * _SignalCounter));
                _SignalCounter++;
                if (_SignalCounter >= Int64.MaxValue)
                {
                    _SignalCounter = 0;
                }

                // copy to every channel
                for (int c = 0; c < OutputFormat.ChannelCount; c++)
                {
                    // Samples are interleaved: for stereo, bytes 0-1 hold channel 0 and bytes 2-3
                    // hold channel 1 of the first sample.
                    dataBuffer.Write16(sample, sampleIndex);
                    sampleIndex += 2;
                }
            }
        }
    }
}
