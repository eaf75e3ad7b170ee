using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An audio pipe that converts PCM audio of any clock rate and channel count to a target config:
    /// channels are mixed down or duplicated, then each channel is resampled. The converted buffer is
    /// added to the processed frame and raised.
    /// </summary>
    public class SoundConverter : AudioPipe
    {
        private Resampler[] _Resamplers;
        /// <summary>
        /// -1 means no resamplers have been built yet.
        /// </summary>
        private int _ResamplerInputClockRate = -1;

        /// <summary>
        /// Gets the label of the pipe.
        /// </summary>
        public override string Label
        {
            get { return "Sound Converter"; }
        }

        /// <summary>
        /// Creates a sound converter to the given PCM config; the input config is taken from the first frame.
        /// </summary>
        /// <param name="config">The output config.</param>
        public SoundConverter(AudioConfig config)
            : base(new Pcm.Format(config))
        {
        }

        /// <summary>
        /// Creates a sound converter between two PCM configs.
        /// </summary>
        /// <param name="inputConfig">The input config.</param>
        /// <param name="outputConfig">The output config.</param>
        public SoundConverter(AudioConfig inputConfig, AudioConfig outputConfig)
            : base(new Pcm.Format(inputConfig), new Pcm.Format(outputConfig))
        {
        }

        /// <summary>
        /// Converts the input buffer, adds the result to the frame and raises it.
        /// </summary>
        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            var inputConfig = inputBuffer.Format.Config;
            var outputConfig = OutputFormat.Config;

            // The input is read as 16-bit PCM, two bytes per sample. An odd trailing byte is
            // dropped, e.g. 961 bytes give 480 samples.
            var samples = ReadSamples(inputBuffer.DataBuffer);
            // Channels are converted before resampling, so one resampler runs per output channel.
            samples = ConvertChannels(samples, inputConfig.ChannelCount, outputConfig.ChannelCount);

            DataBuffer outputDataBuffer;
            if (inputConfig.ClockRate == outputConfig.ClockRate)
            {
                outputDataBuffer = WriteSamples(samples);
            }
            else
            {
                outputDataBuffer = Resample(samples, outputConfig.ChannelCount, inputConfig.ClockRate, outputConfig.ClockRate);
            }

            frame.AddBuffer(new AudioBuffer(outputDataBuffer, OutputFormat));
            RaiseFrame(frame);
        }

        private static short[] ReadSamples(DataBuffer dataBuffer)
        {
            var samples = new short[dataBuffer.Length / 2];
            for (var i = 0; i < samples.Length; i++)
            {
                samples[i] = SoundUtility.ReadPcmShort(dataBuffer.Data, dataBuffer.Index + i * 2);
            }
            return samples;
        }

        private static DataBuffer WriteSamples(short[] samples)
        {
            var dataBuffer = DataBuffer.Allocate(samples.Length * 2, true);
            for (var i = 0; i < samples.Length; i++)
            {
                SoundUtility.WritePcmShort(samples[i], dataBuffer.Data, dataBuffer.Index + i * 2);
            }
            return dataBuffer;
        }

        private static short[] ConvertChannels(short[] samples, int inputChannelCount, int outputChannelCount)
        {
            if (inputChannelCount == outputChannelCount)
            {
                return samples;
            }
            // A trailing partial frame (fewer samples than inputChannelCount) is dropped.
            var frameCount = samples.Length / inputChannelCount;
            var output = new short[frameCount * outputChannelCount];
            for (var f = 0; f < frameCount; f++)
            {
                if (outputChannelCount < inputChannelCount)
                {
                    // mix the extra input channels into the last output channel
                    for (var c = 0; c < outputChannelCount; c++)
                    {
                        if (c < outputChannelCount - 1)
                        {
                            output[f * outputChannelCount + c] = samples[f * inputChannelCount + c];
                        }
                        else
                        {
                            // An int sum avoids short overflow. The average of shorts stays in
                            // short range.
                            var sum = 0;
                            for (var k = c; k < inputChannelCount; k++)
                            {
                                sum += samples[f * inputChannelCount + k];
                            }
                            // E.g. going from 6 channels to 2: output 0 is input 0, and output 1
                            // is the sum of inputs 1-5 divided by 5.
                            output[f * outputChannelCount + c] = (short)(sum / (inputChannelCount - c));
                        }
                    }
                }
                else
                {
                    // copy the input channels, repeat the last one into the extra output channels
                    for (var c = 0; c < outputChannelCount; c++)
                    {
                        // E.g. mono to stereo copies the one sample into both channels, and 2
                        // channels to 4 gives L, R, R, R.
                        output[f * outputChannelCount + c] = samples[f * inputChannelCount + Math.Min(c, inputChannelCount - 1)];
                    }
                }
            }
            return output;
        }

        private DataBuffer Resample(short[] samples, int channelCount, int inputClockRate, int outputClockRate)
        {
            // Resamplers keep state between frames, so they are reused. They are rebuilt, losing
            // that state, when the channel count or input clock rate changes.
            if (_Resamplers == null || _Resamplers.Length != channelCount || _ResamplerInputClockRate != inputClockRate)
            {
                _Resamplers = new Resampler[channelCount];
                for (var c = 0; c < channelCount; c++)
                {
                    _Resamplers[c] = new Resampler(inputClockRate, outputClockRate);
                }
                _ResamplerInputClockRate = inputClockRate;
            }

            var frameCount = samples.Length / channelCount;
            short[][] channels = new short[channelCount][];
            // Channels may come out with different lengths. The shortest sets the frame count so
            // that each interleaved frame has a sample for every channel.
            var outputFrameCount = int.MaxValue;
            for (var c = 0; c < channelCount; c++)
            {
                var channelSamples = new short[frameCount];
                for (var f = 0; f < frameCount; f++)
                {
                    channelSamples[f] = samples[f * channelCount + c];
                }
                // Each channel is packed into its own mono buffer because each resampler handles a
                // single channel.
                var input = WriteSamples(channelSamples);
                var output = DataBuffer.Allocate(_Resamplers[c].GetOutputLength(input), true);
                _Resamplers[c].Resample(input, output);
                channels[c] = ReadSamples(output);
                outputFrameCount = Math.Min(outputFrameCount, channels[c].Length);
            }

            var interleaved = new short[outputFrameCount * channelCount];
            for (var f = 0; f < outputFrameCount; f++)
            {
                for (var c = 0; c < channelCount; c++)
                {
                    interleaved[f * channelCount + c] = channels[c][f];
                }
            }
            return WriteSamples(interleaved);
        }

        /// <summary>
        /// Destroys this instance.
        /// </summary>
        protected override void DoDestroy()
        {
            // A later Resample call rebuilds them, since a null array forces creation.
            _Resamplers = null;
        }
    }
}
