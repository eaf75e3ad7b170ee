// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System.Drawing;

namespace AForge.Video.DirectShow
{
	/// <summary>
	/// A frame size and rate that a capture device supports.
	/// </summary>
	public class VideoCapabilities
	{
		private Size _FrameSize;
		private int _AverageFrameRate;

		/// <summary>
		/// Gets the frame size.
		/// </summary>
		public Size FrameSize
		{
			get { return _FrameSize; }
		}

		/// <summary>
		/// Gets the frame rate, in frames per second.
		/// </summary>
		public int AverageFrameRate
		{
			get { return _AverageFrameRate; }
		}

		internal VideoCapabilities(int width, int height, int averageFrameRate)
		{
			_FrameSize = new Size(width, height);
			_AverageFrameRate = averageFrameRate;
		}
	}
}
