namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Drops frames that arrive sooner than one frame duration after the last emitted frame. At
    /// frame rate 0, every frame is dropped.
    /// </summary>
    public class FrameRateController : FrameRatePipe
    {
        public FrameRateController(VideoFormat format)
            : base(format)
        {
        }

        long _LastTimestamp = -1;
        private SmoothingContext _FrameDurationContext;

        public override string Label
        {
            get
            {
                return "Frame-Rate Controller";
            }
        }

        protected override void FrameRateChanged(double oldFrameRate, double newFrameRate)
        {
            base.FrameRateChanged(oldFrameRate, newFrameRate);

            // Forces the smoothing to restart from the new frame duration on the next frame.
            _FrameDurationContext = null;
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            var frameRate = FrameRate;

            // Any frame rate is acceptable, or the frame rate is outside the 
            // accepted range, so emit the frame.
            if (frameRate == -1 /*Unset*/)
            {
                // Clearing this makes the first frame after a rate is set pass immediately.
                _LastTimestamp = -1;
                RaiseFrame(frame);
                return;
            }

            // Zero frame rate cannot be accepted.
            if (frameRate != 0)
            {

                // Calculate the duration of each frame.
                double frameDuration = 1e7 / frameRate;

                if (_FrameDurationContext == null)
                {
                    // Durations are 1e7 units per second; 30 fps gives about 333,333 per frame.
                    _FrameDurationContext = new SmoothingContext(SmoothingContext.DefaultSmoothingFactor, frameDuration);
                }

                long timestamp = ManagedStopwatch.GetTimestamp();

                // The first timed frame is always emitted and starts the interval.
                if (_LastTimestamp == -1)
                {
                    _LastTimestamp = timestamp;
                    RaiseFrame(frame);
                }
                // Emit only if enough time while frame rate as passed.
                else
                {
                    // Calculate the elapsed time.
                    long elapsed = timestamp - _LastTimestamp;

                    if (_FrameDurationContext.TestValue(elapsed) >= frameDuration)
                    {
                        // Only intervals between emitted frames are fed into the smoothing.
                        _FrameDurationContext.ProcessValue(elapsed);
                        _LastTimestamp = timestamp;
                        RaiseFrame(frame);
                    }
                    else
                    {
                        // Drop the frame.
                    }
                }
            }
        }

        protected override void DoDestroy()
        {
        }

    }
}
