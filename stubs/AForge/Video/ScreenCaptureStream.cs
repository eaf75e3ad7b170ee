// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace AForge.Video
{
	/// <summary>
	/// Captures a region of the screen at a fixed interval.
	/// </summary>
	public class ScreenCaptureStream : ThreadedVideoSource
	{
		private Rectangle _Region;
		private int _FrameInterval;

		/// <summary>
		/// Initializes a new instance of the <see cref="ScreenCaptureStream"/> class.
		/// </summary>
		/// <param name="region">The screen region to capture.</param>
		/// <param name="frameInterval">The time between frames, in milliseconds (0 for as fast as possible).</param>
		public ScreenCaptureStream(Rectangle region, int frameInterval)
		{
			if (region.Width <= 0 || region.Height <= 0)
			{
				throw new ArgumentException("The region must have a positive width and height.", "region");
			}
			_Region = region;
			_FrameInterval = Math.Max(frameInterval, 0);
		}

		protected override void Run(WaitHandle stopEvent)
		{
			while (!stopEvent.WaitOne(0))
			{
				var frameStart = DateTime.UtcNow;
				var frame = new Bitmap(_Region.Width, _Region.Height, PixelFormat.Format24bppRgb);
				try
				{
					using (var graphics = Graphics.FromImage(frame))
					{
						graphics.CopyFromScreen(_Region.Location, Point.Empty, _Region.Size, CopyPixelOperation.SourceCopy);
					}
				}
				catch (Exception ex)
				{
					// The screen can be briefly unavailable (e.g. a secure desktop); skip the frame.
					frame.Dispose();
					frame = null;
					Trace.WriteLine(string.Format("ScreenCaptureStream could not capture the screen: {0}", ex.Message));
				}
				var interval = _FrameInterval;
				if (frame != null)
				{
					RaiseFrame(frame);
				}
				else
				{
					interval = Math.Max(interval, 100);
				}

				if (!WaitForNextFrame(stopEvent, frameStart, interval))
				{
					break;
				}
			}
		}
	}
}
