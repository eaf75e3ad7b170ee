/*
 * Base class for video decoders: it holds back decoding until a keyframe arrives and keeps
 * decoded-frame statistics. While DelayDecode is true, DoProcessFrame asks the subclass's
 * IsKeyFrame about each input buffer. A keyframe ends the wait. Any other frame makes
 * SendKeyFrameRequest raise a PLI or FIR control frame, which also starts the wait again. Decoded
 * frames leave through RaiseFrame, which counts them, updates a frame rate measured over windows
 * of at least one second, records the frame size and raises a single FrameDecoded stat.
 * DoProcessTrackStatsFromInput copies these values into the track stats.
 */
using System;
using System.Text;
using System.Threading;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A video decoder.
    /// </summary>
    public abstract class VideoDecoder : VideoPipe
    {
        /// <summary>
        /// Volatile. 
        /// </summary>
        volatile private bool KeyFrameReceived;
        /// <summary>
        /// Volatile. 
        /// </summary>
        volatile private bool KeyFrameEverReceived;

        #region "Properties"

        /// <summary>
        /// Defaults to true, so a new decoder waits for a keyframe, because KeyFrameReceived starts
        /// out false.
        /// </summary>
        private bool _DelayDecodeOnPendingKeyFrame = true;

        public bool DelayDecodeOnPendingKeyFrame
        {
            get { return _DelayDecodeOnPendingKeyFrame; }
            set { _DelayDecodeOnPendingKeyFrame = value; }
        }

        /// <summary>
        /// True while waiting is enabled and no keyframe has arrived since the last keyframe
        /// request or since construction. Setting DelayDecodeOnPendingKeyFrame to false makes this
        /// false whatever has been received.
        /// </summary>
        protected bool DelayDecode
        {
            get
            {
                return (DelayDecodeOnPendingKeyFrame && !KeyFrameReceived);
            }
        }

        #endregion

        #region "Constructors"

        /// <param name="inputFormat">An input format.</param>
        /// <param name="outputFormat">An output format.</param>
        public VideoDecoder(VideoFormat inputFormat, VideoFormat outputFormat)
            : this(inputFormat, outputFormat, null)
        { }

        internal VideoDecoder(VideoFormat inputFormat, VideoFormat outputFormat, LogContext logContext)
            : base(inputFormat, outputFormat, logContext)
        { }

        #endregion

        #region "Methods"

        /// <summary>
        /// Only does the keyframe bookkeeping; nothing here decodes or raises a frame. The checks
        /// run only while DelayDecode is true, so once a keyframe has been seen, later buffers are
        /// not inspected until a new request starts the wait again.
        /// </summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            if (DelayDecode)
            {
                if (IsKeyFrame(inputBuffer.DataBuffer))
                {
                    KeyFrameReceived = true;
                    // The first keyframe ever seen is only recorded; every later keyframe that
                    // ends a wait increments the input's CCM sequence number, when an input is
                    // connected.
                    if (!KeyFrameEverReceived)
                    {
                        KeyFrameEverReceived = true;
                    }
                    else
                    {
                        var input = Input;
                        if (input != null)
                        {
                            input.IncrementCcmSequenceNumber();
                        }
                    }
                }
                else
                {
                    // No deduplication: each non-key buffer that arrives during the wait sends
                    // another request.
                    SendKeyFrameRequest("Decoder needs keyframe.");
                }
            }
        }

        /// <summary>
        /// Used only while DelayDecode is true.
        /// </summary>
        protected abstract bool IsKeyFrame(DataBuffer dataBuffer);

        /// <summary>
        /// The decoder reports -1 for all four bitrate bounds.
        /// </summary>
        public override int MinInputBitrate
        {
            get
            {
                return -1;
            }
        }

        public override int MaxInputBitrate
        {
            get
            {
                return -1;
            }
        }

        public override int MinOutputBitrate
        {
            get
            {
                return -1;
            }
        }

        public override int MaxOutputBitrate
        {
            get
            {
                return -1;
            }
        }

        /// <summary>
        /// -1 means no frame-rate window has been opened yet; the first RaiseFrame opens one.
        /// </summary>
        private long _LastFrameRateUpdateTimestamp = -1;

        private long _LastFrameRateCount = 0;

        /// <summary>
        /// Counts the frame first, then updates FrameRate once at least TicksPerSecond ticks have
        /// passed since the window opened. The rate is frames decoded since the window start, times
        /// TicksPerSecond, divided by the elapsed ticks. Example: 45 frames counted over 1.5
        /// seconds' worth of ticks gives 30. The first window starts at a count of 0 even though
        /// this frame is already counted, so that frame is included.
        /// </summary>
        protected override void RaiseFrame(VideoFrame frame)
        {
            _FramesDecoded.Increment();

            var timestamp = ManagedStopwatch.GetTimestamp();
            if (_LastFrameRateUpdateTimestamp == -1)
            {
                _LastFrameRateCount = 0;
                _LastFrameRateUpdateTimestamp = timestamp;
            }
            else
            {
                var timespan = timestamp - _LastFrameRateUpdateTimestamp;
                // Below one second nothing is recomputed, so FrameRate stays 0 until the first
                // full window and keeps its last value between updates.
                if (timespan >= Constants.TicksPerSecond)
                {
                    var entryFramesDecoded = FramesDecoded;
                    FrameRate = (entryFramesDecoded - _LastFrameRateCount) * Constants.TicksPerSecond / (double)timespan;
                    _LastFrameRateCount = entryFramesDecoded;
                    _LastFrameRateUpdateTimestamp = timestamp;
                }
            }

            // The size comes from the frame's last buffer, so it reflects the decoded output.
            FrameWidth = frame.LastBuffer.Width;
            FrameHeight = frame.LastBuffer.Height;
            // Raised once per decoder instance, using the same stopwatch reading as the rate
            // window.
            if (!_FirstFrameDecoded)
            {
                _FirstFrameDecoded = true;
                RaiseControlFrame(new StatControlFrame { Type = StatControlFrameType.FrameDecoded, Timestamp = timestamp });
            }

            base.RaiseFrame(frame);
        }

        private bool _FirstFrameDecoded = false;

        /// <summary>
        /// Sends a FIR, carrying the input's current CCM sequence number, only when no keyframe has
        /// ever been seen and an input is connected. Otherwise it sends a PLI. In both cases
        /// KeyFrameReceived is cleared afterwards, so DelayDecode turns true again if waiting is
        /// enabled.
        /// </summary>
        protected void SendKeyFrameRequest(string reason)
        {
            var input = Input;
            if (KeyFrameEverReceived || input == null)
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose(string.Format("Video decoder raising picture loss indication (PLI). {0}", reason));
                }

                RaiseControlFrame(new PliControlFrame());
            }
            else
            {
                if (Log.IsVerboseEnabled)
                {
                    Log.Verbose(string.Format("Video decoder raising full intra request (FIR). {0}", reason));
                }

                RaiseControlFrame(new FirControlFrame(input.GetCcmSequenceNumber()));
            }

            // Prevent additional picture loss indications until a keyframe is received.
            KeyFrameReceived = false;
        }

        /// <summary>
        /// Incremented in RaiseFrame; read through FramesDecoded, which feeds both the rate
        /// calculation and the track stats.
        /// </summary>
        private AtomicLong _FramesDecoded = new AtomicLong();

        public int FrameWidth { get; private set; }

        public int FrameHeight { get; private set; }

        public double FrameRate { get; private set; }

        public long FramesDecoded { get { return _FramesDecoded.Value; } }

        /// <summary>
        /// Base fields are filled first, then the decoder's size, rate and decoded count are
        /// written on top.
        /// </summary>
        protected override void DoProcessTrackStatsFromInput(MediaTrackStats trackStats)
        {
            base.DoProcessTrackStatsFromInput(trackStats);

            trackStats.FrameWidth = FrameWidth;
            trackStats.FrameHeight = FrameHeight;
            trackStats.FrameRate = FrameRate;
            trackStats.FramesDecoded = FramesDecoded;
        }

        #endregion
    }
}
