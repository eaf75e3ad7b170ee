/*
 * Reads a motion-JPEG stream from the URL given at construction, using AForge's MJPEGStream, and
 * re-raises each decoded bitmap as a frame. Every start creates a fresh stream and attaches the
 * handler before starting it. DoStop signals, detaches and waits on that stream, so it must follow
 * a start. No target config is passed to the base constructor, and Config is never set here.
 */
using System;
using System.Linq;
using System.Threading;
using AForge.Video.DirectShow;
using AForge.Video;

namespace VALMEBEX.BelneLio.AForge
{
    /// <summary>
    /// Represents a video source that reads a motion-JPEG stream from a URL.
    /// </summary>
    public class MotionJpegSource : VideoSource
    {
        private MJPEGStream _MotionJpegStream;

        public string Url { get; private set; }

        public override string Label
        {
            get { return "AForge.NET Motion-JPEG Source"; }
        }

        /// <summary>
        /// Constructs an instance of MotionJpegSource.
        /// </summary>
        public MotionJpegSource(string url) : base(VideoFormat.Bgr)
        {
            Url = url;
        }

        protected override Future<object> DoStart()
        {
            return Promise<object>.WrapAsync(() =>
            {
                // A new stream is built on each start, replacing the reference to any previous
                // one.
                _MotionJpegStream = new MJPEGStream(Url);
                _MotionJpegStream.NewFrame += MotionJpegStream_NewFrame;
                _MotionJpegStream.Start();
            });
        }

        /// <summary>
        /// Raises the capture thread's priority once, then copies the frame into a buffer that is
        /// always freed. Errors while raising the frame are logged and not rethrown.
        /// </summary>
        private void MotionJpegStream_NewFrame(object sender, NewFrameEventArgs e)
        {
            if (Thread.CurrentThread.Priority != ThreadPriority.AboveNormal)
            {
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            }

            var buffer = ImageUtility.BitmapToBuffer(e.Frame);
            try
            {
                RaiseFrame(new VideoFrame(buffer));
            }
            catch (Exception exception)
            {
                Log.Error("AForge.NET motion-JPEG source could not raise video frame.", exception);
            }
            finally
            {
                buffer.Free();
            }
        }

        /// <summary>
        /// Signals the stream, detaches the handler, then blocks until the stream's thread stops.
        /// </summary>
        protected override Future<object> DoStop()
        {
            return Promise<object>.WrapAsync(
                () =>
                {
                    _MotionJpegStream.SignalToStop();
                    _MotionJpegStream.NewFrame -= MotionJpegStream_NewFrame;
                    _MotionJpegStream.WaitForStop();
                });
        }
    }
}
