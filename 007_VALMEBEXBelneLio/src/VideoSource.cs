using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of video sources: a media source of video frames with output constraints on
    /// scale, frame rate and size.
    /// </summary>
    public abstract class VideoSource : MediaSource<IVideoOutput, IVideoInput, IVideoInputCollection, VideoSource, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IVideoOutput
    {
        /// <summary>
        /// Content is derived from this value, so it follows VideoType.Unknown until a subclass
        /// sets the type.
        /// </summary>
        private VideoType _VideoType = VideoType.Unknown;

        /// <summary>
        /// Gets or sets the video type.
        /// </summary>
        public virtual VideoType VideoType
        {
            get { return _VideoType; }
            protected set { _VideoType = value; }
        }

        /// <summary>
        /// Gets the content of this media.
        /// </summary>
        public override string Content
        {
            get { return VideoContent.FromVideoType(VideoType); }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoSource"/> class.
        /// </summary>
        /// <param name="outputFormat">The output format.</param>
        public VideoSource(VideoFormat outputFormat)
            : base(outputFormat)
        {
        }

        /// <summary>
        /// Creates an input collection.
        /// </summary>
        protected override IVideoInputCollection CreateInputCollection(IVideoOutput output)
        {
            return new IVideoInputCollection(output);
        }

        /// <summary>
        /// Gets whether this output is over-constrained.
        /// </summary>
        public override bool OverConstrainedOutput
        {
            // True when any single range is over-constrained, including the ranges the base class
            // checks.
            get { return base.OverConstrainedOutput || OverConstrainedOutputScale || OverConstrainedOutputFrameRate || OverConstrainedOutputSize; }
        }

        private double _MinOutputScale = -1;

        /// <summary>
        /// Gets or sets the minimum output scale (-1: unspecified).
        /// </summary>
        public virtual double MinOutputScale
        {
            get { return _MinOutputScale; }
            protected set { _MinOutputScale = value; }
        }

        private double _MaxOutputScale = -1;

        /// <summary>
        /// Gets or sets the maximum output scale (-1: unspecified).
        /// </summary>
        public virtual double MaxOutputScale
        {
            get { return _MaxOutputScale; }
            protected set { _MaxOutputScale = value; }
        }

        private double _TargetOutputScale = -1;

        /// <summary>
        /// Gets or sets the target output scale (-1: unspecified), clamped to the minimum and maximum.
        /// </summary>
        public virtual double TargetOutputScale
        {
            // The stored target is kept as set and clamped on every read. Changing the minimum or
            // maximum later moves the returned target without setting it again.
            get { return ConstraintUtility.ClampMin(_TargetOutputScale, MinOutputScale, MaxOutputScale); }
            protected set { _TargetOutputScale = value; }
        }

        /// <summary>
        /// Gets whether the output scale is over-constrained (minimum above maximum).
        /// </summary>
        public bool OverConstrainedOutputScale
        {
            get { return ConstraintUtility.OverConstrained(MinOutputScale, MaxOutputScale); }
        }

        private double _MinOutputFrameRate = -1;

        /// <summary>
        /// Gets or sets the minimum output frame rate (-1: unspecified).
        /// </summary>
        public virtual double MinOutputFrameRate
        {
            get { return _MinOutputFrameRate; }
            protected set { _MinOutputFrameRate = value; }
        }

        private double _MaxOutputFrameRate = -1;

        /// <summary>
        /// Gets or sets the maximum output frame rate (-1: unspecified).
        /// </summary>
        public virtual double MaxOutputFrameRate
        {
            get { return _MaxOutputFrameRate; }
            protected set { _MaxOutputFrameRate = value; }
        }

        private double _TargetOutputFrameRate = -1;

        /// <summary>
        /// Gets or sets the target output frame rate (-1: unspecified), clamped to the minimum and maximum.
        /// </summary>
        public virtual double TargetOutputFrameRate
        {
            get { return ConstraintUtility.ClampMin(_TargetOutputFrameRate, MinOutputFrameRate, MaxOutputFrameRate); }
            protected set { _TargetOutputFrameRate = value; }
        }

        /// <summary>
        /// Gets whether the output frameRate is over-constrained (minimum above maximum).
        /// </summary>
        public bool OverConstrainedOutputFrameRate
        {
            get { return ConstraintUtility.OverConstrained(MinOutputFrameRate, MaxOutputFrameRate); }
        }

        /// <summary>
        /// Here null means unspecified, unlike the -1 used for scale and frame rate.
        /// </summary>
        private Size _MinOutputSize = null;

        /// <summary>
        /// Gets or sets the minimum output size (null: unspecified).
        /// </summary>
        public virtual Size MinOutputSize
        {
            get { return _MinOutputSize; }
            protected set { _MinOutputSize = value; }
        }

        private Size _MaxOutputSize = null;

        /// <summary>
        /// Gets or sets the maximum output size (null: unspecified).
        /// </summary>
        public virtual Size MaxOutputSize
        {
            get { return _MaxOutputSize; }
            protected set { _MaxOutputSize = value; }
        }

        private Size _TargetOutputSize = null;

        /// <summary>
        /// Gets or sets the target output size (null: unspecified), clamped to the minimum and maximum.
        /// </summary>
        public virtual Size TargetOutputSize
        {
            get { return ConstraintUtility.ClampMin(_TargetOutputSize, MinOutputSize, MaxOutputSize); }
            protected set { _TargetOutputSize = value; }
        }

        /// <summary>
        /// Gets whether the output size is over-constrained (minimum above maximum).
        /// </summary>
        public bool OverConstrainedOutputSize
        {
            get { return ConstraintUtility.OverConstrained(MinOutputSize, MaxOutputSize); }
        }

        /// <summary>
        /// Gets the min output width (-1: unspecified).
        /// </summary>
        public virtual int MinOutputWidth
        {
            get { return ConstraintUtility.GetWidth(MinOutputSize); }
        }

        /// <summary>
        /// Gets the max output width (-1: unspecified).
        /// </summary>
        public virtual int MaxOutputWidth
        {
            get { return ConstraintUtility.GetWidth(MaxOutputSize); }
        }

        /// <summary>
        /// Gets the target output width (-1: unspecified).
        /// </summary>
        public virtual int TargetOutputWidth
        {
            get { return ConstraintUtility.GetWidth(TargetOutputSize); }
        }

        /// <summary>
        /// Gets the min output height (-1: unspecified).
        /// </summary>
        public virtual int MinOutputHeight
        {
            get { return ConstraintUtility.GetHeight(MinOutputSize); }
        }

        /// <summary>
        /// Gets the max output height (-1: unspecified).
        /// </summary>
        public virtual int MaxOutputHeight
        {
            get { return ConstraintUtility.GetHeight(MaxOutputSize); }
        }

        /// <summary>
        /// Gets the target output height (-1: unspecified).
        /// </summary>
        public virtual int TargetOutputHeight
        {
            get { return ConstraintUtility.GetHeight(TargetOutputSize); }
        }

        /// <summary>
        /// Gets or sets the min output encoding, including scale, frame rate and size.
        /// </summary>
        public override EncodingInfo MinOutputEncoding
        {
            get
            {
                // Scale, frame rate and size in the returned encoding always come from this
                // class's properties, whatever the base encoding holds for them.
                var result = base.MinOutputEncoding;
                if (result != null)
                {
                    result.Scale = MinOutputScale;
                    result.FrameRate = MinOutputFrameRate;
                    result.Size = MinOutputSize;
                }
                return result;
            }
            protected set
            {
                // The base value is set first. A null encoding then resets all three limits to
                // unspecified (-1, -1, null).
                base.MinOutputEncoding = value;
                if (value == null)
                {
                    MinOutputScale = -1;
                    MinOutputFrameRate = -1;
                    MinOutputSize = null;
                }
                else
                {
                    MinOutputScale = value.Scale;
                    MinOutputFrameRate = value.FrameRate;
                    MinOutputSize = value.Size;
                }
            }
        }

        /// <summary>
        /// Gets or sets the max output encoding, including scale, frame rate and size.
        /// </summary>
        public override EncodingInfo MaxOutputEncoding
        {
            get
            {
                var result = base.MaxOutputEncoding;
                if (result != null)
                {
                    result.Scale = MaxOutputScale;
                    result.FrameRate = MaxOutputFrameRate;
                    result.Size = MaxOutputSize;
                }
                return result;
            }
            protected set
            {
                base.MaxOutputEncoding = value;
                if (value == null)
                {
                    MaxOutputScale = -1;
                    MaxOutputFrameRate = -1;
                    MaxOutputSize = null;
                }
                else
                {
                    MaxOutputScale = value.Scale;
                    MaxOutputFrameRate = value.FrameRate;
                    MaxOutputSize = value.Size;
                }
            }
        }

        /// <summary>
        /// Gets or sets the target output encoding, including scale, frame rate and size.
        /// </summary>
        public override EncodingInfo TargetOutputEncoding
        {
            get
            {
                var result = base.TargetOutputEncoding;
                if (result != null)
                {
                    // These are the clamped targets, so a target set outside the limits reads back
                    // inside them.
                    result.Scale = TargetOutputScale;
                    result.FrameRate = TargetOutputFrameRate;
                    result.Size = TargetOutputSize;
                }
                return result;
            }
            protected set
            {
                base.TargetOutputEncoding = value;
                if (value == null)
                {
                    TargetOutputScale = -1;
                    TargetOutputFrameRate = -1;
                    TargetOutputSize = null;
                }
                else
                {
                    TargetOutputScale = value.Scale;
                    TargetOutputFrameRate = value.FrameRate;
                    TargetOutputSize = value.Size;
                }
            }
        }

        private int _LastRaiseWidth = -1;
        private int _LastRaiseHeight = -1;

        /// <summary>
        /// Raised when the size of the raised frames changes.
        /// </summary>
        public event Action1<Size> OnRaiseSizeChange;

        /// <summary>
        /// Raises a frame, signalling size changes first.
        /// </summary>
        protected override void RaiseFrame(VideoFrame frame)
        {
            // A frame without a last buffer neither raises nor records a size change, but it is
            // still passed on below.
            var buffer = frame.LastBuffer;
            if (buffer != null)
            {
                var width = buffer.Width;
                var height = buffer.Height;
                // The initial -1 values make the first frame with a buffer raise the event for any
                // size other than -1 by -1.
                if (width != _LastRaiseWidth || height != _LastRaiseHeight)
                {
                    // Copying the delegate first keeps an unsubscribe on another thread from
                    // clearing it between the null check and the call.
                    var raiseSizeChange = OnRaiseSizeChange;
                    if (raiseSizeChange != null)
                    {
                        raiseSizeChange.Invoke(new Size(width, height));
                    }
                    // The last size is recorded even when nobody is subscribed. A handler added
                    // later therefore hears only the next change, not the current size.
                    _LastRaiseWidth = width;
                    _LastRaiseHeight = height;
                }
            }
            // Subscribers hear of a new size before this frame goes on to the outputs.
            base.RaiseFrame(frame);
        }

        /// <summary>
        /// Determines whether an output accepts frames from this source, given scale, frame rate and size constraints.
        /// </summary>
        protected override bool OutputCanProcessFrame(IVideoInput output)
        {
            // An output is refused only when its input range and this source's output range cannot
            // overlap. A bound of -1 on either side places no limit. For example, a maximum output
            // scale of 0.5 against a minimum input scale of 0.75 refuses the output, while a
            // maximum output scale of -1 accepts it.
            if (!base.OutputCanProcessFrame(output))
            {
                return false;
            }

            var maxOutputScale = MaxOutputScale;
            var minInputScale = output.MinInputScale;
            if (minInputScale != -1 && maxOutputScale != -1 && minInputScale > maxOutputScale)
            {
                return false;
            }
            var minOutputScale = MinOutputScale;
            var maxInputScale = output.MaxInputScale;
            if (maxInputScale != -1 && minOutputScale != -1 && maxInputScale < minOutputScale)
            {
                return false;
            }

            // Frame rates follow the same rule as scale. A source limited to at least 30 fps is
            // refused by an input that takes at most 15, and a -1 on either side skips the check.
            var maxOutputFrameRate = MaxOutputFrameRate;
            var minInputFrameRate = output.MinInputFrameRate;
            if (minInputFrameRate != -1 && maxOutputFrameRate != -1 && minInputFrameRate > maxOutputFrameRate)
            {
                return false;
            }
            var minOutputFrameRate = MinOutputFrameRate;
            var maxInputFrameRate = output.MaxInputFrameRate;
            if (maxInputFrameRate != -1 && minOutputFrameRate != -1 && maxInputFrameRate < minOutputFrameRate)
            {
                return false;
            }

            var maxOutputSize = MaxOutputSize;
            var minInputSize = output.MinInputSize;
            // Sizes are compared one dimension at a time. A null size skips both checks, while a
            // width or height of -1 skips only that dimension. A maximum output of 640x480 against
            // a minimum input of 1280x720 fails on width alone.
            if (minInputSize != null && maxOutputSize != null)
            {
                if (minInputSize.Width != -1 && maxOutputSize.Width != -1 && minInputSize.Width > maxOutputSize.Width)
                {
                    return false;
                }
                if (minInputSize.Height != -1 && maxOutputSize.Height != -1 && minInputSize.Height > maxOutputSize.Height)
                {
                    return false;
                }
            }
            var minOutputSize = MinOutputSize;
            var maxInputSize = output.MaxInputSize;
            if (maxInputSize != null && minOutputSize != null)
            {
                if (maxInputSize.Width != -1 && minOutputSize.Width != -1 && maxInputSize.Width < minOutputSize.Width)
                {
                    return false;
                }
                if (maxInputSize.Height != -1 && minOutputSize.Height != -1 && maxInputSize.Height < minOutputSize.Height)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
