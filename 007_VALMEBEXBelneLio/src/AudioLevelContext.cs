/*
 * Measures audio level as the RMS of the samples gathered over each interval, 200 ms by default,
 * and raises OnLevel with the result. Process turns interleaved 16-bit PCM into floats taken from
 * the first channel only, then hands them to ProcessSamples. ProcessSamples adds their squares to
 * a running sum and subtracts the elapsed milliseconds from the time remaining. When the time runs
 * out, it reports the square root, resets its state and starts a new interval.
 */
using System.Diagnostics;
using static VALMEBEX.BelneLio.Constants;

namespace VALMEBEX.BelneLio
{
    class AudioLevelContext
    {
        double _SampleSum = 0;
        long _SampleLength = 0;

        int _Interval;
        public int Interval
        {
            get
            {
                return _Interval;
            }
            set
            {
                // The countdown restarts only when the interval actually changes; setting the same
                // value again leaves the current countdown alone.
                if (_Interval != value)
                {
                    _Interval = value; 
                    _IntervalRemaining = value;
                }
            }
        }
        int _IntervalRemaining; // milliseconds

        float[] _Samples;

        public event Action1<double> OnLevel;

        public AudioLevelContext()
        {
            this.Interval = 200;
        }

        public void Process(DataBuffer dataBuffer, int clockRate, int channelCount)
        {
            var length = dataBuffer.Length;
            // The count is per channel. For example, 960 bytes of stereo audio hold 480 shorts,
            // which gives 240 samples.
            var sampleCount = (length / 2) / channelCount;
            if (_Samples == null || _Samples.Length < sampleCount)
            {
                _Samples = new float[sampleCount];
            }
            var readCursor = 0;
            for (var i = 0; i < sampleCount; i++)
            {
                _Samples[i] = FloatFromShort(dataBuffer.Read16Signed(readCursor));
                // The cursor steps over a whole interleaved frame each time, 4 bytes for stereo,
                // so only the first channel is read.
                readCursor += 2 * channelCount;
            }
            // The channel count of 1 is passed because the samples have already been
            // deinterleaved.
            ProcessSamples(_Samples, sampleCount, clockRate, 1);
        }

        public void ProcessSamples(float[] samples, int sampleCount, int clockRate, int channelCount)
        {
            for (var i = 0; i < sampleCount; i = i + channelCount)
            {
                _SampleSum += (samples[i] * samples[i]);
            }
            _SampleLength += sampleCount / channelCount;
            // The elapsed time uses integer math. For example, 240 samples at 48000 Hz give 5 ms,
            // and 100 samples give 2 ms, not 2.08.
            _IntervalRemaining -= ((1000 * sampleCount / channelCount) / clockRate);
            if (_IntervalRemaining <= 0)
            {
                var rms = MathAssistant.Sqrt(_SampleSum / _SampleLength);

                _SampleSum = 0;
                _SampleLength = 0;
                _IntervalRemaining = Interval;

                var onLevel = OnLevel;
                if (onLevel != null)
                {
                    onLevel(rms);
                }
            }
        }

        static float FloatFromShort(int value)
        {
            // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
            var result = value / 32768f;
            return result > 1f ? 1 : result < -1f ? -1 : result;
        }
    }
}
