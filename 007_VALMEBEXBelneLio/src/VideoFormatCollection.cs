/*
 * Specializes the generic media format collection for video formats, and overrides two hooks to
 * supply its typed array conversion and a new empty collection.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Represents a collection of video format types.
    /// </summary>
    public class VideoFormatCollection : MediaFormatCollection<VideoFormat, VideoFormatCollection> {
        /// <summary>
        /// Returns a new array, so callers never hold the list itself.
        /// </summary>
        protected override VideoFormat[] ArrayFromList(List<VideoFormat> list) {
            return list.ToArray();
        }

        protected override VideoFormatCollection CreateCollection() {
            return new VideoFormatCollection();
        }
    }
}
