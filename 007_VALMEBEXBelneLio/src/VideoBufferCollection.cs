/*
 * Supplies the two hooks the generic media buffer collection needs for video: copying a buffer
 * list into an array and creating a new empty collection.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public class VideoBufferCollection : MediaBufferCollection<VideoBuffer, VideoBufferCollection, VideoFormat>
    {
        protected override VideoBuffer[] ArrayFromList (List<VideoBuffer> list)
        {
            return list.ToArray ();
        }

        protected override VideoBufferCollection CreateCollection ()
        {
            return new VideoBufferCollection ();
        }
    }
}
