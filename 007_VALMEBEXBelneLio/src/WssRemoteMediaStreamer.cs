/*
 * Passes encoded media packets from a demuxer into local audio and video streams, and sends key
 * frame requests from the video stream back to the remote side through the manager. The
 * constructor sets the stream directions and subscribes to the video stream's control frames.
 * Start registers OnWssPacket with the demuxer for each positive stream id. Stop unregisters it,
 * detaches the streams and sets a flag that drops any later packets. Each packet becomes an Opus
 * or VP8 frame tagged with its stream id, and its arrival time feeds the jitter and frame rate
 * properties.
 */
namespace VALMEBEX.BelneLio
{
    using VALMEBEX.BelneLio.Opus;
    using VALMEBEX.BelneLio.Vp8;
    using System.Linq;

    internal class WssRemoteMediaStreamer
    {

        static readonly ILog _log = Log.GetLogger(typeof(WssRemoteMediaStreamer));

        /// <summary>
        /// Volatile so that a Stop on one thread is seen by OnWssPacket running on another thread.
        /// </summary>
        private volatile bool _stopped;

        private AudioStream _audioStream;

        private VideoStream _videoStream;

        private WssDemuxer _demuxer;

        private WssManager _manager;

        private int _audioStreamId;

        private int _videoStreamId;

        private string _audioStreamIdString;

        private string _videoStreamIdString;

        private WssFrameStats _videoFrameStats;

        private WssFrameStats _audioFrameStats;

        /// <summary>
        /// Unix milliseconds of the last key frame request sent to the remote side; it starts at
        /// zero, so the first request is sent at once.
        /// </summary>
        private long _lastKeyFrameRequestMillis;

        /// <summary>
        /// Shared by all instances and created on first use by Vp8Format and OpusFormat.
        /// </summary>
        private static VideoFormat _videoFormat;

        private static AudioFormat _audioFormat;

        public WssRemoteMediaStreamer(AudioStream audioStream, VideoStream videoStream, WssDemuxer demuxer, WssManager manager, int audioStreamId, int videoStreamId)
        {
            _audioStream = audioStream;
            if (_audioStream != null)
            {
                // The local direction copies the stream's capability, and the remote direction
                // takes the matching opposite: receive-only pairs with a send-only remote. Any
                // other capability leaves RemoteDirection unchanged.
                _audioStream.LocalDirection = _audioStream.DirectionCapabilities;
                if (_audioStream.DirectionCapabilities == StreamDirection.ReceiveOnly)
                {
                    _audioStream.RemoteDirection = StreamDirection.SendOnly;
                }
                else if (_audioStream.DirectionCapabilities == StreamDirection.SendReceive)
                {
                    _audioStream.RemoteDirection = StreamDirection.SendReceive;
                }
                // Stats exist only for streams that were given, which is why the jitter and frame
                // rate properties return 0 when they are null.
                _audioFrameStats = new WssFrameStats(120);
            }

            _videoStream = videoStream;
            if (_videoStream != null)
            {
                _videoStream.LocalDirection = _videoStream.DirectionCapabilities;
                if (_videoStream.DirectionCapabilities == StreamDirection.ReceiveOnly)
                {
                    _videoStream.RemoteDirection = StreamDirection.SendOnly;
                }
                else if (_videoStream.DirectionCapabilities ==  StreamDirection.SendReceive)
                {
                    _videoStream.RemoteDirection = StreamDirection.SendReceive;
                }
                _videoStream.OnRaiseControlFrames += VideoStreamOnRaiseControlFrames;
                _videoFrameStats = new WssFrameStats(120);
            }

            _demuxer = demuxer;
            _manager = manager;
            _audioStreamId = audioStreamId;
            _videoStreamId = videoStreamId;
            _audioStreamIdString = _audioStreamId.ToString();
            _videoStreamIdString = _videoStreamId.ToString();
        }

        /// <summary>
        /// Sends at most one key frame request per batch: the loop stops at the first FIR, PLI or
        /// LRR frame, and the request goes out only if more than 5000 ms have passed since the last
        /// one. For example, after a request at 0 ms, one at 4000 ms is dropped and one at 5001 ms
        /// is sent.
        /// </summary>
        private void VideoStreamOnRaiseControlFrames(MediaControlFrame[] controlFrames)
        {
            if (controlFrames != null && controlFrames.Length > 0)
            {
                var now = UnixTimestamp.UtcNowMillis;
                var cont = true;
                for (var i = 0; cont && i < controlFrames.Length; i++)
                {
                    var frame = controlFrames[i];
                    if (frame is FirControlFrame || frame is PliControlFrame || frame is LrrControlFrame)
                    {
                        cont = false;
                        if (now - _lastKeyFrameRequestMillis > 5000)
                        {
                            _log.Debug("Keyframe requested from stream, requesting from remote.");
                            _lastKeyFrameRequestMillis = now;
                            _manager.RequestRemoteKeyFrame(_videoStreamId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Both ids use the same handler, and OnWssPacket tells them apart by StreamId; an id of
        /// zero or less means that stream is not subscribed.
        /// </summary>
        internal void Start()
        {
            if (_audioStreamId > 0)
            {
                _demuxer.AddOnEncodedFrameReceived(_audioStreamId.ToString(), OnWssPacket);
            }

            if (_videoStreamId > 0)
            {
                _demuxer.AddOnEncodedFrameReceived(_videoStreamId.ToString(), OnWssPacket);
            }
        }

        internal void OnWssPacket(WssMediaPacket mediaPacket)
        {
            if (!_stopped)
            {
                // The fields are copied into locals because Stop can set them to null while a
                // packet is still being handled.
                var audioStream = _audioStream;
                var videoStream = _videoStream;
                // Audio is checked first, so if both ids are equal, every packet goes to the audio
                // stream.
                if (audioStream != null && mediaPacket.StreamId == _audioStreamId)
                {
                    var audioFrame = CreateAudioFrame(mediaPacket, _audioStreamId, _audioStreamIdString);
                    audioStream.ReceiveFrame(audioFrame);
                    _audioFrameStats.FrameReceived(UnixTimestamp.UtcNowMillis);
                }
                else if (videoStream != null && mediaPacket.StreamId == _videoStreamId)
                {
                    var videoFrame = CreateVideoFrame(mediaPacket, _videoStreamId, _videoStreamIdString);
                    videoStream.ReceiveFrame(videoFrame);
                    _videoFrameStats.FrameReceived(UnixTimestamp.UtcNowMillis);
                }
                else
                {
                    _log.Warn("Unknown mediaPacket for StreamId " + mediaPacket.StreamId);
                }
            }
        }

        private static VideoFrame CreateVideoFrame(WssMediaPacket wssMediaPacket, int ssrc, string streamId)
        {
            var buffer = new VideoBuffer(-1, -1, wssMediaPacket.Payload, Vp8Format());
            // The integer stream id is used as the synchronization source, and its string form is
            // used as the RTP stream id.
            return new VideoFrame(buffer) { SynchronizationSource = ssrc, RtpStreamId = streamId };
        }

        private static AudioFrame CreateAudioFrame(WssMediaPacket wssMediaPacket, int ssrc, string streamId)
        {
            var buffer = new AudioBuffer(wssMediaPacket.Payload, OpusFormat());
            return new AudioFrame(-1, buffer) { SynchronizationSource = ssrc, RtpStreamId = streamId };
        }

        private static VideoFormat Vp8Format()
        {
            if (_videoFormat == null)
            {
                _videoFormat = new VALMEBEX.BelneLio.Vp8.Format();
            }
            return _videoFormat;
        }

        private static AudioFormat OpusFormat()
        {
            if (_audioFormat == null)
            {
                _audioFormat = new VALMEBEX.BelneLio.Opus.Format();
            }
            return _audioFormat;
        }

        internal void Stop()
        {
            // The flag is set before unsubscribing, so packets that arrive while the handlers are
            // being removed are dropped.
            _stopped = true;
            if (_demuxer != null)
            {
                if (_audioStreamId > 0)
                {
                    _demuxer.RemoveOnEncodedFrameReceived(_audioStreamId.ToString(), OnWssPacket);
                }

                if (_videoStreamId > 0)
                {
                    _demuxer.RemoveOnEncodedFrameReceived(_videoStreamId.ToString(), OnWssPacket);
                }
            }
            _audioStream = null;
            if (_videoStream != null)
            {
                // Removing the handler stops key frame requests from reaching the manager after
                // Stop.
                _videoStream.OnRaiseControlFrames -= VideoStreamOnRaiseControlFrames;
                _videoStream = null;
            }
        }

        public long VideoJitter
        {
            get
            {
                if (_videoFrameStats == null)
                {
                    return 0;
                }

                return _videoFrameStats.Jitter;
            }
        }

        public long AudioJitter
        {
            get
            {
                if (_audioFrameStats == null)
                {
                    return 0;
                }

                return _audioFrameStats.Jitter;
            }
        }

        /// <summary>
        /// The frame rate is measured against the current time, so it is computed anew on each read
        /// rather than cached.
        /// </summary>
        public long VideoFrameRate => _videoFrameStats != null ? _videoFrameStats.FrameRate(UnixTimestamp.UtcNowMillis) : 0;

        public long AudioFrameRate => _audioFrameStats != null ? _audioFrameStats.FrameRate(UnixTimestamp.UtcNowMillis) : 0;
    }
}
