namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Represents a video recorder abstract class.
    /// </summary>
    public abstract class VideoRecorder : MediaRecorder<VideoBuffer, VideoFormat> {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoRecorder" /> class.
        /// </summary>
        /// <param name="path">The path.</param>
        public VideoRecorder(string path)
            : base(path) {
        }
    }
}
