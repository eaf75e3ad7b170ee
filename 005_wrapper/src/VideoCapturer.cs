/*
 * Pass-through that turns each ConsumeVideoData call into a VideoDataAvailable event carrying the
 * same array reference and the given dimensions, raised synchronously on the caller's thread.
 * Nothing is buffered, copied or timed, and StartCapturer and Destroy do nothing.
 */
using System;

namespace LSWrapperLibrary
{
    class VideoAvailableEventArgs : EventArgs
    {
       public byte[] data { get; set; }
       public Int32 width { get; set; }
       public Int32 height { get; set; }

       public VideoAvailableEventArgs(byte[] buffer,Int32 width,Int32 hight)
        {
        this.data = buffer; 
        this.width = width;
        this.height = hight;
        }
    };

    class VideoCapturer
    {
        public VideoCapturer()
        {
        }

        public event EventHandler<VideoAvailableEventArgs> VideoDataAvailable;

        public void StartCapturer()
        {

        }

        public void ConsumeVideoData(byte[] buffer, int width, int height)
        {
            OnVideoDataAvailable(buffer, width, height);
        }
      
        private void OnVideoDataAvailable(byte[] buffer, int width, int height)
        {   
            VideoAvailableEventArgs evt = new VideoAvailableEventArgs(buffer,width,height);
            // Copying the delegate into a local first means a handler removed between the null
            // check and the invoke cannot cause a null call.
            var e = this.VideoDataAvailable;
            if (e != null)
            {
                e.Invoke(this, evt);
            }
        }

        public void Destroy()
        {

        }
    }
}
