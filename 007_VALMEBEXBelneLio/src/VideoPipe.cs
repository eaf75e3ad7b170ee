using System.Text;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Represents a video pipe base class.
    /// </summary>
    public abstract class VideoPipe : MediaPipe<IVideoOutput, IVideoOutputCollection, IVideoInput, IVideoInputCollection, VideoPipe, VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>, IVideoInput, IVideoOutput {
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
                // This pipe's own type wins when set. Otherwise the first upstream source in
                // Inputs with a known type decides. With no inputs, or none known, the result
                // stays Unknown.
                var result = _VideoType;
                if (result == VideoType.Unknown) {
                    foreach (var output in Inputs) {
                        result = output.VideoType;
                        if (result != VideoType.Unknown) {
                            // Stops at the first known type, so with mixed inputs the order of
                            // Inputs decides the result.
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
                // Follows VideoType, so a pipe with no type of its own reports the content of its
                // upstream source.
                return VideoContent.FromVideoType(VideoType);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoPipe"/> class.
        /// </summary>
        /// <param name="outputFormat">The output format.</param>
        public VideoPipe(VideoFormat outputFormat)
            : base(null, outputFormat, null) {
        }

        /// <summary>
        /// Same as the public constructor that takes only an output format, plus a log context. The
        /// input format passed to base is null.
        /// </summary>
        internal VideoPipe(VideoFormat outputFormat, LogContext logContext)
            : base(null, outputFormat, logContext) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoPipe"/> class.
        /// </summary>
        /// <param name="inputFormat">The input format.</param>
        /// <param name="outputFormat">The output format.</param>
        public VideoPipe(VideoFormat inputFormat, VideoFormat outputFormat)
            : base(inputFormat, outputFormat, null) {
        }

        /// <summary>
        /// Internal counterpart of the two-format constructor that also takes a log context.
        /// </summary>
        internal VideoPipe(VideoFormat inputFormat, VideoFormat outputFormat, LogContext logContext)
            : base(inputFormat, outputFormat, logContext) {
        }

        /// <summary>
        /// Returns a new instance of a video frame.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns>
        /// A new instance of a video frame.
        /// </returns>
        protected override VideoFrame CreateFrame(VideoBuffer buffer) {
            return new VideoFrame(buffer);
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
        /// Returns a new instance of an input video pipe collection.
        /// </summary>
        /// <param name="output">The output.</param>
        /// <returns>
        /// A new instance of an input video pipe collection.
        /// </returns>
        protected override IVideoInputCollection CreateInputCollection(IVideoOutput output) {
            return new IVideoInputCollection(output);
        }

        /// <summary>
        /// Returns whether or not this input is over constrained.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this input is over constrained; otherwise, <c>false</c>.
        /// </value>
        public override bool OverConstrainedInput {
            get {
                // Width and height flags are not added because they read the same min and max
                // input sizes that OverConstrainedInputSize already checks.
                return base.OverConstrainedInput || OverConstrainedInputScale || OverConstrainedInputFrameRate || OverConstrainedInputSize;
            }
        }

        /// <summary>
        /// Returns whether or not this output is over constrained.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this output is over constrained; otherwise, <c>false</c>.
        /// </value>
        public override bool OverConstrainedOutput {
            get {
                // Mirrors OverConstrainedInput for the output side, again leaving width and height
                // to the size check.
                return base.OverConstrainedOutput || OverConstrainedOutputScale || OverConstrainedOutputFrameRate || OverConstrainedOutputSize;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the scale is over constrained.
        /// </summary>
        /// <value><c>true</c> if the scale is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedScale {
            get {
                return OverConstrainedInputScale || OverConstrainedOutputScale;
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
        /// Gets a value indicating whether or not the scale is over constrained.
        /// </summary>
        /// <value><c>true</c> if the scale is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedOutputScale {
            get {
                return ConstraintUtility.OverConstrained(MinOutputScale, MaxOutputScale);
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
                // Only -1 means unset here. Any other stored value, even another negative one,
                // hides the upstream values entirely.
                if (result == -1) {
                    // Lower bounds from every upstream source are folded with
                    // ConstraintUtility.Max, starting from -1. The upstream values may themselves
                    // be derived, so each read of an unset value walks the upstream chain again.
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
                if (result == -1) {
                    // Upper bounds are folded with ConstraintUtility.Min, the counterpart of the
                    // Max fold used for the minimum.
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
        /// The minimum output scale.
        /// </summary>
        private double _MinOutputScale = -1;

        /// <summary>
        /// Gets or sets the minimum output scale. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum output scale.</value>
        public virtual double MinOutputScale {
            get {
                var result = _MinOutputScale;
                if (result == -1) {
                    // An unset output bound falls back to this pipe's input bound, so a pipe that
                    // sets nothing passes its upstream limits through unchanged.
                    result = MinInputScale;
                }
                return result;
            }
            protected set {
                _MinOutputScale = value;
            }
        }

        /// <summary>
        /// The maximum output scale.
        /// </summary>
        private double _MaxOutputScale = -1;

        /// <summary>
        /// Gets or sets the maximum output scale. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum output scale.</value>
        public virtual double MaxOutputScale {
            get {
                var result = _MaxOutputScale;
                if (result == -1) {
                    result = MaxInputScale;
                }
                return result;
            }
            protected set {
                _MaxOutputScale = value;
            }
        }

        /// <summary>
        /// The target output scale.
        /// </summary>
        private double _TargetOutputScale = -1;

        /// <summary>
        /// Gets or sets the target output scale. -1 indicates unspecified.
        /// </summary>
        /// <value>The target output scale.</value>
        public virtual double TargetOutputScale {
            get {
                var result = _TargetOutputScale;
                // With no target of its own, the pipe takes the largest upstream target.
                if (result == -1) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Max(result, output.TargetOutputScale);
                    }
                }
                // ClampMin against the output bounds runs on every read, including for a target
                // set on this pipe, so the stored value and the returned value can differ.
                return ConstraintUtility.ClampMin(result, MinOutputScale, MaxOutputScale);
            }
            protected set {
                _TargetOutputScale = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the frame rate is over constrained.
        /// </summary>
        /// <value><c>true</c> if the frame rate is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedFrameRate {
            get {
                return OverConstrainedInputFrameRate || OverConstrainedOutputFrameRate;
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
        /// Gets a value indicating whether or not the frame rate is over constrained.
        /// </summary>
        /// <value><c>true</c> if the frame rate is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedOutputFrameRate {
            get {
                return ConstraintUtility.OverConstrained(MinOutputFrameRate, MaxOutputFrameRate);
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
                // Same derivation as MinInputScale, in frames per second: -1 alone means unset,
                // and upstream minimums fold with Max.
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
                // Upstream maximum frame rates fold with Min while this pipe's own value is -1.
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
        /// The minimum output frame rate.
        /// </summary>
        private double _MinOutputFrameRate = -1;

        /// <summary>
        /// Gets or sets the minimum output frame rate. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum output frame rate.</value>
        public virtual double MinOutputFrameRate {
            get {
                var result = _MinOutputFrameRate;
                if (result == -1) {
                    // Unset output frame-rate bounds fall back to the input bounds, as the scale
                    // bounds do.
                    result = MinInputFrameRate;
                }
                return result;
            }
            protected set {
                _MinOutputFrameRate = value;
            }
        }

        /// <summary>
        /// The maximum output frame rate.
        /// </summary>
        private double _MaxOutputFrameRate = -1;

        /// <summary>
        /// Gets or sets the maximum output frame rate. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum output frame rate.</value>
        public virtual double MaxOutputFrameRate {
            get {
                var result = _MaxOutputFrameRate;
                if (result == -1) {
                    result = MaxInputFrameRate;
                }
                return result;
            }
            protected set {
                _MaxOutputFrameRate = value;
            }
        }

        /// <summary>
        /// The target output frame rate.
        /// </summary>
        private double _TargetOutputFrameRate = -1;

        /// <summary>
        /// Gets or sets the target output frame rate. -1 indicates unspecified.
        /// </summary>
        /// <value>The target output frame rate.</value>
        public virtual double TargetOutputFrameRate {
            get {
                var result = _TargetOutputFrameRate;
                // Falls back to the largest upstream target frame rate, then clamps to this pipe's
                // output frame-rate bounds.
                if (result == -1) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Max(result, output.TargetOutputFrameRate);
                    }
                }
                return ConstraintUtility.ClampMin(result, MinOutputFrameRate, MaxOutputFrameRate);
            }
            protected set {
                _TargetOutputFrameRate = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the size is over constrained.
        /// </summary>
        /// <value><c>true</c> if the size is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedSize {
            get {
                return OverConstrainedInputSize || OverConstrainedOutputSize;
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
        /// Gets a value indicating whether or not the size is over constrained.
        /// </summary>
        /// <value><c>true</c> if the size is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedOutputSize {
            get {
                return ConstraintUtility.OverConstrained(MinOutputSize, MaxOutputSize);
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
                // For sizes, null rather than -1 marks unset, and the same Max fold applies to
                // upstream minimum sizes.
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
                // Upstream maximum sizes fold with Min while this pipe's own value is null.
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
        /// The minimum output size.
        /// </summary>
        private Size _MinOutputSize = null;

        /// <summary>
        /// Gets or sets the minimum output size. Null indicates unspecified.
        /// </summary>
        /// <value>The minimum output size.</value>
        public virtual Size MinOutputSize {
            get {
                var result = _MinOutputSize;
                if (result == null) {
                    // A null output size falls back to the input size, so an unset pipe passes its
                    // upstream size limits through.
                    result = MinInputSize;
                }
                return result;
            }
            protected set {
                _MinOutputSize = value;
            }
        }

        /// <summary>
        /// The maximum output size.
        /// </summary>
        private Size _MaxOutputSize = null;

        /// <summary>
        /// Gets or sets the maximum output size. Null indicates unspecified.
        /// </summary>
        /// <value>The maximum output size.</value>
        public virtual Size MaxOutputSize {
            get {
                var result = _MaxOutputSize;
                if (result == null) {
                    result = MaxInputSize;
                }
                return result;
            }
            protected set {
                _MaxOutputSize = value;
            }
        }

        /// <summary>
        /// The target output size.
        /// </summary>
        private Size _TargetOutputSize = null;

        /// <summary>
        /// Gets or sets the target output size. Null indicates unspecified.
        /// </summary>
        /// <value>The target output size.</value>
        public virtual Size TargetOutputSize {
            get {
                var result = _TargetOutputSize;
                // Falls back to the largest upstream target size, then clamps to the output size
                // bounds.
                if (result == null) {
                    foreach (var output in Inputs) {
                        result = ConstraintUtility.Max(result, output.TargetOutputSize);
                    }
                }
                return ConstraintUtility.ClampMin(result, MinOutputSize, MaxOutputSize);
            }
            protected set {
                _TargetOutputSize = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the width is over constrained.
        /// </summary>
        /// <value><c>true</c> if the width is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedWidth {
            get {
                return OverConstrainedInputWidth || OverConstrainedOutputWidth;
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
        /// Gets a value indicating whether or not the width is over constrained.
        /// </summary>
        /// <value><c>true</c> if the width is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedOutputWidth {
            get {
                return ConstraintUtility.OverConstrained(MinOutputWidth, MaxOutputWidth);
            }
        }

        /// <summary>
        /// Gets or sets the minimum input width. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum input width.</value>
        public virtual int MinInputWidth {
            get {
                // Read-only despite the summary. Width comes only from MinInputSize through
                // ConstraintUtility.GetWidth, so it changes only when that size does.
                return ConstraintUtility.GetWidth(MinInputSize);
            }
        }

        /// <summary>
        /// Gets or sets the maximum input width. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum input width.</value>
        public virtual int MaxInputWidth {
            get {
                return ConstraintUtility.GetWidth(MaxInputSize);
            }
        }

        /// <summary>
        /// Gets or sets the minimum output width. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum output width.</value>
        public virtual int MinOutputWidth {
            get {
                return ConstraintUtility.GetWidth(MinOutputSize);
            }
        }

        /// <summary>
        /// Gets or sets the maximum output width. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum output width.</value>
        public virtual int MaxOutputWidth {
            get {
                return ConstraintUtility.GetWidth(MaxOutputSize);
            }
        }

        /// <summary>
        /// Gets or sets the target output width. -1 indicates unspecified.
        /// </summary>
        /// <value>The target output width.</value>
        public virtual int TargetOutputWidth {
            get {
                return ConstraintUtility.GetWidth(TargetOutputSize);
            }
        }

        /// <summary>
        /// Gets a value indicating whether or not the height is over constrained.
        /// </summary>
        /// <value><c>true</c> if the height is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedHeight {
            get {
                return OverConstrainedInputHeight || OverConstrainedOutputHeight;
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
        /// Gets a value indicating whether or not the height is over constrained.
        /// </summary>
        /// <value><c>true</c> if the height is over constrained, <c>false</c> otherwise.</value>
        public bool OverConstrainedOutputHeight {
            get {
                return ConstraintUtility.OverConstrained(MinOutputHeight, MaxOutputHeight);
            }
        }

        /// <summary>
        /// Gets or sets the minimum input height. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum input height.</value>
        public virtual int MinInputHeight {
            get {
                // Height likewise has no setter and follows MinInputSize through
                // ConstraintUtility.GetHeight.
                return ConstraintUtility.GetHeight(MinInputSize);
            }
        }

        /// <summary>
        /// Gets or sets the maximum input height. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum input height.</value>
        public virtual int MaxInputHeight {
            get {
                return ConstraintUtility.GetHeight(MaxInputSize);
            }
        }

        /// <summary>
        /// Gets or sets the minimum output height. -1 indicates unspecified.
        /// </summary>
        /// <value>The minimum output height.</value>
        public virtual int MinOutputHeight {
            get {
                return ConstraintUtility.GetHeight(MinOutputSize);
            }
        }

        /// <summary>
        /// Gets or sets the maximum output height. -1 indicates unspecified.
        /// </summary>
        /// <value>The maximum output height.</value>
        public virtual int MaxOutputHeight {
            get {
                return ConstraintUtility.GetHeight(MaxOutputSize);
            }
        }

        /// <summary>
        /// Gets or sets the target output height. -1 indicates unspecified.
        /// </summary>
        /// <value>The target output height.</value>
        public virtual int TargetOutputHeight {
            get {
                return ConstraintUtility.GetHeight(TargetOutputSize);
            }
        }

        /// <summary>
        /// Gets or sets the minimum input encoding.
        /// </summary>
        public override EncodingInfo MinInputEncoding {
            get {
                // The object from base has its scale, frame rate and size overwritten with this
                // pipe's derived values. Callers therefore see upstream-derived limits, not just
                // what was set. A null from base stays null.
                var result = base.MinInputEncoding;
                if (result != null) {
                    result.Scale = MinInputScale;
                    result.FrameRate = MinInputFrameRate;
                    result.Size = MinInputSize;
                }
                return result;
            }
            protected set {
                // The base value is stored first and then split into the three fields that the
                // per-field getters read. A null encoding resets all three to unset, so they fall
                // back to upstream values again. Setting an encoding replaces all three, including
                // with -1 or null where the encoding carries those.
                base.MinInputEncoding = value;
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
                // Same overwrite as MinInputEncoding, with the derived maximum input values.
                var result = base.MaxInputEncoding;
                if (result != null) {
                    result.Scale = MaxInputScale;
                    result.FrameRate = MaxInputFrameRate;
                    result.Size = MaxInputSize;
                }
                return result;
            }
            protected set {
                // Same split as the MinInputEncoding setter, for the maximum input fields.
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
        /// Gets or sets the minimum output encoding.
        /// </summary>
        public override EncodingInfo MinOutputEncoding {
            get {
                // Filled with the output bounds, which may themselves come from the input bounds.
                var result = base.MinOutputEncoding;
                if (result != null) {
                    result.Scale = MinOutputScale;
                    result.FrameRate = MinOutputFrameRate;
                    result.Size = MinOutputSize;
                }
                return result;
            }
            protected set {
                // Same split as the MinInputEncoding setter, for the minimum output fields.
                base.MinOutputEncoding = value;
                if (value == null) {
                    MinOutputScale = -1;
                    MinOutputFrameRate = -1;
                    MinOutputSize = null;
                }
                else {
                    MinOutputScale = value.Scale;
                    MinOutputFrameRate = value.FrameRate;
                    MinOutputSize = value.Size;
                }
            }
        }

        /// <summary>
        /// Gets or sets the maximum output encoding.
        /// </summary>
        public override EncodingInfo MaxOutputEncoding {
            get {
                // Filled with the derived maximum output values.
                var result = base.MaxOutputEncoding;
                if (result != null) {
                    result.Scale = MaxOutputScale;
                    result.FrameRate = MaxOutputFrameRate;
                    result.Size = MaxOutputSize;
                }
                return result;
            }
            protected set {
                // Same split as the MinInputEncoding setter, for the maximum output fields.
                base.MaxOutputEncoding = value;
                if (value == null) {
                    MaxOutputScale = -1;
                    MaxOutputFrameRate = -1;
                    MaxOutputSize = null;
                }
                else {
                    MaxOutputScale = value.Scale;
                    MaxOutputFrameRate = value.FrameRate;
                    MaxOutputSize = value.Size;
                }
            }
        }

        /// <summary>
        /// Gets or sets the target output encoding.
        /// </summary>
        public override EncodingInfo TargetOutputEncoding {
            get {
                // The target fields are already clamped by their getters before they are copied in
                // here.
                var result = base.TargetOutputEncoding;
                if (result != null) {
                    result.Scale = TargetOutputScale;
                    result.FrameRate = TargetOutputFrameRate;
                    result.Size = TargetOutputSize;
                }
                return result;
            }
            protected set {
                // A null target encoding resets the three targets, so they follow upstream targets
                // again.
                base.TargetOutputEncoding = value;
                if (value == null) {
                    TargetOutputScale = -1;
                    TargetOutputFrameRate = -1;
                    TargetOutputSize = null;
                }
                else {
                    TargetOutputScale = value.Scale;
                    TargetOutputFrameRate = value.FrameRate;
                    TargetOutputSize = value.Size;
                }
            }
        }

        /// <summary>
        /// The last raise width.
        /// </summary>
        private int _LastRaiseWidth = -1;

        /// <summary>
        /// The last raise height.
        /// </summary>
        private int _LastRaiseHeight = -1;

        /// <summary>
        /// Occurs when the raise size changes.
        /// </summary>
        public event Action1<Size> OnRaiseSizeChange;

        /// <summary>
        /// Raises the frame event.
        /// </summary>
        /// <param name="frame">The frame.</param>
        protected override void RaiseFrame(VideoFrame frame) {
            // LastBuffer may be null. Such frames skip the size check but are still passed to
            // base.RaiseFrame.
            var buffer = frame.LastBuffer;
            if (buffer != null) {
                var width = buffer.Width;
                var height = buffer.Height;
                // The -1 start values make the first buffer with real dimensions count as a
                // change.
                if (width != _LastRaiseWidth || height != _LastRaiseHeight) {
                    // Copying the handler to a local means an unsubscribe between the null check
                    // and the call cannot cause a null dereference.
                    var raiseSizeChange = OnRaiseSizeChange;
                    if (raiseSizeChange != null) {
                        raiseSizeChange.Invoke(new Size(width, height));
                    }
                    // The last size is recorded even with no subscriber, so a handler added later
                    // hears only of later changes.
                    _LastRaiseWidth = width;
                    _LastRaiseHeight = height;
                }
            }
            // The size event fires before the frame is passed on, so handlers learn of a new size
            // before downstream receives the frame.
            base.RaiseFrame(frame);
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
            // inputBuffer is dereferenced without a check, so callers must pass one. This tracking
            // is kept apart from the raise side because processing sees the input buffer while
            // raising sees the frame's last buffer, and their sizes can differ.
            var width = inputBuffer.Width;
            var height = inputBuffer.Height;
            if (width != _LastProcessWidth || height != _LastProcessHeight) {
                var processSizeChange = OnProcessSizeChange;
                if (processSizeChange != null) {
                    processSizeChange.Invoke(new Size(width, height));
                }
                _LastProcessWidth = width;
                _LastProcessHeight = height;
            }
            // As in RaiseFrame, the size event fires before the base step.
            base.DoPreProcessFrame(frame, inputBuffer);
        }

        /// <summary>
        /// Returns whether or not this output can proces a frame.
        /// </summary>
        /// <param name="output">Output.</param>
        /// <returns><c>true</c> if this output can process this frame, <c>false</c> otherwise.</returns>
        protected override bool OutputCanProcessFrame(IVideoInput output) {
            // Base checks run first. The video limits below can only turn a yes into a no.
            if (!base.OutputCanProcessFrame(output)) {
                return false;
            }

            // scale
            var localMaxOutputScale = MaxOutputScale;
            var targetMinInputScale = output.MinInputScale;
            if (targetMinInputScale != -1 && localMaxOutputScale != -1 && targetMinInputScale > localMaxOutputScale) {
                return false;
            }
            var localMinOutputScale = MinOutputScale;
            // The opposite direction: the output's maximum input scale must not fall below this
            // pipe's minimum output scale.
            var targetMaxInputScale = output.MaxInputScale;
            if (targetMaxInputScale != -1 && localMinOutputScale != -1 && targetMaxInputScale < localMinOutputScale) {
                return false;
            }

            // frame rate
            var localMaxOutputFrameRate = MaxOutputFrameRate;
            // Example: a maximum output frame rate of 15 against an output that needs at least 30
            // is refused. A minimum of 10 passes.
            var targetMinInputFrameRate = output.MinInputFrameRate;
            if (targetMinInputFrameRate != -1 && localMaxOutputFrameRate != -1 && targetMinInputFrameRate > localMaxOutputFrameRate) {
                return false;
            }
            var localMinOutputFrameRate = MinOutputFrameRate;
            var targetMaxInputFrameRate = output.MaxInputFrameRate;
            if (targetMaxInputFrameRate != -1 && localMinOutputFrameRate != -1 && targetMaxInputFrameRate < localMinOutputFrameRate) {
                return false;
            }

            // size
            var localMaxOutputSize = MaxOutputSize;
            // Sizes compare width and height separately. A null size skips both tests, and a -1
            // dimension skips only its own. Example: a maximum output of 640x480 against a minimum
            // input of 1280x-1 fails on width alone.
            var targetMinInputSize = output.MinInputSize;
            if (targetMinInputSize != null && localMaxOutputSize != null) {
                if (targetMinInputSize.Width != -1 && localMaxOutputSize.Width != -1 && targetMinInputSize.Width > localMaxOutputSize.Width) {
                    return false;
                }
                if (targetMinInputSize.Height != -1 && localMaxOutputSize.Height != -1 && targetMinInputSize.Height > localMaxOutputSize.Height) {
                    return false;
                }
            }
            var localMinOutputSize = MinOutputSize;
            // The reverse size test: the output's maximum input must be at least this pipe's
            // minimum output, per dimension.
            var targetMaxInputSize = output.MaxInputSize;
            if (targetMaxInputSize != null && localMinOutputSize != null) {
                if (targetMaxInputSize.Width != -1 && localMinOutputSize.Width != -1 && targetMaxInputSize.Width < localMinOutputSize.Width) {
                    return false;
                }
                if (targetMaxInputSize.Height != -1 && localMinOutputSize.Height != -1 && targetMaxInputSize.Height < localMinOutputSize.Height) {
                    return false;
                }
            }

            // Targets are not compared here. Only min and max bounds decide whether an output gets
            // the frame.
            return true;
        }
    }
}
