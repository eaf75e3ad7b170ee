using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Re-chunks PCM audio into frames of an exact duration, keeping timestamps continuous.
    /// A frame duration of zero or less passes frames through unchanged.
    /// </summary>
    public class SoundReframerContext
    {
        private readonly object _Lock = new object();

        /// <summary>
        /// Only the first _PendingLength bytes are valid. The array only grows and is reused after
        /// Reset.
        /// </summary>
        private byte[] _Pending = new byte[0];
        private int _PendingLength;
        /// <summary>
        /// -1 means unknown. The pending timestamps belong to the first byte in _Pending.
        /// </summary>
        private long _PendingTimestamp = -1;
        private long _PendingSystemTimestamp = -1;
        private long _LastResetSystemTimestamp = -1;

        /// <summary>
        /// Raised for each output frame.
        /// </summary>
        public event Action1<AudioFrame> OnFrame;

        /// <summary>
        /// Gets the output frame duration in ms (zero or less: no re-chunking).
        /// </summary>
        public int FrameDuration { get; private set; }

        /// <summary>
        /// Gets the PCM config.
        /// </summary>
        public AudioConfig Config { get; private set; }

        /// <summary>
        /// Gets or sets whether output timestamps follow the input timestamps exactly (no smoothing).
        /// </summary>
        public bool DisableTimestampReset { get; set; }

        /// <summary>
        /// Gets or sets whether output timestamps are incremented per frame and only reset on a major
        /// inconsistency (over one second) or when the reset interval elapses.
        /// </summary>
        public bool ForceTimestampReset { get; set; }

        /// <summary>
        /// Gets or sets the interval in ms after which incremented timestamps are re-aligned
        /// to the input timestamps (zero or less: never).
        /// </summary>
        public int TimestampResetInterval { get; set; }

        /// <summary>
        /// Creates a reframer context.
        /// </summary>
        /// <param name="frameDuration">The output frame duration in ms (zero or less: pass-through).</param>
        /// <param name="config">The PCM config.</param>
        public SoundReframerContext(int frameDuration, AudioConfig config)
        {
            FrameDuration = frameDuration;
            Config = config;
            TimestampResetInterval = 60000;
        }

        /// <summary>
        /// Processes a frame and its PCM buffer, raising zero or more output frames.
        /// </summary>
        /// <param name="frame">The input frame (for its timestamps and stream identity).</param>
        /// <param name="buffer">The PCM buffer.</param>
        public void ProcessFrame(AudioFrame frame, AudioBuffer buffer)
        {
            if (FrameDuration <= 0)
            {
                // Pass-through still builds a new frame, with duration -1 and the input timestamps
                // and stream fields.
                Raise(CreateFrame(frame, buffer, -1, frame.Timestamp, frame.SystemTimestamp));
                return;
            }

            var clockRate = Config.ClockRate;
            // This is bytes per sample frame across all channels, e.g. 4 for 16-bit stereo.
            var bytesPerSample = Config.ChannelCount * 2;
            var chunkLength = SoundUtility.CalculateDataLength(FrameDuration, Config);
            var samplesPerChunk = chunkLength / bytesPerSample;
            // Derived from the sample count rather than FrameDuration, so it matches the audio
            // actually held in a chunk. E.g. 960 samples at 48000 Hz give a fiftieth of
            // TicksPerSecond.
            var ticksPerChunk = (long)samplesPerChunk * Constants.TicksPerSecond / clockRate;

            var ready = new System.Collections.Generic.List<AudioFrame>();
            // State is changed under the lock, but frames are only collected here and raised after
            // the lock is released, so handlers never run inside it.
            lock (_Lock)
            {
                var pendingSamples = _PendingLength / bytesPerSample;
                // Steps back by the samples still pending so the value refers to the first pending
                // byte, e.g. input 10000 with 160 pending samples gives 9840.
                var derivedTimestamp = frame.Timestamp == -1 ? -1 : frame.Timestamp - pendingSamples;
                var derivedSystemTimestamp = frame.SystemTimestamp == -1 ? -1 : frame.SystemTimestamp - (long)pendingSamples * Constants.TicksPerSecond / clockRate;

                // Taken on the first frame after construction or Reset, or on every frame when
                // resets are disabled: the derived timestamps are adopted directly.
                if (DisableTimestampReset || _PendingTimestamp == -1 || _PendingSystemTimestamp == -1)
                {
                    if (_PendingTimestamp == -1 || DisableTimestampReset)
                    {
                        _PendingTimestamp = derivedTimestamp;
                    }
                    if (_PendingSystemTimestamp == -1 || DisableTimestampReset)
                    {
                        _PendingSystemTimestamp = derivedSystemTimestamp;
                    }
                    if (_LastResetSystemTimestamp == -1)
                    {
                        _LastResetSystemTimestamp = ManagedStopwatch.GetTimestamp();
                    }
                }
                else if (derivedTimestamp != -1)
                {
                    var now = ManagedStopwatch.GetTimestamp();
                    var drift = Math.Abs(derivedTimestamp - _PendingTimestamp);
                    // The allowed drift is one second of samples when forced, otherwise one chunk.
                    // A larger gap, or an elapsed interval measured on the stopwatch, re-aligns to
                    // the input.
                    var threshold = ForceTimestampReset ? clockRate : samplesPerChunk;
                    var intervalDue = TimestampResetInterval > 0 && now - _LastResetSystemTimestamp >= (long)TimestampResetInterval * Constants.TicksPerMillisecond;
                    if (drift > threshold || intervalDue)
                    {
                        _PendingTimestamp = derivedTimestamp;
                        // Keeps the incremented system timestamp when the input has none.
                        if (derivedSystemTimestamp != -1)
                        {
                            _PendingSystemTimestamp = derivedSystemTimestamp;
                        }
                        _LastResetSystemTimestamp = now;
                    }
                }

                Append(buffer.DataBuffer);

                var offset = 0;
                while (_PendingLength - offset >= chunkLength)
                {
                    var dataBuffer = DataBuffer.Allocate(chunkLength, true);
                    dataBuffer.WriteBytes(_Pending, offset, chunkLength, 0);
                    ready.Add(CreateFrame(frame, new AudioBuffer(dataBuffer, new Pcm.Format(Config)), FrameDuration, _PendingTimestamp, _PendingSystemTimestamp));
                    offset += chunkLength;
                    if (_PendingTimestamp != -1)
                    {
                        // Advancing by whole chunks keeps consecutive output frames contiguous. An
                        // unknown (-1) timestamp stays unknown.
                        _PendingTimestamp += samplesPerChunk;
                    }
                    if (_PendingSystemTimestamp != -1)
                    {
                        _PendingSystemTimestamp += ticksPerChunk;
                    }
                }
                if (offset > 0)
                {
                    // Shifts the leftover partial chunk to the front. It starts the next chunk,
                    // which matches the advanced _PendingTimestamp.
                    Buffer.BlockCopy(_Pending, offset, _Pending, 0, _PendingLength - offset);
                    _PendingLength -= offset;
                }
            }

            foreach (var output in ready)
            {
                Raise(output);
            }
        }

        /// <summary>
        /// Drops any buffered audio and timestamp state.
        /// </summary>
        public void Reset()
        {
            lock (_Lock)
            {
                // Only the length is cleared. The array is kept for reuse.
                _PendingLength = 0;
                _PendingTimestamp = -1;
                _PendingSystemTimestamp = -1;
                _LastResetSystemTimestamp = -1;
            }
        }

        private void Append(DataBuffer dataBuffer)
        {
            var length = dataBuffer.Length;
            if (_PendingLength + length > _Pending.Length)
            {
                // Growing to at least double keeps repeated appends at amortized linear copying
                // cost.
                var grown = new byte[Math.Max(_Pending.Length * 2, _PendingLength + length)];
                Buffer.BlockCopy(_Pending, 0, grown, 0, _PendingLength);
                _Pending = grown;
            }
            Buffer.BlockCopy(dataBuffer.Data, dataBuffer.Index, _Pending, _PendingLength, length);
            _PendingLength += length;
        }

        private static AudioFrame CreateFrame(AudioFrame template, AudioBuffer buffer, int duration, long timestamp, long systemTimestamp)
        {
            var frame = new AudioFrame(duration, buffer);
            frame.SynchronizationSource = template.SynchronizationSource;
            frame.ContributingSources = template.ContributingSources;
            frame.Mid = template.Mid;
            frame.RtpStreamId = template.RtpStreamId;
            frame.RepairedRtpStreamId = template.RepairedRtpStreamId;
            frame.NetworkSystemTimestamp = template.NetworkSystemTimestamp;
            frame.TransportSystemTimestamp = template.TransportSystemTimestamp;
            frame.Timestamp = timestamp;
            frame.SystemTimestamp = systemTimestamp;
            return frame;
        }

        private void Raise(AudioFrame frame)
        {
            // Copying to a local means an unsubscribe between the check and the call cannot leave
            // a null delegate to invoke.
            var onFrame = OnFrame;
            if (onFrame != null)
            {
                onFrame(frame);
            }
        }
    }
}
