/*
 * Taps the outgoing frames of a local audio stream and a local video stream. Start stores the
 * caller's callbacks and subscribes to each stream's OnProcessFrame event. Each frame that passes
 * the checks is handed to its callback, counted, and timed for frame-rate stats. Stop unsubscribes
 * and drops the callbacks. The frame handlers run without the lock, reading the volatile _started
 * flag and snapshotting callbacks into locals, so a frame in flight during Stop may still reach
 * the old callback. The stats getters can be called at any time.
 */
using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Takes the encoded frames that the local audio and video streams are about to send and hands them
    /// to the WebSocket media manager instead of an RTP transport.
    /// </summary>
    internal class WssLocalMediaStreamer
    {
        private static readonly ILog _log = Log.GetLogger(typeof(WssLocalMediaStreamer));

        private readonly object _lock = new object();

        /// <summary>
        /// Either stream may be null; a null stream is skipped everywhere.
        /// </summary>
        private AudioStream _audioStream;

        private VideoStream _videoStream;

        private Action1<VideoFrame> _onVideoFrame;

        private Action1<AudioFrame> _onAudioFrame;

        /// <summary>
        /// Each delivered frame's time is recorded here, and the getters read FrameRate from it.
        /// </summary>
        private readonly WssFrameStats _audioFrameStats;

        private readonly WssFrameStats _videoFrameStats;

        /// <summary>
        /// Counts only frames whose callback returned without throwing.
        /// </summary>
        private readonly AtomicLong _audioFramesSent = new AtomicLong();

        private readonly AtomicLong _videoFramesSent = new AtomicLong();

        /// <summary>
        /// Size of the last video frame that had a Buffer; 0 until such a frame arrives.
        /// </summary>
        private volatile int _videoFrameWidth;

        private volatile int _videoFrameHeight;

        /// <summary>
        /// Volatile because the frame handlers read it without taking the lock.
        /// </summary>
        private volatile bool _started;

        public WssLocalMediaStreamer(AudioStream audioStream, VideoStream videoStream)
        {
            _audioStream = audioStream;
            _videoStream = videoStream;
            _audioFrameStats = new WssFrameStats(120);
            _videoFrameStats = new WssFrameStats(120);
        }

        /// <summary>
        /// Starts passing the streams' outgoing frames to the given callbacks.
        /// </summary>
        public void Start(Action1<VideoFrame> onVideoFrame, Action1<AudioFrame> onAudioFrame)
        {
            // A second Start before Stop is ignored and keeps the first callbacks; the flag and
            // callbacks are set before subscribing, so the first frame already sees them.
            lock (_lock)
            {
                if (_started)
                {
                    return;
                }
                _started = true;
                _onVideoFrame = onVideoFrame;
                _onAudioFrame = onAudioFrame;

                if (_audioStream != null)
                {
                    _audioStream.OnProcessFrame += ProcessAudioFrame;
                }
                if (_videoStream != null)
                {
                    _videoStream.OnProcessFrame += ProcessVideoFrame;
                }
            }
        }

        /// <summary>
        /// Stops passing frames on.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                // Calling Stop again is a no-op; callbacks are cleared only after unsubscribing.
                if (!_started)
                {
                    return;
                }
                _started = false;

                if (_audioStream != null)
                {
                    _audioStream.OnProcessFrame -= ProcessAudioFrame;
                }
                if (_videoStream != null)
                {
                    _videoStream.OnProcessFrame -= ProcessVideoFrame;
                }
                _onAudioFrame = null;
                _onVideoFrame = null;
            }
        }

        private static bool IsSending(StreamDirection direction)
        {
            // Any other direction means the stream is not sending, and its frames are dropped.
            return direction == StreamDirection.SendReceive || direction == StreamDirection.SendOnly;
        }

        private void ProcessAudioFrame(AudioFrame frame)
        {
            var audioStream = _audioStream;
            var onAudioFrame = _onAudioFrame;
            // Drops frames when stopped, when the frame is marked Discard, or when the stream is
            // not sending.
            if (!_started || frame == null || frame.Discard || onAudioFrame == null || audioStream == null || !IsSending(audioStream.Direction))
            {
                return;
            }
            var buffer = frame.LastBuffer;
            // A frame whose LastBuffer or DataBuffer is null is skipped.
            if (buffer == null || buffer.DataBuffer == null)
            {
                return;
            }

            try
            {
                // The count and rate update only after the callback returns; if it throws, the
                // error is logged and the frame is not counted.
                onAudioFrame(frame);
                _audioFramesSent.Increment();
                _audioFrameStats.FrameReceived(UnixTimestamp.UtcNowMillis);
            }
            catch (Exception ex)
            {
                _log.Error("Could not stream an audio frame over the WebSocket.", ex);
            }
        }

        private void ProcessVideoFrame(VideoFrame frame)
        {
            var videoStream = _videoStream;
            var onVideoFrame = _onVideoFrame;
            if (!_started || frame == null || frame.Discard || onVideoFrame == null || videoStream == null || !IsSending(videoStream.Direction))
            {
                return;
            }
            var buffer = frame.LastBuffer;
            if (buffer == null || buffer.DataBuffer == null)
            {
                return;
            }

            try
            {
                var frameBuffer = frame.Buffer;
                if (frameBuffer != null)
                {
                    // The size is recorded before the callback, so the stats keep the latest size
                    // even if the callback throws.
                    _videoFrameWidth = frameBuffer.Width;
                    _videoFrameHeight = frameBuffer.Height;
                }
                onVideoFrame(frame);
                _videoFramesSent.Increment();
                _videoFrameStats.FrameReceived(UnixTimestamp.UtcNowMillis);
            }
            catch (Exception ex)
            {
                _log.Error("Could not stream a video frame over the WebSocket.", ex);
            }
        }

        /// <summary>
        /// Asks the local video encoder for a key frame (the remote side asked for one).
        /// </summary>
        public void RequestKeyFrame()
        {
            var videoStream = _videoStream;
            // Does nothing when there is no video stream.
            if (videoStream != null)
            {
                videoStream.RaiseKeyFrameRequest(null);
            }
        }

        public MediaTrackStats GetAudioTrackStats()
        {
            var audioStream = _audioStream;
            if (audioStream == null)
            {
                return null;
            }
            // Stopped mirrors the started flag, and the frame rate is computed at the moment of
            // the call.
            return new MediaTrackStats
            {
                Timestamp = DateTime.UtcNow,
                Muted = audioStream.InputMuted,
                Stopped = !_started,
                FramesSent = _audioFramesSent.Value,
                FrameRate = _audioFrameStats.FrameRate(UnixTimestamp.UtcNowMillis)
            };
        }

        public MediaTrackStats GetVideoTrackStats()
        {
            var videoStream = _videoStream;
            if (videoStream == null)
            {
                return null;
            }
            // Same as the audio stats, plus the last recorded frame size.
            return new MediaTrackStats
            {
                Timestamp = DateTime.UtcNow,
                Muted = videoStream.InputMuted,
                Stopped = !_started,
                FramesSent = _videoFramesSent.Value,
                FrameRate = _videoFrameStats.FrameRate(UnixTimestamp.UtcNowMillis),
                FrameWidth = _videoFrameWidth,
                FrameHeight = _videoFrameHeight
            };
        }
    }
}
