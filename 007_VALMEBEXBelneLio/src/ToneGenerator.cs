/*
 * Generates a sine tone as 16-bit PCM buffers. A sample counter kept across CreateBuffer calls
 * carries the phase forward, so consecutive buffers continue the same wave.
 */
namespace VALMEBEX.BelneLio
{
    internal class ToneGenerator
    {
        private static readonly IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(FakeAudioSource));

        private readonly double _Angle;
        private long _SignalCounter;

        public AudioConfig Config { get; private set; }
        public float Frequency { get; private set; }
        public int Amplitude { get; private set; }

        /// <summary>
        /// The defaults are 440 Hz and an amplitude of 16384, about half the 16-bit range.
        /// </summary>
        public ToneGenerator(AudioConfig config)
            : this(config, 440)
        { }

        public ToneGenerator(AudioConfig config, float frequency)
            : this(config, frequency, 16384)
        { }

        public ToneGenerator(AudioConfig config, float frequency, int amplitude)
        {
            Config = config;
            Frequency = frequency;
            Amplitude = amplitude;

            // Phase step per sample in radians; for example, 440 Hz at a 48000 clock rate gives
            // about 0.0576.
            _Angle = 2.0 * MathAssistant.Pi * Frequency / Config.ClockRate;
        }

        public DataBuffer CreateBuffer(int duration)
        {
            return CreateBuffer(duration, false);
        }

        public DataBuffer CreateBuffer(int duration, bool useDataBufferPool)
        {
            var length = SoundUtility.CalculateDataLength(duration, Config);

            var dataBuffer = useDataBufferPool ? _DataBufferPool.Take(length, true) : DataBuffer.Allocate(length, true);

            // For example, 20 ms at 48000 Hz gives 960 samples per channel.
            var sampleCount = (Config.ClockRate * duration) / 1000;

            var index = 0;
            for (var i = 0; i < sampleCount; i++)
            {
                var data = (short)(Amplitude * MathAssistant.Sin(_Angle * _SignalCounter));

                _SignalCounter++;
                // The counter wraps to 0 at long.MaxValue rather than overflowing.
                if (_SignalCounter >= long.MaxValue)
                {
                    _SignalCounter = 0;
                }

                // Each sample is written once per channel, interleaved, at 2 bytes a write, so 960
                // stereo samples fill 3840 bytes.
                for (var j = 0; j < Config.ChannelCount; j++)
                {
                    dataBuffer.Write16(data, index);
                    index += 2;
                }
            }

            return dataBuffer;
        }
    }
}
