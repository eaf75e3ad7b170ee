using System;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Represents a video fragment (i.e., a video buffer that is part of a video frame).
    /// </summary>
    public class VideoFragment {
        /// <summary>
        /// Gets or sets a value indicating whether this is the first fragment in a frame.
        /// </summary>
        public bool First { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is the last fragment in a frame.
        /// </summary>
        public bool Last { get; set; }

        /// <summary>
        /// Gets or sets the buffer.
        /// </summary>
        public DataBuffer Buffer { get; set; }

        /// <summary>
        /// Destroys this fragment, and its buffer, if they are not being used.
        /// </summary>
        public virtual void Destroy() {
        }

        /// <summary>
        /// Marks this fragment for reuse (e.g., if sending over another transport).
        /// </summary>
        public void Keep() {
            // Reads the property once so that Buffer being set to null between the check and the
            // call cannot cause a NullReferenceException.
            var buffer = Buffer;
            if (buffer != null) {
                buffer.Keep();
            }
        }

        /// <summary>
        /// Removes the flag indicating this fragment should be reused (e.g., only used for one transport).
        /// </summary>
        public void Free() {
            // Reads the property once so the null check and the call act on the same buffer.
            var buffer = Buffer;
            if (buffer != null) {
                buffer.Free();
            }
        }
    }
}
