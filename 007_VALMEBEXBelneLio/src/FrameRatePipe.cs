/*
 * Passes video frames through unchanged while tracking the frame rate a pipe should produce, where
 * -1 means unset. Output bounds come from the configured MinFrameRate and MaxFrameRate or, with
 * StaticOutputFrameRate, from the supported bounds, and they fall back to the input bounds when
 * unset. The target and current rates fall back to the highest target among the inputs. Before
 * each frame, DoPreProcessFrame adopts the target output rate by calling FrameRateChanging,
 * updating FrameRate and calling FrameRateChanged, in that order, so subclasses such as
 * FrameRateController can reset their own state.
 */
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public class FrameRatePipe : VideoPipe
    {
        /// <summary>
        /// The input and output formats are separate clones of the given format.
        /// </summary>
        public FrameRatePipe(VideoFormat format)
            : base(format.Clone(), format.Clone())
        {
        }

        /// <summary>
        /// Base bounds are a minimum of 0 and a maximum of -1 (unset); subclasses override them to
        /// declare real limits.
        /// </summary>
        public virtual double MinSupportedFrameRate
        {
            get { return 0; }
        }

        public virtual double MaxSupportedFrameRate
        {
            get { return -1; }
        }

        /// <summary>
        /// -1 marks the configured minimum as unset; MinFrameRate combines it with
        /// MinSupportedFrameRate.
        /// </summary>
        private double _MinFrameRate = -1;

        public bool StaticOutputFrameRate
        {
            get;
            set;
        }

        /// <summary>
        /// The setter stores into MinFrameRate, so a value read back can differ, because the getter
        /// also applies StaticOutputFrameRate and the input fallback.
        /// </summary>
        public override double MinOutputFrameRate
        {
            get
            {
                var v = StaticOutputFrameRate ? MinSupportedFrameRate : MinFrameRate;
                if (v == -1 /*Unset*/)
                {
                    v = MinInputFrameRate;
                }
                return v;
            }
            protected set
            {
                MinFrameRate = value;
            }
        }

        /// <summary>
        /// The configured value is combined with MinSupportedFrameRate through
        /// ConstraintUtility.Max before use.
        /// </summary>
        public virtual double MinFrameRate
        {
            get { return ConstraintUtility.Max(_MinFrameRate, MinSupportedFrameRate); }
            set { _MinFrameRate = value; }
        }

        private double _MaxFrameRate = -1;
        public override double MaxOutputFrameRate
        {
            get
            {
                var v = StaticOutputFrameRate ? MaxSupportedFrameRate : MaxFrameRate;
                if (v == -1 /*Unset*/)
                {
                    v = MaxInputFrameRate;
                }
                return v;
            }
            protected set
            {
                MaxFrameRate = value;
            }
        }

        public virtual double MaxFrameRate
        {
            // The configured maximum is combined with MaxSupportedFrameRate through
            // ConstraintUtility.Min.
            get { return ConstraintUtility.Min(_MaxFrameRate, MaxSupportedFrameRate); }
            set { _MaxFrameRate = value; }
        }

        private double _TargetFrameRate = -1;
        public override double TargetOutputFrameRate
        {
            get
            {
                return TargetFrameRate;
            }
            protected set
            {
                TargetFrameRate = value;
            }
        }

        public virtual double TargetFrameRate
        {
            get
            {
                var targetFrameRate = _TargetFrameRate;
                // When no explicit target was set, the largest target among the inputs is taken
                // before clamping to the output bounds.
                if (targetFrameRate == -1 /*Unset*/)
                {
                    foreach (var input in Inputs)
                    {
                        targetFrameRate = ConstraintUtility.Max(targetFrameRate, input.TargetOutputFrameRate);
                    }
                }

                return ConstraintUtility.ClampMin(targetFrameRate, MinOutputFrameRate, MaxOutputFrameRate);
            }
            set
            {
                _TargetFrameRate = value;
            }
        }

        private double _FrameRate = -1;
        public virtual double FrameRate {
            get {
                var frameRate = _FrameRate;
                if (frameRate == -1 /*Unset*/) {
                    foreach (var input in Inputs) {
                        frameRate = ConstraintUtility.Max(frameRate, input.TargetOutputFrameRate);
                    }
                }

                // Unlike TargetFrameRate, the current rate is clamped only to the supported
                // bounds, not the configured output bounds.
                return ConstraintUtility.ClampMin(frameRate, MinSupportedFrameRate, MaxSupportedFrameRate);
            }
            // Protected: DoPreProcessFrame and subclasses change it.
            protected set {
                _FrameRate = value;
            }
        }

        public override string Label
        {
            get
            {
                return "Frame-Rate Pipe";
            }
        }

        protected virtual void FrameRateChanging(double oldFrameRate, double newFrameRate)
        {
        }

        protected virtual void FrameRateChanged(double oldFrameRate, double newFrameRate)
        {
        }

        protected override void DoPreProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            base.DoPreProcessFrame(frame, inputBuffer);

            var frameRate = FrameRate;
            var targetOutputFrameRate = TargetOutputFrameRate;

            // A non-positive target, including the unset -1, leaves the current rate alone; the
            // log line is skipped when the old rate is not positive, such as on the first frame.
            if (targetOutputFrameRate > 0 && targetOutputFrameRate != frameRate)
            {
                if (frameRate > 0)
                {
                    Log.Debug(string.Format("Changing {0} frame-rate from {1}fps to {2}fps.", Label, frameRate, targetOutputFrameRate));
                }

                // FrameRateChanging still sees the old value in FrameRate; FrameRateChanged runs
                // after the assignment.
                FrameRateChanging(frameRate, targetOutputFrameRate);
                FrameRate = targetOutputFrameRate;
                FrameRateChanged(frameRate, targetOutputFrameRate);
            }
        }

        /// <summary>
        /// The base behaviour forwards every frame; FrameRateController overrides this to drop
        /// frames.
        /// </summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            RaiseFrame(frame);
        }

        protected override void DoDestroy()
        {
        }
    }
}
