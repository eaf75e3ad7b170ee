namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of screen sources: a video source with a target config (region and frame rate asked for)
    /// and a config (what is captured once started).
    /// </summary>
    public abstract class ScreenSourceBase : VideoSource
    {
        private ScreenConfig _TargetConfig;

        /// <summary>
        /// Gets or sets the preferred region and frame rate.
        /// </summary>
        public ScreenConfig TargetConfig
        {
            get { return _TargetConfig; }
            set
            {
                _TargetConfig = value;
                // Setting the target also pushes its size and frame rate to the base output
                // targets. A null config clears the size and sets the frame rate to -1.
                TargetOutputSize = value == null ? null : value.Size;
                TargetOutputFrameRate = value == null ? -1 : value.FrameRate;
            }
        }

        /// <summary>
        /// Gets or sets the region and frame rate in use.
        /// </summary>
        public ScreenConfig Config { get; protected set; }

        /// <summary>
        /// Gets the region in use, else the target region.
        /// </summary>
        public Rectangle Region
        {
            get
            {
                // Once started, Config takes precedence. Before that, the target is reported
                // instead.
                var config = Config ?? TargetConfig;
                return config == null ? null : config.Region;
            }
        }

        /// <summary>
        /// Gets the frame rate in use, else the target frame rate (-1 if neither).
        /// </summary>
        public double FrameRate
        {
            get
            {
                var config = Config ?? TargetConfig;
                return config == null ? -1 : config.FrameRate;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ScreenSourceBase"/> class.
        /// </summary>
        /// <param name="outputFormat">The output format.</param>
        /// <param name="targetConfig">The preferred region and frame rate.</param>
        public ScreenSourceBase(VideoFormat outputFormat, ScreenConfig targetConfig)
            : base(outputFormat)
        {
            VideoType = VideoType.Screen;
            // This goes through the property, not the field, so the output size and frame rate
            // targets are set too.
            TargetConfig = targetConfig;
        }
    }
}
