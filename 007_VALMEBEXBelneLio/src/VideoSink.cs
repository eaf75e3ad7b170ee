using System.Text;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Represents a video sink base class.
    /// </summary>
    public abstract class VideoSink : MediaSink<IVideoOutput, IVideoOutputCollection, IVideoInput, VideoSink, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IVideoInput {
        /// <summary>
        /// The video type.
        /// </summary>
        private VideoType _VideoType = VideoType.Unknown;

        /// <summary>
        /// Gets or sets the video type.
        /// </summary>
        /// <value>
        /// The video type.
        /// </value>
        public virtual VideoType VideoType {
            get {
                var result = _VideoType;
                // An explicitly set type wins. Otherwise the first input reporting a known type is
                // used. With no inputs, or only unknown ones, Unknown is returned.
                if (result == VideoType.Unknown) {
                    foreach (var output in Inputs) {
                        result = output.VideoType;
                        if (result != VideoType.Unknown) {
                            break;
                        }
                    }
                }
                return result;
            }
            protected set {
                _VideoType = value;
            }
        }

        /// <summary>
        /// Gets the content of this media.
        /// </summary>
        /// <value>
        /// The content of this media.
        /// </value>
        public override string Content {
            get {
                // Content follows VideoType, including its fallback to the inputs' type.
                return VideoContent.FromVideoType(VideoType);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoSink" /> class.
        /// </summary>
        public VideoSink()
            : base() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoSink"/> class.
        /// </summary>
        /// <param name="inputFormat">The input format.</param>
        public VideoSink(VideoFormat inputFormat)
            : base(inputFormat) {
        }

        /// <summary>
        /// Returns a new instance of an output video pipe collection.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>
        /// A new instance of an output video pipe collection.
        /// </returns>
        protected override IVideoOutputCollection CreateOutputCollection(IVideoInput input) {
            return new IVideoOutputCollection(input);
        }

        /// <summary>
        /// Returns whether or not this input is over constrained.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this input is over constrained; otherwise, <c>false</c>.
        /// </value>
        public override bool OverConstrainedInput {
            get {
                // Width and height are not checked separately, since they derive from the same min
                // and max sizes that OverConstrainedInputSize compares.
                return base.OverConstrainedInput || OverConstrainedInputScale || OverConstrainedInputFrameRate || OverConstrainedInputSize;
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether or not the scale is over constrained.
        /// </summary>
        /// <value><c>true</c> if the scale is over constrained, <c>false</c> otherwise.</value>
        public virtual bool OverConstrainedScale {
            get {
                // The public check is virtual while the input check is not, so an override here
                // does not change what OverConstrainedInput reports.
                return OverConstrainedInputScale;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the scale is over constrained.
        /// </summary>
        /// <value><c>true</c> if the scale is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedInputScale {
            get {
                return ConstraintUtility.OverConstrained(MinInputScale, MaxInputScale);
            }
        }

        /// <summary>
        /// The minimum input scale.
        /// </summary>
        private double _MinInputScale = -1;

        /// <summary>
        /// Gets or sets the minimum input scale. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum input scale.</value>
        public virtual double MinInputScale {
            get {
                var result = _MinInputScale;
                // Only when no local minimum is set (-1) is it combined across all inputs with
                // Max, starting from -1. With no inputs the result stays -1.
                if (result == -1) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Max(result, output.MinOutputScale);
                    }
                }
                return result;
            }
            protected set {
                _MinInputScale = value;
            }
        }

        /// <summary>
        /// The maximum input scale.
        /// </summary>
        private double _MaxInputScale = -1;

        /// <summary>
        /// Gets or sets the maximum input scale. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum input scale.</value>
        public virtual double MaxInputScale {
            get {
                var result = _MaxInputScale;
                // Only when no local maximum is set (-1) is it combined across all inputs with
                // Min, starting from -1. With no inputs the result stays -1.
                if (result == -1) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Min(result, output.MaxOutputScale);
                    }
                }
                return result;
            }
            protected set {
                _MaxInputScale = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the frame rate is over constrained.
        /// </summary>
        /// <value><c>true</c> if the frame rate is over constrained, <c>false</c> otherwise.</value>
        public virtual bool OverConstrainedFrameRate {
            get {
                return OverConstrainedInputFrameRate;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the frame rate is over constrained.
        /// </summary>
        /// <value><c>true</c> if the frame rate is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedInputFrameRate {
            get {
                return ConstraintUtility.OverConstrained(MinInputFrameRate, MaxInputFrameRate);
            }
        }

        /// <summary>
        /// The minimum input frame rate.
        /// </summary>
        private double _MinInputFrameRate = -1;

        /// <summary>
        /// Gets or sets the minimum input frame rate. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum input frame rate.</value>
        public virtual double MinInputFrameRate {
            get {
                var result = _MinInputFrameRate;
                // Same derivation as the minimum scale. An unset (-1) minimum frame rate is
                // combined across inputs with Max, and stays -1 with no inputs.
                if (result == -1) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Max(result, output.MinOutputFrameRate);
                    }
                }
                return result;
            }
            protected set {
                _MinInputFrameRate = value;
            }
        }

        /// <summary>
        /// The maximum input frame rate.
        /// </summary>
        private double _MaxInputFrameRate = -1;

        /// <summary>
        /// Gets or sets the maximum input frame rate. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum input frame rate.</value>
        public virtual double MaxInputFrameRate {
            get {
                var result = _MaxInputFrameRate;
                // Same derivation as the maximum scale. An unset (-1) maximum frame rate is
                // combined across inputs with Min, and stays -1 with no inputs.
                if (result == -1) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Min(result, output.MaxOutputFrameRate);
                    }
                }
                return result;
            }
            protected set {
                _MaxInputFrameRate = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the size is over constrained.
        /// </summary>
        /// <value><c>true</c> if the size is over constrained, <c>false</c> otherwise.</value>
        public virtual bool OverConstrainedSize {
            get {
                return OverConstrainedInputSize;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the size is over constrained.
        /// </summary>
        /// <value><c>true</c> if the size is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedInputSize {
            get {
                return ConstraintUtility.OverConstrained(MinInputSize, MaxInputSize);
            }
        }

        /// <summary>
        /// The minimum input size.
        /// </summary>
        private Size _MinInputSize = null;

        /// <summary>
        /// Gets or sets the minimum input size. Null indicates unspecified.
        /// </summary>
        /// <value>The minimum input size.</value>
        public virtual Size MinInputSize {
            get {
                var result = _MinInputSize;
                // Null marks an unset minimum size here, not -1. It is combined across inputs with
                // Max, and stays null when there are no inputs.
                if (result == null) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Max(result, output.MinOutputSize);
                    }
                }
                return result;
            }
            protected set {
                _MinInputSize = value;
            }
        }

        /// <summary>
        /// The maximum input size.
        /// </summary>
        private Size _MaxInputSize = null;

        /// <summary>
        /// Gets or sets the maximum input size. Null indicates unspecified.
        /// </summary>
        /// <value>The maximum input size.</value>
        public virtual Size MaxInputSize {
            get {
                var result = _MaxInputSize;
                // Null marks an unset maximum size. It is combined across inputs with Min, and
                // stays null when there are no inputs.
                if (result == null) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Min(result, output.MaxOutputSize);
                    }
                }
                return result;
            }
            protected set {
                _MaxInputSize = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the width is over constrained.
        /// </summary>
        /// <value><c>true</c> if the width is over constrained, <c>false</c> otherwise.</value>
        public virtual bool OverConstrainedWidth {
            get {
                return OverConstrainedInputWidth;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the width is over constrained.
        /// </summary>
        /// <value><c>true</c> if the width is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedInputWidth {
            get {
                return ConstraintUtility.OverConstrained(MinInputWidth, MaxInputWidth);
            }
        }

        /// <summary>
        /// Gets or sets the minimum input width. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum input width.</value>
        public virtual int MinInputWidth {
            get {
                // The width comes from MinInputSize, so it follows the same local-or-derived rule
                // as the size and has no setter of its own.
                return ConstraintUtility.GetWidth(MinInputSize);
            }
        }

        /// <summary>
        /// Gets or sets the maximum input width. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum input width.</value>
        public virtual int MaxInputWidth {
            get {
                // The width comes from MaxInputSize and has no setter of its own.
                return ConstraintUtility.GetWidth(MaxInputSize);
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the height is over constrained.
        /// </summary>
        /// <value><c>true</c> if the height is over constrained, <c>false</c> otherwise.</value>
        public virtual bool OverConstrainedHeight {
            get {
                return OverConstrainedInputHeight;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the height is over constrained.
        /// </summary>
        /// <value><c>true</c> if the height is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedInputHeight {
            get {
                return ConstraintUtility.OverConstrained(MinInputHeight, MaxInputHeight);
            }
        }

        /// <summary>
        /// Gets or sets the minimum input height. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum input height.</value>
        public virtual int MinInputHeight {
            get {
                // The height comes from MinInputSize and has no setter of its own.
                return ConstraintUtility.GetHeight(MinInputSize);
            }
        }

        /// <summary>
        /// Gets or sets the maximum input height. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum input height.</value>
        public virtual int MaxInputHeight {
            get {
                // The height comes from MaxInputSize and has no setter of its own.
                return ConstraintUtility.GetHeight(MaxInputSize);
            }
        }

        /// <summary>
        /// Gets or sets the minimum input encoding.
        /// </summary>
        public override EncodingInfo MinInputEncoding {
            get {
                // The derived scale, frame rate and size are written onto the instance the base
                // getter returns, overwriting its own values on every read. A null result is
                // passed through untouched.
                var result = base.MinInputEncoding;
                if (result != null) {
                    result.Scale = MinInputScale;
                    result.FrameRate = MinInputFrameRate;
                    result.Size = MinInputSize;
                }
                return result;
            }
            protected set {
                // The base value is set first. Its scale, frame rate and size are then split into
                // this class's own bounds, which the getter later writes back.
                base.MinInputEncoding = value;
                // A null encoding resets all three bounds to their unspecified markers: -1 for
                // scale and frame rate, null for size.
                if (value == null) {
                    MinInputScale = -1;
                    MinInputFrameRate = -1;
                    MinInputSize = null;
                }
                else {
                    MinInputScale = value.Scale;
                    MinInputFrameRate = value.FrameRate;
                    MinInputSize = value.Size;
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum input encoding.
        /// </summary>
        public override EncodingInfo MaxInputEncoding {
            get {
                var result = base.MaxInputEncoding;
                if (result != null) {
                    result.Scale = MaxInputScale;
                    result.FrameRate = MaxInputFrameRate;
                    result.Size = MaxInputSize;
                }
                return result;
            }
            protected set {
                // Same as the minimum setter. A null encoding resets the maximum bounds to -1 and
                // null, so they are derived from the inputs again.
                base.MaxInputEncoding = value;
                if (value == null) {
                    MaxInputScale = -1;
                    MaxInputFrameRate = -1;
                    MaxInputSize = null;
                }
                else {
                    MaxInputScale = value.Scale;
                    MaxInputFrameRate = value.FrameRate;
                    MaxInputSize = value.Size;
                }
            }
        }

        /// <summary>
        /// The last process width.
        /// </summary>
        private int _LastProcessWidth = -1;

        /// <summary>
        /// The last process height.
        /// </summary>
        private int _LastProcessHeight = -1;

        /// <summary>
        /// Occurs when the process size changes.
        /// </summary>
        public event Action1<Size> OnProcessSizeChange;

        /// <summary>
        /// Performs pre-process steps.
        /// </summary>
        /// <param name="frame">The frame.</param>
        /// <param name="inputBuffer">The input buffer.</param>
        protected override void DoPreProcessFrame(VideoFrame frame, VideoBuffer inputBuffer) {
            var width = inputBuffer.Width;
            var height = inputBuffer.Height;
            // The size-change event fires only when width or height differs from the last
            // processed frame. Because both start at -1, the first frame always raises it. Going
            // from 640x480 to 640x360 raises it once, and later 640x360 frames do not.
            if (width != _LastProcessWidth || height != _LastProcessHeight) {
                // The handler is copied to a local so an unsubscribe between the null check and
                // the call cannot leave a null delegate to invoke.
                var processSizeChange = OnProcessSizeChange;
                if (processSizeChange != null) {
                    processSizeChange.Invoke(new Size(width, height));
                }
                // The last size is stored only after the handlers run. If a handler throws, the
                // stored size stays old and the next frame with this size raises the event again.
                _LastProcessWidth = width;
                _LastProcessHeight = height;
            }
            // The base pre-process step runs after the size-change event, so handlers see the new
            // size before the frame goes any further.
            base.DoPreProcessFrame(frame, inputBuffer);
        }
    }
}
