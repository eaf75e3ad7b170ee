namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of video sinks that render into a view (a window control or surface).
    /// </summary>
    /// <typeparam name="TView">The view type.</typeparam>
    public abstract class ViewSink<TView> : VideoSink, IViewSink<TView>
    {
        /// <summary>
        /// Gets the view.
        /// </summary>
        public abstract TView View { get; }

        /// <summary>
        /// Gets or sets how frames are scaled into the view.
        /// </summary>
        public abstract LayoutScale ViewScale { get; set; }

        /// <summary>
        /// Gets or sets whether frames are mirrored horizontally.
        /// </summary>
        public abstract bool ViewMirror { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewSink{TView}"/> class.
        /// </summary>
        protected ViewSink()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewSink{TView}"/> class.
        /// </summary>
        /// <param name="inputFormat">The input format.</param>
        protected ViewSink(VideoFormat inputFormat)
            : base(inputFormat)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewSink{TView}"/> class fed by an output.
        /// </summary>
        /// <param name="input">The output that feeds this sink.</param>
        protected ViewSink(IVideoOutput input)
            : base(input.OutputFormat.Clone())
        {
            // The base call gave this sink a clone of the output's format, so later changes to
            // that format object do not alter the sink's input format.
            AddInput(input);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ViewSink{TView}"/> class fed by outputs.
        /// </summary>
        /// <param name="inputs">The outputs that feed this sink (all of one format).</param>
        protected ViewSink(IVideoOutput[] inputs)
            : base(inputs[0].OutputFormat.Clone())
        {
            // Only inputs[0]'s format is used, so all outputs must share it. A null or empty array
            // throws in the base call before this runs.
            AddInputs(inputs);
        }

        /// <summary>
        /// Renders a buffer into the view. The buffer is only valid during the call;
        /// call Keep() on it to hold it longer.
        /// </summary>
        /// <param name="inputBuffer">The buffer.</param>
        protected abstract void RenderBuffer(VideoBuffer inputBuffer);

        /// <summary>
        /// Renders the frame's buffer.
        /// </summary>
        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            RenderBuffer(inputBuffer);
        }

        /// <summary>
        /// Destroys this instance.
        /// </summary>
        protected override void DoDestroy()
        {
        }
    }
}
