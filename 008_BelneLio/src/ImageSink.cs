/*
 * Shows video frames from upstream outputs in a WPF Image by copying each frame into a
 * WriteableBitmap. RenderBuffer holds at most one pending frame and wakes a dedicated render
 * thread, dropping any frame that arrives while one is still pending. The render thread copies the
 * frame into the bitmap's back buffer. Bitmap creation, locking, mirroring and unlocking go
 * through DispatchMain to the view's dispatcher. The pixel format is fixed at construction from
 * the input format, and DoDestroy stops the thread before base teardown.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VALMEBEX.BelneLio.Wpf
{
    public class ImageSink : ViewSink<Image>
    {
        private Image _View;
        public override Image View { get { return _View; } }

        private LayoutScale _ViewScale;

        /// <summary>
        /// Maps LayoutScale to WPF Stretch: Contain to Uniform (letterboxed), Cover to
        /// UniformToFill (cropped), Stretch to Fill (aspect ignored); any other value is stored but
        /// leaves Stretch unchanged.
        /// </summary>
        public override LayoutScale ViewScale
        {
            get
            {
                return _ViewScale;
            }
            set
            {
                switch (value)
                {
                    case LayoutScale.Contain:
                        _View.Stretch = Stretch.Uniform;
                        break;
                    case LayoutScale.Cover:
                        _View.Stretch = Stretch.UniformToFill;
                        break;
                    case LayoutScale.Stretch:
                        _View.Stretch = Stretch.Fill;
                        break;
                }
                _ViewScale = value;
            }
        }
        
        /// <summary>
        /// Read by the render thread on every frame, so a change takes effect with the next
        /// rendered frame.
        /// </summary>
        public override bool ViewMirror { get; set; } = false;

        /// <summary>
        /// Created once in Initialize; DoRender compares it by reference so the transform is only
        /// reassigned when mirroring is switched on.
        /// </summary>
        private ScaleTransform _MirrorTransform;

        public override string Label { get { return "Image Sink"; } }

        /// <summary>
        /// Set by RenderBuffer while a frame waits in _RenderBuffer; while it is true further
        /// frames are dropped. These flags are volatile because the frame-delivering thread, the
        /// render thread and DoDestroy all read them.
        /// </summary>
        private volatile bool _RenderRequested = false;
        /// <summary>
        /// True only while DoRender runs; DoDestroy spins on it.
        /// </summary>
        private volatile bool _Rendering = false;
        private volatile bool _Destroying = false;
        /// <summary>
        /// Kept in RenderBuffer and freed by the render thread after each attempt, whether it
        /// succeeded or not.
        /// </summary>
        private VideoBuffer _RenderBuffer;
        private ManagedThread _RenderThread;
        /// <summary>
        /// Serves both as the lock object and as the wait/pulse signal between RenderBuffer,
        /// DoDestroy and the render loop.
        /// </summary>
        private ManagedCondition _RenderCondition = new ManagedCondition();

        private WriteableBitmap _Bitmap;
        /// <summary>
        /// Last bitmap size, compared with each frame so the bitmap is recreated when the frame
        /// size changes.
        /// </summary>
        private int _BitmapWidth;
        private int _BitmapHeight;
        private PixelFormat _Format;

        /// <summary>
        /// These constructors use Application.Current's dispatcher, so a WPF Application must
        /// already exist.
        /// </summary>
        public ImageSink() : this(System.Windows.Application.Current.Dispatcher) { }
        public ImageSink(IVideoOutput input) : this(System.Windows.Application.Current.Dispatcher, input) { }
        public ImageSink(IVideoOutput[] inputs) : this(System.Windows.Application.Current.Dispatcher, inputs) { }

        /// <summary>
        /// With no input the sink's input format is BGR, which maps to Bgr24.
        /// </summary>
        public ImageSink(Image view) : base(VideoFormat.Bgr)
        {
            Initialize(view);
        }

        public ImageSink(Image view, IVideoOutput input) : base(input)
        {
            Initialize(view);
        }

        public ImageSink(Image view, IVideoOutput[] inputs) : base(inputs)
        {
            Initialize(view);
        }

        public ImageSink(Dispatcher dispatcher) : base(VideoFormat.Bgr)
        {
            Initialize(dispatcher);
        }

        public ImageSink(Dispatcher dispatcher, IVideoOutput input) : base(input)
        {
            Initialize(dispatcher);
        }

        public ImageSink(Dispatcher dispatcher, IVideoOutput[] inputs) : base(inputs)
        {
            Initialize(dispatcher);
        }

        /// <summary>
        /// Runs synchronously on the dispatcher (forceSync true), so the Image exists before the
        /// constructor returns. If creation fails, the error is only logged and no render thread is
        /// started.
        /// </summary>
        private void Initialize(Dispatcher dispatcher)
        {
            Utility.DispatchToMainThread(dispatcher, () =>
            {
                try
                {
                    Initialize(new Image());
                }
                catch(Exception e)
                {
                    Log.Error("Could not create Image. ImageSink needs to be created on a UI thread or constructed with a UI dispatcher or Image reference.", e);
                }
            }, true);
        }

        /// <summary>
        /// The view setup runs synchronously on the Image's own dispatcher. The pixel format is
        /// then picked from InputFormat; for example, Bgr gives Bgr24 at 3 bytes per pixel. Any
        /// other format throws before the render thread starts.
        /// </summary>
        private void Initialize(Image view)
        {
            if (view == null)
            {
                throw new Exception("Image (view) cannot be null.");
            }
            Utility.DispatchToMainThread(view.Dispatcher, () =>
            {
                _View = view;
                _View.HorizontalAlignment = HorizontalAlignment.Center;
                _View.VerticalAlignment = VerticalAlignment.Center;
                // ScaleX of -1 flips horizontally; DoRender pairs it with a centre origin so the
                // flipped image stays in place.
                _MirrorTransform = new ScaleTransform(-1, 1);
            }, true);

            if (InputFormat.IsBgr)
            {
                _Format = PixelFormats.Bgr24;
            }
            else if (InputFormat.IsRgb)
            {
                _Format = PixelFormats.Rgb24;
            }
            else if (InputFormat.IsBgra)
            {
                _Format = PixelFormats.Bgra32;
            }
            else
            {
                throw new Exception(string.Format("Unsupported input format ({0}).", InputFormat.Name));
            }

            _RenderThread = new ManagedThread(Render);
            _RenderThread.Start();
        }

        /// <summary>
        /// The flag is set first so the render loop and DispatchMain stop retrying. The pulse wakes
        /// a thread waiting in Halt. The spin then waits for any DoRender in progress to leave
        /// before the base class tears down.
        /// </summary>
        protected override void DoDestroy()
        {
            _Destroying = true;
            lock(_RenderCondition)
            {
                _RenderCondition.Pulse();
            }
            while (_Rendering)
            {
                ManagedThread.Sleep(10);
            }
            base.DoDestroy();
        }

        /// <summary>
        /// Drops the frame when one is still pending, so at most one frame is kept at a time. Keep
        /// here is balanced by Free in the render loop.
        /// </summary>
        protected override void RenderBuffer(VideoBuffer buffer)
        {
            if (_RenderRequested)
            {
                return;
            }
            _RenderRequested = true;
            _RenderBuffer = buffer;
            _RenderBuffer.Keep();
            // Pulsing under the same lock that guards the check-and-Halt in Render means the
            // wake-up cannot fall between that check and the wait.
            lock (_RenderCondition)
            {
                _RenderCondition.Pulse();                
            }
        }

        /// <summary>
        /// Render-thread loop: renders the pending frame if there is one, then sleeps until
        /// RenderBuffer or DoDestroy pulses.
        /// </summary>
        private void Render(ManagedThread thread)
        {
            while (!_Destroying)
            {
                if (_RenderRequested)
                {
                    try
                    {
                        if (!_Destroying)
                        {
                            _Rendering = true;
                            try
                            {
                                // Rechecked because DoDestroy may set the flag between the outer
                                // check and setting _Rendering.
                                if (!_Destroying)
                                {
                                    DoRender(_RenderBuffer);
                                }
                            }
                            finally
                            {
                                _Rendering = false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not render frame.", e);
                    }
                    finally
                    {
                        // Runs even when rendering threw or was skipped for destroy, so the buffer
                        // is always released and the next frame can be accepted.
                        _RenderBuffer.Free();
                        _RenderRequested = false;
                    }
                }
                lock (_RenderCondition)
                {
                    // Waits only when nothing is pending and the sink is not being destroyed, so a
                    // frame that arrived during DoRender is handled straight away.
                    if (!_RenderRequested && !_Destroying)
                    {
                        _RenderCondition.Halt();
                    }
                }
            }
        }

        /// <summary>
        /// Makes up to three dispatcher round trips: recreate the bitmap if the size changed, apply
        /// mirroring and lock the back buffer, and after the copy on this thread, mark dirty and
        /// unlock.
        /// </summary>
        private void DoRender(VideoBuffer videoBuffer)
        {
            if (_Bitmap == null || _BitmapWidth != videoBuffer.Width || _BitmapHeight != videoBuffer.Height)
            {
                // (re)create bitmap if needed
                DispatchMain(() =>
                {
                    try
                    {
                        _Bitmap = new WriteableBitmap(videoBuffer.Width, videoBuffer.Height, 96, 96, _Format, null);
                        _BitmapWidth = videoBuffer.Width;
                        _BitmapHeight = videoBuffer.Height;
                        _View.Source = _Bitmap;
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not initialize writeable bitmap for WPF image sink.", e);
                    }
                });
            }

            // Still null if creation failed or DispatchMain gave up because of destroy; the frame
            // is then skipped.
            if (_Bitmap != null)
            {
                // lock next back buffer
                var backBufferPointer = IntPtr.Zero;
                var backBufferStride = 0;
                DispatchMain(() =>
                {
                    try
                    {
                        if (ViewMirror)
                        {
                            if (_View.RenderTransform != _MirrorTransform)
                            {
                                _View.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                                _View.RenderTransform = _MirrorTransform;
                            }
                        }
                        else if (_View.RenderTransform != Transform.Identity)
                        {
                            _View.RenderTransformOrigin = new System.Windows.Point(0, 0);
                            _View.RenderTransform = Transform.Identity;
                        }

                        // Waits at most 10 ms for the lock; on failure the pointer stays zero and
                        // this frame is skipped.
                        if (_Bitmap.TryLock(TimeSpan.FromMilliseconds(10)))
                        {
                            backBufferPointer = _Bitmap.BackBuffer;
                            backBufferStride = _Bitmap.BackBufferStride;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Could not lock writeable bitmap for WPF image sink.", e);
                    }
                });

                if (backBufferPointer != IntPtr.Zero 
                    && backBufferStride != 0)
                {
                    // copy bitmap data to back buffer
                    try
                    {
                        var dataBuffer = videoBuffer.DataBuffer;
                        var inputBufferStride = videoBuffer.Stride;

                        // With equal strides the whole frame is one block; for example, 640x480
                        // Bgr24 with stride 1920 copies 1920 * 480 = 921600 bytes.
                        if (inputBufferStride == backBufferStride)
                        {
                            // copy entire buffer at once
                            System.Runtime.InteropServices.Marshal.Copy(dataBuffer.Data, dataBuffer.Index, backBufferPointer, inputBufferStride * _BitmapHeight);
                        }
                        else
                        {
                            // have to do it line by line
                            var rowBytes = videoBuffer.IsRgbType ? _BitmapWidth * 3 : _BitmapWidth * 4;
                            // Copies only the pixel bytes of each row, 3 per pixel for RGB types
                            // and 4 otherwise, and advances each side by its own stride so the
                            // padding bytes are skipped.
                            var inputOffset = dataBuffer.Index;
                            var outputOffset = 0;
                            for(var y = 0; y < _BitmapHeight; y++)
                            {
                                System.Runtime.InteropServices.Marshal.Copy(dataBuffer.Data, inputOffset, new IntPtr(backBufferPointer.ToInt64() + outputOffset), rowBytes);
                                inputOffset += inputBufferStride;
                                outputOffset += backBufferStride;
                            }
                        }
                    }
                    finally
                    {
                        // unlock back buffer
                        DispatchMain(() =>
                        {
                            try
                            {
                                _Bitmap.AddDirtyRect(new Int32Rect(0, 0, (int)_Bitmap.Width, (int)_Bitmap.Height));
                                _Bitmap.Unlock();
                            }
                            catch (Exception e)
                            {
                                Log.Error("Could not unlock writeable bitmap for WPF image sink.", e);
                            }
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Runs the action synchronously on the view's dispatcher, retrying with a 10 ms Invoke
        /// timeout until it has run or destroy begins. The inner check keeps it to one run. If
        /// DoDestroy is spinning on the UI thread, the timeouts let this thread notice _Destroying
        /// and return instead of waiting on that thread.
        /// </summary>
        private void DispatchMain(Action action)
        {
            var completed = false;
            while (!completed && !_Destroying)
            {
                _View.Dispatcher.Invoke(new Action(() =>
                {
                    if (!completed && !_Destroying)
                    {
                        action();
                        completed = true;
                    }
                }), TimeSpan.FromMilliseconds(10));
            }
        }
    }
}
