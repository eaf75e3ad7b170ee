/*
 * Turns raw application audio and video buffers into encoded, packetized media streams for one
 * publisher. The constructor chains each source through its processing steps. Audio goes through
 * an optional format converter, an Opus encoder and a packetizer into AudioStream. When video is
 * enabled, BGR frames go through an I420 converter, a VP8 encoder and a packetizer into
 * VideoStream. Start and stop calls change per-medium "wanted" and "started" flags under one lock,
 * and the Consume methods forward buffers only while the matching "started" flag is set.
 */
using System;
using VALMEBEX.BelneLio;

namespace LSWrapperLibrary
{
    /// <summary>
    /// The local media of one published stream (audio/video or screen share): the app's frames enter
    /// through FMAudioSource/FMVideoSource and leave Opus/VP8-encoded through an AudioStream/VideoStream.
    /// </summary>
    internal class UpstreamMedia
    {
        private static readonly ILog _Log = Log.GetLogger(typeof(UpstreamMedia));

        /// <summary>
        /// Guards the four flags below. ConsumeAudio and ConsumeVideo hold it while forwarding, so
        /// once a stop call releases it no further frame reaches that source.
        /// </summary>
        private readonly object _lock = new object();
        private readonly FMAudioSource _audioSource;
        private readonly FMVideoSource _videoSource;
        private readonly AudioTrack _audioTrack;
        private readonly VideoTrack _videoTrack;
        private readonly VALMEBEX.BelneLio.Vp8.Encoder _videoEncoder;
        /// <summary>
        /// "Started" becomes true only when the source's start completed while the medium was still
        /// wanted. The Consume methods check this flag, not the wanted flag.
        /// </summary>
        private bool _audioStarted;
        private bool _videoStarted;
        /// <summary>
        /// "Wanted" is set as soon as a start is requested, and cleared by a stop, a failed start
        /// or Destroy. It makes repeated start or stop calls return at once.
        /// </summary>
        private bool _audioWanted;
        private bool _videoWanted;

        public UpstreamMedia(string name, AVConfig config, bool withVideo)
        {
            Name = name;

            var sourceConfig = new AudioConfig(config.SampleRate, config.ChannelCount);
            var opusConfig = VALMEBEX.BelneLio.Opus.Format.DefaultConfig;
            _audioSource = new FMAudioSource(sourceConfig);
            _audioTrack = new AudioTrack(_audioSource);
            // The Opus chain is built for its default clock rate and channel count, so a converter
            // is inserted only when the app's audio differs in either. Matching input goes
            // straight to the encoder.
            if (sourceConfig.ClockRate != opusConfig.ClockRate || sourceConfig.ChannelCount != opusConfig.ChannelCount)
            {
                _audioTrack.Next(new SoundConverter(sourceConfig, opusConfig));
            }
            _audioTrack.Next(new VALMEBEX.BelneLio.Opus.Encoder(opusConfig)).Next(new VALMEBEX.BelneLio.Opus.Packetizer(opusConfig));
            AudioStream = new AudioStream(_audioTrack);

            if (withVideo)
            {
                // Video input is expected as packed BGR, which is why the converter below starts
                // from Bgr and ConsumeVideo checks for three bytes per pixel.
                _videoSource = new FMVideoSource(new VideoConfig(config.Width, config.Height, config.Fps));
                // Kept in a field so SetVideoMaxBitrate can adjust it after construction.
                _videoEncoder = new VALMEBEX.BelneLio.Vp8.Encoder();
                _videoTrack = new VideoTrack(_videoSource)
                    .Next(new VALMEBEX.BelneLio.Yuv.ImageConverter(VideoFormat.Bgr, VideoFormat.I420))
                    .Next(_videoEncoder)
                    .Next(new VALMEBEX.BelneLio.Vp8.Packetizer());
                VideoStream = new VideoStream(_videoTrack);
            }
        }

        public string Name { get; private set; }

        public AudioStream AudioStream { get; private set; }

        public VideoStream VideoStream { get; private set; }

        public SfuUpstreamConnection Connection { get; set; }

        public bool HasVideo
        {
            // Fixed at construction by the withVideo argument.
            get { return _videoSource != null; }
        }

        /// <summary>
        /// Neither the audio nor the video is wanted any more.
        /// </summary>
        public bool Idle
        {
            get
            {
                lock (_lock)
                {
                    return !_audioWanted && !_videoWanted;
                }
            }
        }

        public Future<object> StartAudio()
        {
            lock (_lock)
            {
                // A second start while audio is already wanted resolves right away, even if the
                // first start has not finished yet.
                if (_audioWanted)
                {
                    return Promise<object>.ResolveNow();
                }
                _audioWanted = true;
            }
            return _audioSource.Start().Then(o =>
            {
                lock (_lock)
                {
                    // Copying the wanted flag means that if StopAudio ran while the start was
                    // pending, forwarding stays off instead of being turned on by the late
                    // completion.
                    _audioStarted = _audioWanted;
                }
            }, ex =>
            {
                lock (_lock)
                {
                    // Clearing the request after a failed start lets a later StartAudio try again
                    // instead of returning early.
                    _audioWanted = false;
                }
            });
        }

        public Future<object> StartVideo()
        {
            if (_videoSource == null)
            {
                // An audio-only publisher has no video source, so the returned future is rejected
                // rather than an exception being thrown.
                return Promise<object>.RejectNow(new Exception(Name + " publishes audio only."));
            }
            lock (_lock)
            {
                if (_videoWanted)
                {
                    return Promise<object>.ResolveNow();
                }
                _videoWanted = true;
            }
            return _videoSource.Start().Then(o =>
            {
                lock (_lock)
                {
                    // Same rule as for audio: a stop during the pending start keeps forwarding
                    // off.
                    _videoStarted = _videoWanted;
                }
            }, ex =>
            {
                lock (_lock)
                {
                    _videoWanted = false;
                }
            });
        }

        public Future<object> StopAudio()
        {
            lock (_lock)
            {
                if (!_audioWanted)
                {
                    return Promise<object>.ResolveNow();
                }
                // Both flags drop before the source is stopped, so frames arriving during the stop
                // are discarded.
                _audioWanted = false;
                _audioStarted = false;
            }
            return _audioSource.Stop();
        }

        public Future<object> StopVideo()
        {
            if (_videoSource == null)
            {
                // Stopping video on an audio-only publisher succeeds without doing anything.
                return Promise<object>.ResolveNow();
            }
            lock (_lock)
            {
                if (!_videoWanted)
                {
                    return Promise<object>.ResolveNow();
                }
                _videoWanted = false;
                _videoStarted = false;
            }
            return _videoSource.Stop();
        }

        public void ConsumeAudio(byte[] buffer, int size)
        {
            lock (_lock)
            {
                // Frames are dropped silently while audio is not started, or when the input is
                // null or empty.
                if (_audioStarted && buffer != null && size > 0)
                {
                    // The size is clamped to the buffer: size 4096 with a 3840-byte buffer
                    // forwards 3840 bytes.
                    _audioSource.ConsumeAudioFrame(buffer, Math.Min(size, buffer.Length));
                }
            }
        }

        public void ConsumeVideo(byte[] buffer, int width, int height)
        {
            lock (_lock)
            {
                if (_videoStarted && buffer != null && width > 0 && height > 0)
                {
                    // A packed BGR frame needs width times height times three bytes, so 640x480
                    // needs 921600. Anything shorter is logged and dropped.
                    if (buffer.Length < width * height * 3)
                    {
                        _Log.Warn(String.Format("{0} video frame of {1} bytes is too small for {2}x{3} BGR.", Name, buffer.Length, width, height));
                        return;
                    }
                    _videoSource.ConsumeVideoFrame(buffer, width, height);
                }
            }
        }

        /// <summary>
        /// Caps the encoder's bitrate (kbps); -1 removes the cap.
        /// </summary>
        public void SetVideoMaxBitrate(int maxBitrate)
        {
            if (_videoEncoder != null)
            {
                // Zero and negative values all become -1, meaning no cap.
                _videoEncoder.MaxBitrate = maxBitrate > 0 ? maxBitrate : -1;
            }
        }

        public void Destroy()
        {
            lock (_lock)
            {
                // Clearing the flags under the lock first stops the Consume methods from feeding
                // the tracks while they are being destroyed.
                _audioWanted = _videoWanted = false;
                _audioStarted = _videoStarted = false;
            }
            _audioTrack.Destroy();
            if (_videoTrack != null)
            {
                _videoTrack.Destroy();
            }
        }
    }
}
