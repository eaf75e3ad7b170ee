using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Helpers for 16-bit PCM sound: durations, lengths, timestamps and sample conversions.
    /// </summary>
    public static class SoundUtility
    {
        /// <summary>
        /// Every conversion here assumes 16-bit PCM, so each sample takes exactly 2 bytes per
        /// channel.
        /// </summary>
        private const int _BytesPerSample = 2;

        /// <summary>
        /// Calculates the duration (ms, rounded down) of PCM data.
        /// </summary>
        /// <param name="dataLength">The data length in bytes.</param>
        /// <param name="config">The audio config.</param>
        public static int CalculateDuration(int dataLength, AudioConfig config)
        {
            return CalculateDuration(dataLength, config.ClockRate, config.ChannelCount);
        }

        /// <summary>
        /// Calculates the duration (ms, rounded down) of PCM data.
        /// </summary>
        /// <param name="dataLength">The data length in bytes.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        public static int CalculateDuration(int dataLength, int clockRate, int channelCount)
        {
            // The maths is widened to long so that dataLength times the milliseconds factor cannot
            // overflow int. For example, 19200 bytes of 48000 Hz stereo gives 19200000 / 192000 =
            // 100 ms when the factor is 1000. A zero clock rate or channel count throws
            // DivideByZeroException.
            return (int)((long)dataLength * Constants.MillisecondsPerSecond / ((long)clockRate * channelCount * _BytesPerSample));
        }

        /// <summary>
        /// Calculates the duration (ms, rounded to nearest) of PCM data using floating-point maths.
        /// </summary>
        /// <param name="dataLength">The data length in bytes.</param>
        /// <param name="config">The audio config.</param>
        public static int CalculateDurationFloat(int dataLength, AudioConfig config)
        {
            return CalculateDurationFloat(dataLength, config.ClockRate, config.ChannelCount);
        }

        /// <summary>
        /// Calculates the duration (ms, rounded to nearest) of PCM data using floating-point maths.
        /// </summary>
        /// <param name="dataLength">The data length in bytes.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        public static int CalculateDurationFloat(int dataLength, int clockRate, int channelCount)
        {
            // Math.Round uses banker's rounding by default, so a midpoint goes to the even
            // neighbour. For example, 120 bytes of 8000 Hz mono is 7.5 ms, which rounds to 8 here
            // but truncates to 7 in CalculateDuration.
            return (int)Math.Round((double)dataLength * Constants.MillisecondsPerSecond / ((double)clockRate * channelCount * _BytesPerSample));
        }

        /// <summary>
        /// Calculates the length in bytes of PCM data of a given duration.
        /// </summary>
        /// <param name="duration">The duration in ms.</param>
        /// <param name="config">The audio config.</param>
        public static int CalculateDataLength(int duration, AudioConfig config)
        {
            return CalculateDataLength(duration, config.ClockRate, config.ChannelCount);
        }

        /// <summary>
        /// Calculates the length in bytes of PCM data of a given duration.
        /// </summary>
        /// <param name="duration">The duration in ms.</param>
        /// <param name="clockRate">The clock rate.</param>
        /// <param name="channelCount">The channel count.</param>
        public static int CalculateDataLength(int duration, int clockRate, int channelCount)
        {
            // The samples per channel are rounded down before scaling to bytes, so the result is
            // always a whole number of frames. For example, 44100 Hz at 10 ms in stereo gives 441
            // * 2 * 2 = 1764 bytes. The final multiply is done in int.
            return (int)((long)clockRate * duration / Constants.MillisecondsPerSecond) * channelCount * _BytesPerSample;
        }

        /// <summary>
        /// Calculates the timestamp delta (in samples per channel) covered by PCM data.
        /// </summary>
        /// <param name="dataLength">The data length in bytes.</param>
        /// <param name="channelCount">The channel count.</param>
        public static int CalculateTimestampDeltaFromDataLength(int dataLength, int channelCount)
        {
            // Trailing bytes that do not fill a whole frame are dropped. For example, 1765 bytes
            // of stereo gives 441.
            return dataLength / (channelCount * _BytesPerSample);
        }

        /// <summary>
        /// Calculates the timestamp delta for a duration.
        /// </summary>
        /// <param name="duration">The duration in ms.</param>
        /// <param name="clockRate">The clock rate.</param>
        public static int CalculateTimestampDeltaFromDuration(int duration, int clockRate)
        {
            // This matches the sample count that CalculateDataLength computes before scaling to
            // bytes, so the two agree. For example, 20 ms at 90000 gives 1800.
            return (int)((long)clockRate * duration / Constants.MillisecondsPerSecond);
        }

        /// <summary>
        /// Calculates the duration (ms) of a timestamp delta.
        /// </summary>
        /// <param name="timestampDelta">The timestamp delta.</param>
        /// <param name="clockRate">The clock rate.</param>
        public static int CalculateDurationFromTimestampDelta(int timestampDelta, int clockRate)
        {
            // The result is rounded down. For example, a delta of 1800 at 90000 gives 20 ms.
            return (int)((long)timestampDelta * Constants.MillisecondsPerSecond / clockRate);
        }

        /// <summary>
        /// Reads a little-endian signed 16-bit sample.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        /// <param name="index">The index of the first byte.</param>
        public static short ReadPcmShort(byte[] bytes, int index)
        {
            // The low byte comes first. The cast to short makes bit 15 the sign, so the bytes
            // 0x00, 0x80 read as -32768. Both index and index + 1 must be inside the array.
            return (short)(bytes[index] | (bytes[index + 1] << 8));
        }

        /// <summary>
        /// Writes a little-endian signed 16-bit sample.
        /// </summary>
        /// <param name="value">The sample.</param>
        /// <param name="bytes">The bytes.</param>
        /// <param name="index">The index of the first byte.</param>
        public static void WritePcmShort(short value, byte[] bytes, int index)
        {
            // Shifting a negative value keeps its sign bits, and the 0xFF mask leaves only the
            // high byte.
            bytes[index] = (byte)(value & 0xFF);
            bytes[index + 1] = (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Converts a 16-bit sample to a float in [-1, 1).
        /// </summary>
        /// <param name="value">The sample.</param>
        public static float FloatFromShort(short value)
        {
            // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
            return value / 32768f;
        }

        /// <summary>
        /// Converts a float to a 16-bit sample, clipping values outside [-1, 1).
        /// </summary>
        /// <param name="value">The float.</param>
        public static short ShortFromFloat(float value)
        {
            var scaled = value * 32768f;
            // +1.0 scales to 32768, which does not fit in a short, so values at or above the top
            // are clamped to 32767.
            if (scaled >= short.MaxValue)
            {
                return short.MaxValue;
            }
            if (scaled <= short.MinValue)
            {
                return short.MinValue;
            }
            // The cast truncates toward zero. For example, a scaled value of -1.7 becomes -1.
            return (short)scaled;
        }
    }
}
