// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace AForge.Video.DirectShow
{
	/// <summary>
	/// Captures frames from a camera listed by <see cref="FilterInfoCollection"/> (here: a <see cref="StandInCamera"/>).
	/// </summary>
	public class VideoCaptureDevice : ThreadedVideoSource
	{
		private StandInCamera _Camera;
		private VideoCapabilities _VideoResolution;

		/// <summary>
		/// Gets the frame sizes and rates the device supports.
		/// </summary>
		public VideoCapabilities[] VideoCapabilities
		{
			get { return (VideoCapabilities[])_Camera.Capabilities.Clone(); }
		}

		/// <summary>
		/// Gets or sets the frame size and rate to capture with, one of <see cref="VideoCapabilities"/>;
		/// null for the device's first. Takes effect at the next start.
		/// </summary>
		public VideoCapabilities VideoResolution
		{
			get { return _VideoResolution; }
			set
			{
				if (value != null && Array.IndexOf(_Camera.Capabilities, value) < 0)
				{
					throw new ArgumentException("The device does not support this resolution.", "value");
				}
				_VideoResolution = value;
			}
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VideoCaptureDevice"/> class.
		/// </summary>
		/// <param name="deviceMoniker">The <see cref="FilterInfo.MonikerString"/> of the device.</param>
		public VideoCaptureDevice(string deviceMoniker)
		{
			_Camera = StandInCamera.Find(deviceMoniker);
			if (_Camera == null)
			{
				throw new ArgumentException(string.Format("No video capture device has the moniker '{0}'.", deviceMoniker), "deviceMoniker");
			}
		}

		protected override void Run(WaitHandle stopEvent)
		{
			var resolution = _VideoResolution ?? _Camera.Capabilities[0];
			var frameInterval = 1000.0 / Math.Max(1, resolution.AverageFrameRate);
			var due = DateTime.UtcNow;
			for (long frameNumber = 0; !stopEvent.WaitOne(0); frameNumber++)
			{
				var frame = new Bitmap(resolution.FrameSize.Width, resolution.FrameSize.Height, PixelFormat.Format24bppRgb);
				try
				{
					_Camera.Paint(frame, frameNumber);
				}
				catch
				{
					frame.Dispose();
					throw;
				}
				RaiseFrame(frame);

				// keep to the rate over time; when a frame is late, drop the lost time rather than burst
				due = due.AddMilliseconds(frameInterval);
				var now = DateTime.UtcNow;
				if (due < now)
				{
					due = now;
				}
				if (stopEvent.WaitOne((int)(due - now).TotalMilliseconds))
				{
					break;
				}
			}
		}
	}
}
