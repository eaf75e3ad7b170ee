/*
 * Captures a screen region at a target frame rate with AForge's ScreenCaptureStream and re-raises
 * each captured bitmap as a frame. A start first copies TargetConfig into Config, then builds the
 * stream from Region and FrameRate, converting the rate into a millisecond interval. Each bitmap
 * is copied into a buffer, raised, and freed, and errors are logged instead of rethrown. DoStop
 * signals, detaches and waits on the stream created by the last start.
 */
using AForge.Video;
using System;
using System.Threading;

namespace VALMEBEX.BelneLio.AForge
{
    /// <summary>
    /// Represents a video source set to the selected screen region and frame rate.
    /// </summary>
    public class ScreenSource : ScreenSourceBase
    {
        private ScreenCaptureStream _ScreenCaptureStream;

        public override string Label
        {
            get { return "AForge.NET Screen Source"; }
        }

        /// <summary>
        /// Constructs an instance of ScreenSource.
        /// </summary>
        public ScreenSource(Rectangle targetRegion, int targetFrameRate) : this(new ScreenConfig(targetRegion, targetFrameRate))
        {
        }

        /// <summary>
        /// Constructs an instance of ScreenSource.
        /// </summary>
        public ScreenSource(ScreenConfig targetConfig) : base(VideoFormat.Bgr, targetConfig) { }

        protected override Future<object> DoStart()
        {
            return Promise<object>.WrapAsync(() =>
            {
                // Config is assigned before Region and FrameRate are read on the next line.
                Config = TargetConfig;
                // The frame interval is 1000 / FrameRate, truncated to whole milliseconds; for
                // example, 30 fps gives 33 ms.
                _ScreenCaptureStream = new ScreenCaptureStream(Region.ToStruct(), (int)(1000 / FrameRate));
                _ScreenCaptureStream.NewFrame += ScreenCaptureSource_NewFrame;
                _ScreenCaptureStream.Start();
            });
        }

        /// <summary>
        /// Raises the capture thread's priority once, then converts the frame into a buffer that
        /// the finally block always frees.
        /// </summary>
        private void ScreenCaptureSource_NewFrame(object sender, NewFrameEventArgs e)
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
                Log.Error("AForge.NET screen source could not raise video frame.", exception);
            }
            finally
            {
                buffer.Free();
            }
        }

        /// <summary>
        /// The stream is signalled first, then the handler is detached, then the call waits for the
        /// capture thread to exit.
        /// </summary>
        protected override Future<object> DoStop()
        {
            return Promise<object>.WrapAsync(
                () =>
                {
                    _ScreenCaptureStream.SignalToStop();
                    _ScreenCaptureStream.NewFrame -= ScreenCaptureSource_NewFrame;
                    _ScreenCaptureStream.WaitForStop();
                });
        }
    }
}
