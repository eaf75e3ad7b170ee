using System;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents a jitter video pipe.
	/// </summary>
	public class JitterVideoPipe : VideoPipe
	{
		/// <summary>
		/// Gets the description string used while debugging.
		/// </summary>

		public override string Label
		{
			get
			{
				return "Jitter Video Pipe";
			}
		}

		private Jitter.Buffer<VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat> _Buffer;

		/// <summary>
		/// Creates a new instance of [JitterVideoPipe], using the given output format.
		/// </summary>
		/// <param name="format">The output format.</param>
		public JitterVideoPipe(VideoFormat format)
			: base(format, format)
		{
			_Buffer = new VALMEBEX.BelneLio.Jitter.Buffer<VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>(
				InputFormat.ClockRate, RaiseFrame);
		}

		/// <summary>
		/// Creates a new instance of [JitterVideoPipe], using the given output format.
		/// </summary>
		/// <param name="format">The output format.</param>
		/// <param name="length">The jitter buffer length.</param>
		public JitterVideoPipe(VideoFormat format, int length)
			: base(format, format)
		{
			_Buffer = new VALMEBEX.BelneLio.Jitter.Buffer<VideoFrame, VideoBuffer, VideoBufferCollection, VideoFormat>(
				InputFormat.ClockRate, RaiseFrame)
			{ Length = length };
		}

		/// <summary>
		/// Called when this instance is being destroyed.
		/// </summary>
		protected override void DoDestroy()
		{
			_Buffer.Destroy();
		}

		/// <summary>
		/// Called with every frame that is passed to the output.
		/// </summary>
		/// <param name="frame">The frame to process.</param>
		/// <param name="inputBuffer">The input buffer.</param>
		protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
		{
			_Buffer.Push(frame);
		}

		/// <summary>
		/// Handles incoming frames from the jitter buffer.
		/// </summary>
		/// <param name="frame"></param>
		private void OnPull(VideoFrame frame)
		{
			RaiseFrame(frame);
		}
	}
}
