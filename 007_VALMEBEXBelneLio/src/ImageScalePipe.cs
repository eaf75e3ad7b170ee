/*
 * Passes video frames through while tracking a scale value that is bounded by a supported range
 * and an adjustable requested range, with -1 standing for "unset" throughout. When
 * StaticOutputScale is on, the output bounds come from the supported range; otherwise they come
 * from MinScale and MaxScale, and either way a -1 bound is replaced by the input bound. Before
 * each frame, DoPreProcessFrame compares the current Scale with TargetOutputScale and applies a
 * valid change between the ScaleChanging and ScaleChanged hooks.
 */
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public class ImageScalePipe : VideoPipe
    {
        public virtual double MinSupportedScale
        {
            get
            {
                return 0;
            }
        }

        public virtual double MaxSupportedScale
        {
            get
            {
                // The default of -1 means that, when StaticOutputScale is true, MaxOutputScale
                // falls back to MaxInputScale.
                return -1;
            }
        }

        public bool StaticOutputScale { get; set; }

        public override double MinOutputScale
        {
            get
            {
                // With StaticOutputScale set, any MinScale assigned by callers is ignored here,
                // although it is still stored.
                double minOutputScale = StaticOutputScale ? MinSupportedScale : this.MinScale;
                if (minOutputScale == -1)
                {
                    minOutputScale = MinInputScale;
                }
                return minOutputScale;
            }
            protected set
            {
                // Writes through to MinScale, so later reads combine the stored value with
                // MinSupportedScale instead of returning it unchanged.
                this.MinScale = value;
            }
        }

        private double _MinScale = -1;

        public virtual double MinScale
        {
            get
            {
                return ConstraintUtility.Max(_MinScale, MinSupportedScale);
            }
            set
            {
                _MinScale = value;
            }
        }

        public override double MaxOutputScale
        {
            get
            {
                double maxOutputScale = StaticOutputScale ? MaxSupportedScale : this.MaxScale;
                if (maxOutputScale == -1)
                {
                    maxOutputScale = MaxInputScale;
                }
                return maxOutputScale;
            }
            protected set
            {
                this.MaxScale = value;
            }
        }

        private double _MaxScale = -1;

        public virtual double MaxScale
        {
            get
            {
                return ConstraintUtility.Min(_MaxScale, MaxSupportedScale);
            }
            set
            {
                _MaxScale = value;
            }
        }

        public override double TargetOutputScale
        {
            get
            {
                return this.TargetScale;
            }
            protected set
            {
                this.TargetScale = value;
            }
        }

        private double _TargetScale = -1;

        public virtual double TargetScale
        {
            get
            {
                // The target is bounded by the live output bounds, so toggling StaticOutputScale
                // or changing MinScale or MaxScale changes the reported target without touching
                // _TargetScale.
                return ConstraintUtility.ClampMin(_TargetScale, MinOutputScale, MaxOutputScale);
            }
            set
            {
                _TargetScale = value;
            }
        }

        private double _Scale = -1;

        public virtual double Scale
        {
            get
            {
                return ConstraintUtility.ClampMin(_Scale, MinSupportedScale, MaxSupportedScale);
            }
            protected set
            {
                _Scale = value;
            }
        }

        public override string Label
        {
            get
            {
                return "Image Scale Pipe";
            }
        }

        public ImageScalePipe(VideoFormat outputFormat) : base(outputFormat) { }
        public ImageScalePipe(VideoFormat inputFormat, VideoFormat outputFormat) : base(inputFormat, outputFormat) { }

        protected virtual void ScaleChanging(double oldScale, double newScale) { }

        protected virtual void ScaleChanged(double oldScale, double newScale) { }

        protected override void DoPreProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            base.DoPreProcessFrame(frame, inputBuffer);

            var oldScale = Scale;
            var newScale = TargetOutputScale;
            // A target of -1 or 0 is skipped, so Scale keeps its last value, and an equal target
            // does not fire the hooks again on every frame.
            if (newScale > 0 && newScale != oldScale)
            {
                // Skips the log on the first assignment, when Scale is still -1.
                if (oldScale > 0)
                {
                    Log.Debug(string.Format("Changing {0} scale from {1} to {2}.", Label, oldScale.ToString(), newScale.ToString()));
                }
                // The hooks run in this order so that ScaleChanging still sees the old Scale,
                // while ScaleChanged runs after the new value is stored.
                ScaleChanging(oldScale, newScale);
                this.Scale = newScale;
                ScaleChanged(oldScale, newScale);
            }
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            // This class does not alter the frame itself; it forwards the same frame object
            // downstream.
            RaiseFrame(frame);
        }

        protected override void DoDestroy()
        {
        }
    }
}
