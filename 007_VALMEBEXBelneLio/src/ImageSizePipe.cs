/*
 * Counterpart of the frame-rate pipe for image size, with null meaning unset: it keeps minimum,
 * maximum, target and current sizes and passes frames through unchanged. Output bounds use the
 * configured sizes or, with StaticOutputSize, the supported sizes, and fall back to the input
 * bounds when null. Before each frame, DoPreProcessFrame adopts TargetOutputSize when it is set
 * and not equivalent to the current Size, calling SizeChanging and SizeChanged around the
 * assignment.
 */
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public class ImageSizePipe : VideoPipe
    {
        /// <summary>
        /// Held so that MinSupportedSize returns the same value on each call.
        /// </summary>
        private Size _Empty = Size.Empty;

        /// <summary>
        /// The given formats are passed to VideoPipe as they are, with no cloning.
        /// </summary>
        public ImageSizePipe(VideoFormat outputFormat)
            : base(outputFormat)
        {
        }

        public ImageSizePipe(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(inputFormat, outputFormat)
        {
        }

        public virtual Size MinSupportedSize
        {
            get { return _Empty; }
        }

        /// <summary>
        /// A null maximum means unset, so MaxOutputSize falls back to the input maximum under
        /// StaticOutputSize.
        /// </summary>
        public virtual Size MaxSupportedSize
        {
            get { return null; }
        }

        private Size _MinSize;

        public bool StaticOutputSize
        {
            get;
            set;
        }

        /// <summary>
        /// The setter writes MinSize, while the getter also applies StaticOutputSize and the null
        /// fallback, so the two can differ.
        /// </summary>
        public override Size MinOutputSize
        {
            get
            {
                var v = StaticOutputSize ? MinSupportedSize : MinSize;
                if (v == null /*Unset*/)
                {
                    v = MinInputSize;
                }
                return v;
            }
            protected set
            {
                MinSize = value;
            }
        }

        public virtual Size MinSize
        {
            get { return ConstraintUtility.Max(_MinSize, MinSupportedSize); }
            set { _MinSize = value; }
        }

        private Size _MaxSize;
        public override Size MaxOutputSize
        {
            get
            {
                var v = StaticOutputSize ? MaxSupportedSize : MaxSize;
                if (v == null /*Unset*/)
                {
                    v = MaxInputSize;
                }
                return v;
            }
            protected set
            {
                MaxSize = value;
            }
        }

        public virtual Size MaxSize
        {
            get { return ConstraintUtility.Min(_MaxSize, MaxSupportedSize); }
            set { _MaxSize = value; }
        }

        private Size _TargetSize;
        public override Size TargetOutputSize
        {
            get
            {
                return TargetSize;
            }
            protected set
            {
                TargetSize = value;
            }
        }

        /// <summary>
        /// Unlike the frame-rate target, an unset target does not fall back to the inputs; only the
        /// clamp to the output bounds applies.
        /// </summary>
        public virtual Size TargetSize
        {
            get { return ConstraintUtility.ClampMin(_TargetSize, MinOutputSize, MaxOutputSize); }
            set { _TargetSize = value; }
        }

        private Size _Size;
        /// <summary>
        /// Clamped only to the supported bounds, not the configured output bounds.
        /// </summary>
        public virtual Size Size {
            get {
                return ConstraintUtility.ClampMin(_Size, MinSupportedSize, MaxSupportedSize);
            }
            protected set {
                _Size = value;
            }
        }

        public override string Label
        {
            get
            {
                return "Image Size Pipe";
            }
        }

        protected virtual void SizeChanging(Size oldSize, Size newSize)
        {
        }

        protected virtual void SizeChanged(Size oldSize, Size newSize)
        {
        }

        protected override void DoPreProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            base.DoPreProcessFrame(frame, inputBuffer);

            var size = Size;
            var targetOutputSize = TargetOutputSize;

            // The comparison uses IsEquivalent rather than reference equality, so a separate
            // instance reported as equivalent causes no change; a null target never triggers one.
            if (targetOutputSize != null && !targetOutputSize.IsEquivalent(size))
            {
                // Nothing is logged on the first assignment, when the current size is null.
                if (size != null)
                {
                    Log.Debug(string.Format("Changing {0} size from {1} to {2}.", Label, size, targetOutputSize));
                }

                // SizeChanging still sees the old Size; SizeChanged runs after it is replaced.
                SizeChanging(size, targetOutputSize);
                Size = targetOutputSize;
                SizeChanged(size, targetOutputSize);
            }
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            RaiseFrame(frame);
        }

        protected override void DoDestroy()
        {
        }
    }
}
