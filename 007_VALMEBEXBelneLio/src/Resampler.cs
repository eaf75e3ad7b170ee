/*
 * Converts a stream of 16-bit little-endian PCM samples to a new rate by a fixed factor, using a
 * windowed-sinc filter stored as a finely sampled table. The constructor builds that table once.
 * Each public Resample call copies input into an internal window, lets Upsample or Downsample walk
 * a fractional read position (Time) across it, moves the unread tail to the front, and hands
 * generated samples to the caller's buffer. Input samples, Time and undelivered output persist
 * between calls, so batches must arrive in stream order, with lastBatch set on the final one to
 * flush it with zero padding.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Holds per-stream state across calls, so one instance serves one continuous stream; passing
    /// unrelated streams through it would mix their samples.
    /// </summary>
    public class Resampler
    {
        /// <summary>
        /// Bytes per sample; every position named as a sample index is multiplied by this to
        /// address the byte arrays.
        /// </summary>
        private const int SAMPLE_LENGTH = 2;
        /// <summary>
        /// Table entries per input-sample step of the filter: a tap one sample further away sits
        /// Npc entries further into ImpulseResponse.
        /// </summary>
        private const int Npc = 4096;

        public double Factor { get; private set; }

        /// <summary>
        /// One wing of the symmetric lowpass response at Npc entries per input sample.
        /// ImpulseResponseDeltas holds the difference to the next entry, for linear interpolation
        /// between entries.
        /// </summary>
        private float[] ImpulseResponse;
        private float[] ImpulseResponseDeltas;
        private float LowpassScale;
        private int LowpassOrder;
        private int WingLength;

        private double FactorMin;
        private double FactorMax;

        /// <summary>
        /// Input is a sliding window of InputSize samples plus InputOffset guard samples. InputRead
        /// counts the valid samples in it, and InputPosition measures how far the window advances
        /// after a batch.
        /// </summary>
        private int InputSize;
        private byte[] Input;
        private int InputPosition;
        private int InputRead;
        private int InputOffset;

        /// <summary>
        /// Generated samples that did not fit in the caller's buffer wait here; OutputPosition
        /// counts them, and it must reach zero before new input is processed.
        /// </summary>
        private byte[] Output;
        private int OutputPosition;

        /// <summary>
        /// Fractional read position in Input, in samples; each batch ends by pulling it back to
        /// just above InputOffset.
        /// </summary>
        private double Time;

        private const double EpsilonZero = 1E-21;

        /// <summary>
        /// When positive, overrides the platform-chosen filter order for instances created
        /// afterwards.
        /// </summary>
        public static int DefaultLowPassOrder { get; set; }

        /// <summary>
        /// The factor is target over source, e.g. 48000 to 16000 gives 1/3 and 8000 to 48000 gives
        /// 6.
        /// </summary>
        public Resampler(int sourceClockRate, int targetClockRate) : this(targetClockRate / (double)sourceClockRate) {}

        public Resampler(double factor)
        {
            Factor = factor;

            bool isInternetExplorer = false;

            double factorMin = factor;
            double factorMax = factor;

            if (factorMin <= 0 || factorMax <= 0)
            {
                throw new Exception("Mininum and maximum factor must be positive.");
            }
            if (factorMax < factorMin)
            {
                throw new Exception("Mininum factor must be less than maximum factor.");
            }

            FactorMin = factorMin;
            FactorMax = factorMax;

            // Order 5 on mobile platforms and 11 elsewhere; a lower order means fewer taps summed
            // per output sample.
            LowpassOrder = (isInternetExplorer ? 35 : (Platform.Instance.IsMobile ? 5 : 11));
            if (DefaultLowPassOrder > 0)
            {
                LowpassOrder = DefaultLowPassOrder;
            }

            LowpassScale = 1.0f;
            // Order 11 gives 4096 * 10 / 2 = 20480 entries, i.e. five taps per wing at unity
            // factor.
            WingLength = Npc * (LowpassOrder - 1) / 2;

            // The cutoff passed below is halved to 0.45 cycles per input sample, 90% of Nyquist;
            // beta sets the Kaiser window shape.
            double lowpassCutoff = 0.9;
            double lowpassBeta = 6.0;
            double[] lowpassCoefficients = new double[WingLength];
            LowpassFilter(lowpassCoefficients, WingLength, 0.5 * lowpassCutoff, lowpassBeta, Npc);

            ImpulseResponse = new float[WingLength];
            ImpulseResponseDeltas = new float[WingLength];
            for (var ind = 0; ind < WingLength; ind++)
            {
                ImpulseResponse[ind] = (float)lowpassCoefficients[ind];
            }
            for (var ind = 0; ind < WingLength - 1; ind++)
            {
                ImpulseResponseDeltas[ind] = ImpulseResponse[ind + 1] - ImpulseResponse[ind];
            }
            // The last delta leads to zero, so interpolating past the final entry fades out
            // instead of reading beyond the table.
            ImpulseResponseDeltas[WingLength - 1] = -ImpulseResponse[WingLength - 1];

            // Guard samples needed on each side of Time: half the filter span, widened by 1/factor
            // when downsampling, plus 10. With order 11, factor 0.5 gives 6 * 2 + 10 = 22 and
            // factor 2 gives 6 + 10 = 16.
            var inputOffsetMin = (int)((LowpassOrder + 1) / 2.0 * MathAssistant.Max(1.0, 1.0 / factorMin) + 10);
            var inputOffsetMax = (int)((LowpassOrder + 1) / 2.0 * MathAssistant.Max(1.0, 1.0 / factorMax) + 10);

            InputOffset = MathAssistant.Max(inputOffsetMin, inputOffsetMax);
            // The window holds at least 4096 samples; Input adds InputOffset more so the zero
            // padding for the last batch fits.
            InputSize = MathAssistant.Max(2 * InputOffset + 10, Npc);

            Input = new byte[(InputSize + InputOffset) * SAMPLE_LENGTH];
            InputPosition = InputOffset;
            InputRead = InputOffset;

            // Room for one full window of output; at factor 0.5 that is 4096 * 0.5 + 2 = 2050
            // samples.
            var outputSize = (int)(InputSize * factorMax + 2.0);

            Output = new byte[outputSize * SAMPLE_LENGTH];
            OutputPosition = 0;

            // Time starts at the first sample after the left guard, whose zeros act as silence
            // before the stream begins.
            Time = InputOffset;
        }

        /// <summary>
        /// Byte length scaled by the factor and truncated, e.g. 320 bytes at factor 3 gives 960 and
        /// 321 bytes at 0.5 gives 160.
        /// </summary>
        public int GetOutputLength(DataBuffer input)
        {
            return (int)(input.Length * Factor);
        }

        public bool Resample(DataBuffer input, DataBuffer output)
        {
            return this.Resample(input, output, false);
        }

        /// <summary>
        /// Returns true when every input sample was taken into the window; false means the caller's
        /// output filled first and the rest of the input was not taken.
        /// </summary>
        public bool Resample(DataBuffer input, DataBuffer output, bool lastBatch)
        {
            // The output must be exactly GetOutputLength(input) bytes, so callers size it with
            // that method.
            if (output.Length != GetOutputLength(input))
            {
                throw new Exception("Invalid output length.");
            }
            // DataBuffer offsets and lengths are in bytes; here they become sample counts, and an
            // odd trailing byte is dropped.
            var inputSampleIndex = input.Index / SAMPLE_LENGTH;
            var inputSampleCount = input.Length / SAMPLE_LENGTH;
            var outputSampleIndex = output.Index / SAMPLE_LENGTH;
            var outputSampleCount = output.Length / SAMPLE_LENGTH;
            return this.Resample(input.Data, inputSampleIndex, inputSampleCount, output.Data, outputSampleIndex, outputSampleCount, lastBatch);
        }

        private bool Resample(byte[] input, int inputSampleIndex, int inputSampleCount, byte[] output, int outputSampleIndex, int outputSampleCount, bool lastBatch)
        {
            double factor = Factor;
            if (factor < FactorMin || factor > FactorMax)
            {
                throw new Exception("Factor must be between minimum and maximum factors.");
            }

            var inputPos = inputSampleIndex;
            var outputPos = outputSampleIndex;
            var impulseResponse = ImpulseResponse;
            var impulseResponseDeltas = ImpulseResponseDeltas;
            var lowpassScale = LowpassScale;
            var wingLength = WingLength;
            var interpolate = false;

            int inputIndex = 0;
            int inputLength;
            int outputIndex = 0;
            int available;
            int consumed;
            int generated;
            int delta;

            // Output left over from the previous call is delivered first, and the remainder is
            // shifted to the front of Output.
            if (OutputPosition != 0 && outputSampleCount - outputIndex > 0)
            {
                available = MathAssistant.Min(outputSampleCount - outputIndex, OutputPosition);
                BitAssistant.Copy(Output, 0 * SAMPLE_LENGTH, output, outputPos * SAMPLE_LENGTH, available * SAMPLE_LENGTH);
                outputPos += available;
                outputIndex += available;

                for (var outputCopyIndex = 0; outputCopyIndex < (OutputPosition - available); outputCopyIndex++)
                {
                    for (var channelIndex = 0; channelIndex < SAMPLE_LENGTH; channelIndex++)
                    {
                        Output[outputCopyIndex * SAMPLE_LENGTH + channelIndex] = Output[(outputCopyIndex + available) * SAMPLE_LENGTH + channelIndex];
                    }
                }
                OutputPosition -= available;
            }

            // If the caller's buffer could not take all pending output, no input is consumed, so
            // the result is true only when the input is empty.
            if (OutputPosition != 0)
            {
                return inputIndex == inputSampleCount;
            }

            // Downsample steps through the table at factor * Npc and sums about 1/factor times as
            // many taps, so the gain is scaled by factor to compensate; at 0.5 it halves.
            if (factor < 1.0)
            {
                lowpassScale = (float)(lowpassScale * factor);
            }

            do
            {
                // Takes as much input as the window has room for, at most what remains.
                available = InputSize - InputRead;
                if (available >= inputSampleCount - inputIndex)
                {
                    available = inputSampleCount - inputIndex;
                }
                BitAssistant.Copy(input, inputPos * SAMPLE_LENGTH, Input, InputRead * SAMPLE_LENGTH, available * SAMPLE_LENGTH);
                inputPos += available;
                inputIndex += available;
                InputRead += available;
                // On the final batch every buffered sample is processed and InputOffset zeros are
                // appended as right-hand context. Otherwise the last InputOffset samples are held
                // back until later input arrives to follow them.
                if (lastBatch && inputIndex == inputSampleCount)
                {
                    inputLength = InputRead - InputOffset;
                    for (var inputPaddingIndex = 0; inputPaddingIndex < InputOffset; inputPaddingIndex++)
                    {
                        for (var channelIndex = 0; channelIndex < SAMPLE_LENGTH; channelIndex++)
                        {
                            Input[(InputRead + inputPaddingIndex) * SAMPLE_LENGTH + channelIndex] = 0;
                        }
                    }
                }
                else
                {
                    inputLength = InputRead - 2 * InputOffset;
                }
                // Too few samples are buffered for the filter's right wing, so processing waits
                // for more input.
                if (inputLength <= 0)
                {
                    break;
                }
                if (factor >= 1.0)
                {
                    // The helpers return bytes written; halving gives samples.
                    generated = (Upsample(Input, Output, factor, inputLength, wingLength, lowpassScale, impulseResponse, impulseResponseDeltas, interpolate) / 2);
                }
                else
                {
                    generated = (Downsample(Input, Output, factor, inputLength, wingLength, lowpassScale, impulseResponse, impulseResponseDeltas, interpolate) / 2);
                }

                // Rebases Time to the new window start, then moves whole samples from Time into
                // InputPosition so Time keeps only its fraction above InputOffset. E.g. at factor
                // 0.5 with offset 22, a batch ending at 22 + L + 1.5 leaves Time 23.5, so delta is
                // 1 and Time becomes 22.5.
                Time -= inputLength;
                InputPosition += inputLength;
                delta = (int)Time - InputOffset;
                if (delta != 0)
                {
                    Time -= delta;
                    InputPosition += delta;
                }
                // consumed counts the samples kept: everything from InputPosition - InputOffset
                // onward, so InputOffset samples of left context stay before Time once they are
                // moved to the front of Input.
                consumed = InputRead - (InputPosition - InputOffset);
                for (var inputCopyIndex = 0; inputCopyIndex < consumed; inputCopyIndex++)
                {
                    for (var channelIndex = 0; channelIndex < SAMPLE_LENGTH; channelIndex++)
                    {
                        Input[inputCopyIndex * SAMPLE_LENGTH + channelIndex] = Input[(inputCopyIndex + (InputPosition - InputOffset)) * SAMPLE_LENGTH + channelIndex];
                    }
                }
                InputRead = consumed;
                InputPosition = InputOffset;
                // New samples are delivered as above; the loop repeats only while all of them fit,
                // and any leftovers wait for the next call.
                OutputPosition = generated;
                if (OutputPosition != 0 && outputSampleCount - outputIndex > 0)
                {
                    available = MathAssistant.Min(outputSampleCount - outputIndex, OutputPosition);
                    BitAssistant.Copy(Output, 0 * SAMPLE_LENGTH, output, outputPos * SAMPLE_LENGTH, available * SAMPLE_LENGTH);
                    outputPos += available;
                    outputIndex += available;

                    for (var outputCopyIndex = 0; outputCopyIndex < (OutputPosition - available); outputCopyIndex++)
                    {
                        for (var channelIndex = 0; channelIndex < SAMPLE_LENGTH; channelIndex++)
                        {
                            Output[outputCopyIndex * SAMPLE_LENGTH + channelIndex] = Output[(outputCopyIndex + available) * SAMPLE_LENGTH + channelIndex];
                        }
                    }
                    OutputPosition -= available;
                }
            } while (OutputPosition == 0);

            return inputIndex == inputSampleCount;
        }

        /// <summary>
        /// inputPosition is the number of input samples to step across. For each output sample, the
        /// left wing is summed backward from the sample at or before Time, and the right wing
        /// forward from the next one. Time advances 1/factor samples per output, e.g. 0.5 at factor
        /// 2.
        /// </summary>
        private int Upsample(byte[] input, byte[] output, double factor, int inputPosition, int wingLength, float lowPassScale, float[] impulseResponse, float[] impulseResponseDeltas, bool interpolate)
        {
            var sourceArray = input;
            var sampleIndex = 0;
            var sampleArray = output;
            var outputIndex = 0;
            var time = Time;
            var delta = 1 / factor;
            var stop = time + inputPosition;
            while (time < stop)
            {
                // Example: Time 22.25 reads sample 22 (byte 44) backward with phase 0.25 (table
                // 1024, 5120, ...) and sample 23 forward with phase 0.75 (table 3072, ...).
                var phase = time - MathAssistant.Floor(time);
                var nextPhase = 1.0 - phase;
                sampleIndex = (int)time * 2;
                var outputSample = Upsample(impulseResponse, impulseResponseDeltas, wingLength, interpolate, sourceArray, sampleIndex, phase, -2);
                sampleIndex += 2;
                outputSample += Upsample(impulseResponse, impulseResponseDeltas, wingLength, interpolate, sourceArray, sampleIndex, nextPhase, 2);
                outputSample *= lowPassScale;
                WritePcmShort(ShortFromFloat(outputSample), sampleArray, outputIndex);
                outputIndex += 2;
                time += delta;
            }
            Time = time;
            return outputIndex;
        }

        /// <summary>
        /// Same walk as Upsample, but each wing steps through the table at factor * Npc, which
        /// stretches the filter so its cutoff falls relative to the lower output rate. At factor
        /// 0.5 the stride is 2048 and each wing sums about ten taps.
        /// </summary>
        private int Downsample(byte[] input, byte[] output, double factor, int inputPosition, int wingLength, float lowpassScale, float[] impulseResponse, float[] impulseResponseDeltas, bool interpolate)
        {
            var sourceArray = input;
            var sampleIndex = 0;
            var sampleArray = output;
            var outputIndex = 0;
            var time = Time;
            var delta = 1 / factor;
            double samplingPeriod;

            samplingPeriod = MathAssistant.Min(Npc, factor * Npc);
            var stop = time + inputPosition;
            while (time < stop)
            {
                var phase = time - MathAssistant.Floor(time);
                var nextPhase = 1.0 - phase;
                sampleIndex = (int)(time) * 2;
                var outputSample = Downsample(impulseResponse, impulseResponseDeltas, wingLength, interpolate, sourceArray, sampleIndex, phase, -2, samplingPeriod);
                sampleIndex += 2;
                outputSample += Downsample(impulseResponse, impulseResponseDeltas, wingLength, interpolate, sourceArray, sampleIndex, nextPhase, 2, samplingPeriod);
                outputSample *= lowpassScale;
                WritePcmShort(ShortFromFloat(outputSample), sampleArray, outputIndex);
                outputIndex += 2;
                time += delta;
            }
            Time = time;

            return outputIndex;
        }

        /// <summary>
        /// Little-endian: low byte first.
        /// </summary>
        private void WritePcmShort(short input, byte[] output, int index)
        {
            output[index + 0] = (byte)((input >> 0) & 0xff);
            output[index + 1] = (byte)((input >> 8) & 0xff);
        }

        /// <summary>
        /// Scales [-1, 1] to 16 bits and clamps, so 1.0 gives 32767 instead of wrapping.
        /// </summary>
        private static short ShortFromFloat(float value)
        {
            value *= 32768.0f;
            if (value > 32767.0f)
            {
                value = 32767.0f;
            }
            if (value < -32768.0f)
            {
                value = -32768.0f;
            }
            return (short)value;
        }

        private static float FloatFromShort(short value)
        {
            var result = value / 32768.0f;
            if (result > 1.0f)
            {
                result = 1.0f;
            }
            if (result < -1.0f)
            {
                result = -1.0f;
            }
            return result;
        }

        private static short ReadPcmShort(byte[] input, int index)
        {
            return (short)(((input[index]) & 0xFF) | ((input[index + 1] & 0xFF) << 8));
        }

        // Zeroth order modified Bessel function of the first kind.
        private static double Zero(double x)
        {
            // Each step multiplies term by ((x/2)/k)^2, making term k equal ((x/2)^k / k!)^2.
            // Summing stops once a term falls below 1E-21 of the total. For x = 0 the first term
            // is zero and the result is 1.
            var sum = 1.0;
            var term = 1.0;
            double xi = 1;
            var xj = x / 2.0;
            var division = xj / xi;
            ++xi;
            division *= division;
            term *= division;
            sum += term;
            while (term >= EpsilonZero * sum)
            {
                division = xj / xi;
                ++xi;
                division *= division;
                term *= division;
                sum += term;
            }
            return sum;
        }

        // Calculates the coefficients of a Kaiser-Bessel windowed lowpass filter.
        private static void LowpassFilter(double[] coefficients, int coefficientCount, double frequency, double beta, int order)
        {
            int n;
            double temporaryBizero;
            double temporarySlx;
            double temporarySly;
            // An ideal lowpass sampled order times per input step (order receives Npc): entry n is
            // sin(2πn·frequency/order)/(πn/order), and entry 0 takes its limit 2·frequency.
            coefficients[0] = 2.0 * frequency;
            for (n = 1; n < coefficientCount; n++)
            {
                var k = MathAssistant.Pi * n / order;
                coefficients[n] = MathAssistant.Sin(2.0 * k * frequency) / k;
            }
            // Kaiser window: entry n is scaled by I0(beta·sqrt(1 − (n/(count − 1))²)) / I0(beta),
            // tapering from 1 at the centre to 1/I0(beta) at the last entry. Negative radicands
            // are clamped to zero.
            temporaryBizero = 1.0 / Zero(beta);
            var temporarySlt = 1.0 / (coefficientCount - 1);
            for (n = 1; n < coefficientCount; n++)
            {
                temporarySlx = n * temporarySlt;
                temporarySlx = 1.0 - (temporarySlx * temporarySlx);
                if (temporarySlx < 0.0)
                    temporarySlx = 0.0;
                temporarySly = beta * MathAssistant.Sqrt(temporarySlx);
                coefficients[n] = coefficients[n] * Zero(temporarySly) * temporaryBizero;
            }
        }

        private static float Upsample(float[] impulseResponse, float[] impulseResponseDeltas, int wingLength, bool interpolate, byte[] sampleArray, int sampleIndex, double phase, int increment)
        {
            double phaseFract = 0;
            float outputSample = 0;
            phase *= Npc;
            var imp = impulseResponse;
            var imp_pt_1 = (int)phase;
            var ncoeff = wingLength;
            var imp_delta = impulseResponseDeltas;
            var imp_pt_2 = (int)phase;
            if (interpolate)
            {
                phaseFract = phase - MathAssistant.Floor(phase);
            }

            // The right wing starts one sample after the left, so it drops the final entry and, at
            // phase 0, skips entry 0, which the left wing already counted as the centre tap.
            if (increment == 2)
            {
                --ncoeff;
                if (phase == 0)
                {
                    imp_pt_1 += Npc;
                    imp_pt_2 += Npc;
                }
            }

            if (!interpolate)
            {
                // Taps are Npc apart, so with 20480 entries a wing sums at most five samples, each
                // read increment bytes further along.
                while (imp_pt_1 < ncoeff)
                {
                    var value = imp[imp_pt_1];

                    value = (float)(value * FloatFromShort(ReadPcmShort(sampleArray, sampleIndex)));
                    outputSample += value;

                    imp_pt_1 += Npc;
                    sampleIndex += increment;
                }
            }
            else
            {
                // The interpolated path adds the fraction of the next table step to each
                // coefficient.
                while (imp_pt_1 < ncoeff)
                {
                    var value = imp[imp_pt_1];
                    value += (float)(imp_delta[imp_pt_2] * phaseFract);
                    imp_pt_2 += Npc;

                    value = (float)(value * FloatFromShort(ReadPcmShort(sampleArray, sampleIndex)));
                    outputSample += value;

                    imp_pt_1 += Npc;
                    sampleIndex += increment;
                }
            }
            return outputSample;
        }

        private static float Downsample(float[] impulseResponse, float[] impulseResponseDeltas, int wingLength, bool interpolate, byte[] sampleArray, int sampleIndex, double phase, int increment, double samplingPeriod)
        {
            double phaseFract = 0;
            float outputSample = 0;
            double temp = phase * samplingPeriod;
            var imp = impulseResponse;
            int imp_pt_2;
            var imp_delta = impulseResponseDeltas;
            int impulseIndexBase;
            int impulseIndex;
            var ncoeff = wingLength;

            // As in Upsample, the right wing drops the last entry and, at phase 0, skips the
            // centre tap.
            if (increment == 2)
            {
                ncoeff--;
                if (phase == 0)
                    temp += samplingPeriod;
            }

            if (interpolate)
            {
                impulseIndexBase = 0;
                impulseIndex = (int)(temp);
                while (impulseIndex < ncoeff)
                {
                    float value = imp[impulseIndex];
                    impulseIndexBase = (int)(temp);
                    imp_pt_2 = impulseIndexBase;
                    phaseFract = (float)(temp - MathAssistant.Floor(temp));
                    value += (float)(imp_delta[imp_pt_2] * phaseFract);
                    value *= FloatFromShort(ReadPcmShort(sampleArray, sampleIndex));
                    outputSample += value;
                    temp += samplingPeriod;
                    sampleIndex += increment;
                    impulseIndex = (int)(temp);
                }
            }
            else
            {
                impulseIndex = (int)(temp);
                while (impulseIndex < ncoeff)
                {
                    double value = imp[impulseIndex];
                    value *= FloatFromShort(ReadPcmShort(sampleArray, sampleIndex));
                    outputSample += (float)(value);
                    temp += samplingPeriod;
                    sampleIndex += increment;
                    impulseIndex = (int)(temp);
                }
            }
            return outputSample;
        }
    }
}
