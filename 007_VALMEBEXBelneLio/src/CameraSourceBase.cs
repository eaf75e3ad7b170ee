using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of camera sources: a video source with a target config (what the application asks for)
    /// and a config (what the device delivers once started).
    /// </summary>
    public abstract class CameraSourceBase : VideoSource
    {
        private VideoConfig _TargetConfig;

        /// <summary>
        /// Gets or sets the preferred size and frame rate.
        /// </summary>
        public VideoConfig TargetConfig
        {
            get { return _TargetConfig; }
            set
            {
                _TargetConfig = value;
                // Keeps the base target size and frame rate in step with the config. A null config
                // clears them to null and -1.
                TargetOutputSize = value == null ? null : value.Size;
                TargetOutputFrameRate = value == null ? -1 : value.FrameRate;
            }
        }

        /// <summary>
        /// Gets or sets the size and frame rate in use.
        /// </summary>
        public VideoConfig Config { get; protected set; }

        /// <summary>
        /// Gets the size in use, else the target size.
        /// </summary>
        public Size Size
        {
            get
            {
                // The delivered config is used once it is set; until then the requested one is
                // reported.
                var config = Config ?? TargetConfig;
                return config == null ? null : config.Size;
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
        /// Initializes a new instance of the <see cref="CameraSourceBase"/> class.
        /// </summary>
        /// <param name="outputFormat">The output format.</param>
        /// <param name="targetConfig">The preferred size and frame rate.</param>
        public CameraSourceBase(VideoFormat outputFormat, VideoConfig targetConfig)
            : base(outputFormat)
        {
            VideoType = VideoType.Camera;
            TargetConfig = targetConfig;
        }

        /// <summary>
        /// Gets how far a frame size is from a target size (0 for a match), to pick a device profile.
        /// </summary>
        protected static int GetSizeDistance(int width, int height, int targetWidth, int targetHeight)
        {
            // This is the sum of the width and height differences. For example, 1280x720 against a
            // target of 640x480 gives 640 + 240 = 880.
            return Math.Abs(width - targetWidth) + Math.Abs(height - targetHeight);
        }

        /// <summary>
        /// Gets how far a frame rate is from a target frame rate (0 for a match), to pick a device profile.
        /// </summary>
        protected static double GetFrameRateDistance(double frameRate, double targetFrameRate)
        {
            // For example, 25 fps against a target of 30 gives 5.
            return Math.Abs(frameRate - targetFrameRate);
        }
    }
}
