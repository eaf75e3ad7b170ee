/*
 * Shows video frames in a window using Direct3D 11 and Direct2D. Each frame comes in through
 * RenderBuffer, which keeps one buffer and wakes a dedicated render thread. That thread runs
 * Render and calls DoRender to copy the pixels into a Direct2D bitmap, apply mirroring and
 * scaling, and present the swap chain. The swap chain, render target and bitmap are rebuilt
 * whenever the frame size changes. DoDestroy stops the thread before releasing DirectX objects,
 * and subclasses supply the native view and its size.
 */
using System;
using VALMEBEX.BelneLio;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Device = SharpDX.Direct3D11.Device;
using AlphaMode = SharpDX.Direct2D1.AlphaMode;

namespace VALMEBEX.BelneLio.SharpDX
{
	public abstract class Sink<TView> : ViewSink<TView> where TView : class
	{
		protected abstract TView CreateView();

		protected abstract IntPtr GetViewHandle(TView view);

		protected abstract double GetViewWidth(TView view);

		protected abstract double GetViewHeight(TView view);

		public override string Label { get { return "SharpDX Sink"; } }

		public override TView View
		{
			get
			{
				return _View;
			}
		}

		public override bool ViewMirror
		{
			get
			{
				return _ViewMirror;
			}
			set
			{
				_ViewMirror = value;
				InvalidateRenderTransform();
			}
		}

		public override LayoutScale ViewScale
		{
			get
			{
				return _ViewScale;
			}
			set
			{
				_ViewScale = value;
				InvalidateRenderTransform();
			}
		}

		/// <summary>
		/// Wakes the render thread. Both the pulse and the check before halting run under this
		/// lock, so a wake-up can't be lost between them.
		/// </summary>
		private ManagedCondition _RenderCondition = new ManagedCondition();

		private TView _View;
		private bool _ViewMirror;
		private LayoutScale _ViewScale;
		private volatile bool _RenderRequested;
		private volatile bool _Rendering;
		private volatile bool _Destroying;
		private VideoBuffer _RenderBuffer;
		private ManagedThread _RenderThread;

		private Device _Device;
		private IntPtr _ViewHandle;
		private Format _Format;
		/// <summary>
		/// A counter, not a flag. Each property change or DirectX rebuild adds one, and each
		/// rendered frame recomputes the transform and takes one off.
		/// </summary>
		private int _RenderTransformIsInvalid;
		private Matrix3x2 _RenderTransform = Matrix3x2.Identity;
		private SwapChain _SwapChain;
		private RenderTarget _RenderTarget;
		private Bitmap _Bitmap;

		public Sink() : base(VideoFormat.Bgra)
		{
			Initialize(null);
		}

		public Sink(IVideoOutput input) : base(input)
		{
			Initialize(null);
		}

		public Sink(IVideoOutput[] inputs) : base(inputs)
		{
			Initialize(null);
		}

		public Sink(TView view) : base(VideoFormat.Bgra)
		{
			Initialize(view);
		}

		public Sink(TView view, IVideoOutput input) : base(input)
		{
			Initialize(view);
		}

		public Sink(TView view, IVideoOutput[] inputs) : base(inputs)
		{
			Initialize(view);
		}

		private void Initialize(TView view)
		{
			// Only RGBA and BGRA input gets past this check, so only those two pixel formats are
			// ever chosen below.
			if (!InputFormat.IsRgba && !InputFormat.IsBgra)
			{
				throw new Exception("Input format must be RGBA or BGRA.");
			}
			if (view == null)
			{
				view = CreateView();
			}
			_View = view;

			// create device
			_Device = new Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport);
			_ViewHandle = GetViewHandle(_View);

			if (InputFormat.IsRgba)
			{
				_Format = Format.R8G8B8A8_UNorm;
			}
			else if (InputFormat.IsBgra)
			{
				_Format = Format.B8G8R8A8_UNorm;
			}
			else if (InputFormat.IsNv12)
			{
				_Format = Format.NV12;
			}

			_RenderThread = new ManagedThread(Render);
			_RenderThread.Start();
		}

		/// <summary>
		/// Signals the thread to stop and wakes it, then polls until any frame being drawn has
		/// finished. Only after that are the objects the thread uses freed.
		/// </summary>
		protected override void DoDestroy()
		{
			_Destroying = true;
			lock (_RenderCondition)
			{
				_RenderCondition.Pulse();
			}
			while (_Rendering)
			{
				ManagedThread.Sleep(10);
			}

			DestroyDirectX();
			if (_Device != null)
			{
				_Device.Dispose();
			}

			if (_RenderBuffer != null)
			{
				_RenderBuffer.Free();
				_RenderBuffer = null;
			}

			base.DoDestroy();
		}

		/// <summary>
		/// If a frame is still waiting to be drawn, the new one is dropped. Otherwise the previous
		/// buffer is released, and the new one is kept so it stays valid until the render thread
		/// reads it.
		/// </summary>
		protected override void RenderBuffer(VideoBuffer buffer)
		{
			if (_RenderRequested)
			{
				return;
			}

			if (_RenderBuffer != null)
			{
				_RenderBuffer.Free();
			}
			_RenderBuffer = buffer;
			if (_RenderBuffer != null)
			{
				_RenderBuffer.Keep();
			}

			_RenderRequested = true;
			lock (_RenderCondition)
			{
				_RenderCondition.Pulse();
			}
		}

		private void InvalidateRenderTransform()
		{
			System.Threading.Interlocked.Increment(ref _RenderTransformIsInvalid);
		}

		/// <summary>
		/// Draws the latest requested frame, then clears the request so RenderBuffer can accept the
		/// next one. It halts only when no request or shutdown flag was set while the lock is held.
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
					finally
					{
						_RenderRequested = false;
					}
				}
				lock (_RenderCondition)
				{
					if (!_RenderRequested && !_Destroying)
					{
						_RenderCondition.Halt();
					}
				}
			}
		}

		private void DoRender(VideoBuffer videoBuffer)
		{
			var buffer = videoBuffer.DataBuffer;
			// Pins the managed pixel array so its address can be handed to Direct2D for the copy.
			var pins = System.Runtime.InteropServices.GCHandle.Alloc(buffer.Data, System.Runtime.InteropServices.GCHandleType.Pinned);
			try
			{
				var dataPointer = pins.AddrOfPinnedObject() + buffer.Index;

				// On the first frame or a size change, the DirectX objects are rebuilt, and the
				// new bitmap is created directly from this frame's pixels. Later frames of the
				// same size are only copied in.
				if (_Bitmap == null || _Bitmap.Size.Width != videoBuffer.Width || _Bitmap.Size.Height != videoBuffer.Height)
				{
					DestroyDirectX();
					InitializeDirectX(videoBuffer.Width, videoBuffer.Height, videoBuffer.Stride, new DataPointer(dataPointer, buffer.Length));
				}
				else
				{
					_Bitmap.CopyFromMemory(dataPointer, videoBuffer.Stride);
				}

				if (_RenderTransformIsInvalid > 0)
				{
					System.Threading.Interlocked.Decrement(ref _RenderTransformIsInvalid);
					if (ViewMirror)
					{
						// Flips horizontally about the bitmap's centre. For a 640x480 frame, x
						// maps to 640 - x.
						_RenderTransform = Matrix3x2.Scaling(-1, 1, new Vector2(_Bitmap.Size.Width / 2, _Bitmap.Size.Height / 2));
					}
					else
					{
						_RenderTransform = Matrix3x2.Identity;
					}
				}

				_RenderTarget.BeginDraw();
				_RenderTarget.Transform = _RenderTransform;

				// draw image
				switch (ViewScale)
				{
					case LayoutScale.Contain:
					case LayoutScale.Cover:
						{
							var viewWidth = (int)GetViewWidth(_View);
							var viewHeight = (int)GetViewHeight(_View);

							var frame = LayoutFrame.GetScaledFrame(ViewScale, viewWidth, viewHeight, videoBuffer.Width, videoBuffer.Height);
							var x = frame.X;
							var y = frame.Y;
							var w = frame.Width;
							var h = frame.Height;

							// The scaled frame is in view units, but the render target is the size
							// of the video. For example, with a 480-high view and 720-high video
							// the multiplier is 1.5, so a frame at y 60 is drawn at y 90.
							var widthMultiplier = _RenderTarget.Size.Width / viewWidth;
							var heightMultiplier = _RenderTarget.Size.Height / viewHeight;

							x = (int)(x * widthMultiplier);
							y = (int)(y * heightMultiplier);
							w = (int)(w * widthMultiplier);
							h = (int)(h * heightMultiplier);

							_RenderTarget.Clear(null);
							_RenderTarget.DrawBitmap(_Bitmap, new global::SharpDX.Mathematics.Interop.RawRectangleF(x, y, x + w, y + h), 1, BitmapInterpolationMode.Linear);
							break;
						}
					case LayoutScale.Stretch:
						// Fills the whole target, so no clear is needed first.
						_RenderTarget.DrawBitmap(_Bitmap, 1, BitmapInterpolationMode.Linear);
						break;
				}

				_RenderTarget.EndDraw();
				// A sync interval of 1 waits for one vertical blank before presenting.
				_SwapChain.Present(1, PresentFlags.None);
			}
			finally
			{
				pins.Free();
			}
		}

		private void InitializeDirectX(int width, int height, int stride, DataPointer dataPointer)
		{
			// Gets the DXGI factory that owns the device's adapter, which the swap chain must be
			// created from.
			var factory = _Device.QueryInterface<global::SharpDX.DXGI.Device>().Adapter.QueryInterface<global::SharpDX.DXGI.Adapter>().GetParent<global::SharpDX.DXGI.Factory>();
			_SwapChain = new SwapChain(factory, _Device, new SwapChainDescription()
			{
				ModeDescription = new ModeDescription(width, height, new Rational(60, 1), _Format),
				IsWindowed = true,
				OutputHandle = _ViewHandle,
				SampleDescription = new SampleDescription(1, 0),
				Usage = Usage.RenderTargetOutput,
				BufferCount = 2,
				SwapEffect = SwapEffect.FlipSequential
			});

			using (var d2dFactory = new global::SharpDX.Direct2D1.Factory())
			{
				// Binds Direct2D to back buffer 0, so drawing goes straight into the swap chain.
				// The Direct2D factory is disposed once the target exists.
				_RenderTarget = new RenderTarget(d2dFactory, _SwapChain.GetBackBuffer<Surface>(0), new RenderTargetProperties(new global::SharpDX.Direct2D1.PixelFormat(Format.Unknown, AlphaMode.Premultiplied)));
			}
			var bitmapProperties = new BitmapProperties(new global::SharpDX.Direct2D1.PixelFormat(_Format, AlphaMode.Premultiplied));
			_Bitmap = new Bitmap(_RenderTarget, new Size2(width, height), dataPointer, stride, bitmapProperties);

			// The mirror centre depends on the new bitmap size, so the transform is recomputed on
			// the next draw.
			InvalidateRenderTransform();
		}

		private void DestroyDirectX()
		{
			if (_Bitmap != null)
			{
				_Bitmap.Dispose();
			}
			if (_SwapChain != null)
			{
				_SwapChain.Dispose();
			}
			if (_RenderTarget != null)
			{
				_RenderTarget.Dispose();
			}
		}
	}
}
