/*
 * Captures a screen, or a region of it, at a fixed rate and raises each capture as a BGR video
 * frame. DoStart picks the screen whose device name matches the chosen input, falling back to the
 * primary screen. It then freezes the target config and capture API and starts a timer that calls
 * CaptureFrame. CaptureFrame reuses one 24-bit bitmap, recreating it only when the capture size
 * changes, and fills it through Graphics.CopyFromScreen or through GDI BitBlt between cached
 * device contexts. A successful capture is copied into a buffer, raised, and freed; a failed
 * capture pauses the calling thread for a second.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VALMEBEX.BelneLio.WinForms
{
    /// <summary>
    /// Selects how pixels are copied off the screen; TargetApi takes effect at the next start, when
    /// it is copied into Api.
    /// </summary>
    public enum ScreenSourceApi
    {
        CopyFromScreen = 1,
        BitBlt = 2
    }

    public class ScreenSource : ScreenSourceBase
    {
        [DllImport("gdi32", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern int BitBlt(int hDestDC, int x, int y, int nWidth, int nHeight, int hSrcDC, int xSrc, int ySrc,
            int dwRop);

        [DllImport("user32", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern int GetDC(int hwnd);

        [DllImport("user32", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern int ReleaseDC(int hwnd, int hdc);

        private Screen _screen;
        private ManagedTimer _timer;
        private System.Drawing.Bitmap _bitmap;
        private System.Drawing.Graphics _graphics;
        private int _hdcSrc;
        private int _hdcDest;
        private IntPtr _hdcDestPointer;

        public ScreenSourceApi TargetApi { get; set; }

        public ScreenSourceApi Api { get; private set; }

        /// <summary>
        /// Lists one input per attached screen, using its device name as both id and name, and
        /// resolves the promise immediately.
        /// </summary>
        public override Future<SourceInput[]> GetInputs()
        {
            var promise = new Promise<SourceInput[]>();

            var sourceInputs = new List<SourceInput>();
            foreach (var screen in Screen.AllScreens)
            {
                sourceInputs.Add(new SourceInput(screen.DeviceName, screen.DeviceName));
            }
            promise.Resolve(sourceInputs.ToArray());

            return promise;
        }

        public override string Label
        {
            get { return "WinForms Screen Source"; }
        }

        /// <summary>
        /// An empty region means CaptureFrame grabs the whole bounds of the selected screen.
        /// </summary>
        public ScreenSource(double targetFrameRate)
            : this(Rectangle.Empty, targetFrameRate)
        {
        }

        public ScreenSource(Rectangle targetRegion, double targetFrameRate)
            : this(new ScreenConfig(targetRegion, targetFrameRate))
        {
        }

        public ScreenSource(ScreenConfig targetConfig)
            : base(VideoFormat.Bgr, targetConfig)
        {
            TargetApi = ScreenSourceApi.CopyFromScreen;
        }

        protected override Future<object> DoStart()
        {
            return Promise<object>.WrapAsync(() =>
            {
                var input = Input;

                // determine screen
                if (input != null)
                {
                    foreach (var screen in Screen.AllScreens)
                    {
                        if (screen.DeviceName == input.Id)
                        {
                            _screen = screen;
                            break;
                        }
                    }
                }
                // When there is no input, or no screen has that device name, the primary screen is
                // used.
                if (_screen == null)
                {
                    _screen = Screen.PrimaryScreen;
                }

                // lock config
                Config = TargetConfig;

                // lock api
                Api = TargetApi;

                // set input
                Input = new SourceInput(_screen.DeviceName, _screen.DeviceName);

                // start the timer
                _timer = new ManagedTimer(ManagedTimer.PerSecondInterval(FrameRate), CaptureFrame);
                // The interval is derived from FrameRate through PerSecondInterval; Api was fixed
                // above, so changing TargetApi does not affect a capture that is already running.
                _timer.Start();
            });
        }

        protected override Future<object> DoStop()
        {
            return _timer.StopAsync();
        }

        private void CaptureFrame()
        {
            var region = Region;
            // Rectangle.Empty is the full-screen marker passed by the constructor that takes only
            // a frame rate.
            if (region == Rectangle.Empty)
            {
                region = Rectangle.FromStruct(_screen.Bounds);
            }

            // Odd dimensions are trimmed by one pixel below, so a 1367x769 region gives a 1366x768
            // bitmap.
            var width = region.Width;
            var height = region.Height;

            // ensure that the width and height are even multiples of 2.
            while (width % 2 != 0)
            {
                width--;
            }
            while (height % 2 != 0)
            {
                height--;
            }

            var api = Api;

            // create or update the bitmap
            if (_bitmap != null)
            {
                // recreate the bitmap if resolution changed
                if (_bitmap.Width != width || _bitmap.Height != height)
                {
                    // The device contexts belong to the old bitmap's Graphics, so they are
                    // released before that Graphics is disposed.
                    if (api == ScreenSourceApi.BitBlt)
                    {
                        // release older HDCs if they exist
                        _graphics.ReleaseHdc(_hdcDestPointer);
                        ReleaseDC(0, _hdcSrc);
                    }
                    _graphics.Dispose();
                    _graphics = null;
                    _bitmap.Dispose();
                    _bitmap = null;
                }
            }
            if (_bitmap == null)
            {
                // could use Format32bppArgb, but may as well save memory bandwidth
                _bitmap = new System.Drawing.Bitmap(width, height, PixelFormat.Format24bppRgb);
                _graphics = System.Drawing.Graphics.FromImage(_bitmap);
                // GetDC with a zero window handle returns the device context for the whole screen;
                // it and the bitmap's HDC are cached until the capture size changes.
                if (api == ScreenSourceApi.BitBlt)
                {
                    // cache the HDCs (captured screen and our bitmap)
                    _hdcSrc = GetDC(0);
                    _hdcDestPointer = _graphics.GetHdc();
                    _hdcDest = _hdcDestPointer.ToInt32();
                }
            }

            // capture screen to bitmap
            var rendered = false;
            if (api == ScreenSourceApi.BitBlt)
            {
                rendered = GetScreenImageBitBlt(region, _hdcSrc, _hdcDest);
            }
            else if (api == ScreenSourceApi.CopyFromScreen)
            {
                rendered = GetScreenImageCopyFromScreen(region, _graphics);
            }

            // capture and raise
            if (rendered)
            {
                // The buffer is freed in finally whether or not raising the frame throws, so each
                // capture releases its own buffer.
                var buffer = ImageUtility.BitmapToBuffer(_bitmap);
                try
                {
                    RaiseFrame(new VideoFrame(buffer));
                }
                catch (Exception ex)
                {
                    Log.Error("WinForms screen source could not raise video frame.", ex);
                }
                finally
                {
                    buffer.Free();
                }
            }
            else
            {
                // Blocks the thread running CaptureFrame for a second after a failed capture.
                ManagedThread.Sleep(1000);
            }
        }


        private static bool GetScreenImageCopyFromScreen(Rectangle region, System.Drawing.Graphics graphics)
        {
            try
            {
                // Copies from screen coordinates region.X, region.Y to the bitmap's origin, so a
                // region at (1920,0) on a second monitor lands at (0,0).
                graphics.CopyFromScreen(
                    region.X,
                    region.Y,
                    0,
                    0,
                    region.Size.ToStruct(),
                    System.Drawing.CopyPixelOperation.SourceCopy);
                return true;
            }
            catch
            {
                // there was a transient error in the api. ignore it. can't render this image.
            }
            return false;
        }

        private static bool GetScreenImageBitBlt(Rectangle region, int hdcSrc, int hdcDest)
        {
            try
            {
                // Reports true unless the call throws; the destination origin 0,0 receives the
                // block starting at region.X, region.Y on the screen's device context.
                BitBlt(
                    hdcDest, 0, 0, region.Width, region.Height,
                    hdcSrc, region.X, region.Y,
                    13369376);
                return true;
            }
            catch
            {
                // there was a transient error in the api. ignore it. can't render this image.
            }
            return false;
        }
    }
}
