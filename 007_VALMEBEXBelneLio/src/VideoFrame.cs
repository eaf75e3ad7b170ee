namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Represents a video frame of a specific <see cref="VideoFormat"/>.
    /// </summary>
    public class VideoFrame : MediaFrame<VideoBuffer, VideoBufferCollection, VideoFormat, VideoFrame> {
        
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFrame" /> class.
        /// </summary>
        public VideoFrame()
            : base() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFrame" /> class.
        /// </summary>
        public VideoFrame(VideoBuffer buffer) :
            base(buffer) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoFrame" /> class.
        /// </summary>
        public VideoFrame(VideoBuffer[] buffers) :
            base(buffers) {
        }

        /// <summary>
        /// Clones this object.
        /// </summary>
        public override VideoFrame Clone() {
            // The override keeps the return type as VideoFrame while the base does the copying.
            return base.Clone();
        }

        /// <summary>
        /// Creates an instance of this object.
        /// </summary>
        public override VideoFrame CreateInstance() {
            // Returns an empty frame. Overriding it keeps instances made through this member typed
            // as VideoFrame.
            return new VideoFrame();
        }

        /// <summary>
        /// Creates the media buffer collection.
        /// </summary>
        protected override VideoBufferCollection CreateMediaBufferCollection() {
            return new VideoBufferCollection();
        }

        /// <summary>
        /// Returns the string representation of this frame.
        /// </summary>
        public override string ToString() {
            // A fixed label that holds no buffer, format or timestamp details.
            return "Video Frame";
        }

        /// <summary>
        /// Generates a black frame of a specific format.
        /// </summary>
        public static VideoFrame GenerateFrame(int width, int height, string formatName) {
            // The frame holds a single buffer. Which format names are accepted, and what "black"
            // means for each, is decided by VideoBuffer.CreateBlack.
            return new VideoFrame(VideoBuffer.CreateBlack(width, height, formatName));
        }
    }
}
