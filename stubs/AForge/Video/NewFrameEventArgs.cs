// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;
using System.Drawing;

namespace AForge.Video
{
	/// <summary>
	/// Carries one frame raised by a video source. The frame belongs to the source
	/// and is disposed once the handlers return; copy it to keep it.
	/// </summary>
	public class NewFrameEventArgs : EventArgs
	{
		private Bitmap _Frame;

		/// <summary>
		/// Gets the frame.
		/// </summary>
		public Bitmap Frame
		{
			get { return _Frame; }
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="NewFrameEventArgs"/> class.
		/// </summary>
		/// <param name="frame">The frame.</param>
		public NewFrameEventArgs(Bitmap frame)
		{
			_Frame = frame;
		}
	}
}
