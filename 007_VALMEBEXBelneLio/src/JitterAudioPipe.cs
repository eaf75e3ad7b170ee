using System;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents a jitter audio pipe.
	/// </summary>
	public class JitterAudioPipe : AudioPipe
	{
		/// <summary>
		/// Gets the description string used while debugging.
		/// </summary>

		public override string Label
		{
			get
			{
				return "Jitter Audio Pipe";
			}
		}

		private Jitter.Buffer<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat> _Buffer;

		/// <summary>
		/// Creates a new instance of [JitterAudioPipe], using the given output format.
		/// </summary>
		/// <param name="format">The output format.</param>
		public JitterAudioPipe(AudioFormat format)
			: base(format, format)
		{
			// Input and output use one format, so InputFormat.ClockRate is also the output clock
			// rate; released frames go straight to RaiseFrame.
			_Buffer = new VALMEBEX.BelneLio.Jitter.Buffer<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>(
				InputFormat.ClockRate, RaiseFrame);
		}

		/// <summary>
		/// Creates a new instance of [JitterAudioPipe], using the given output format.
		/// </summary>
		/// <param name="format">The output format.</param>
		/// <param name="length">The jitter buffer length.</param>
		public JitterAudioPipe(AudioFormat format, int length)
			: base(format, format)
		{
			// Same as the single-argument constructor; only the buffer Length is set here.
			_Buffer = new VALMEBEX.BelneLio.Jitter.Buffer<AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>(
				InputFormat.ClockRate, RaiseFrame)
				{ Length = length };
		}

		/// <summary>
		/// Called when this instance is being destroyed.
		/// </summary>
		protected override void DoDestroy()
		{
			// Every constructor creates the buffer, so it is never null here.
			_Buffer.Destroy();
		}

		/// <summary>
		/// Called with every frame that is passed to the output.
		/// </summary>
		/// <param name="frame">The frame to process.</param>
		/// <param name="inputBuffer">The input buffer.</param>
		protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
		{
			// Frames are not raised here; they reach the output only when the buffer releases them
			// through RaiseFrame.
			_Buffer.Push(frame);
		}

		/// <summary>
		/// Handles incoming frames from the jitter buffer.
		/// </summary>
		/// <param name="frame"></param>
		private void OnPull(AudioFrame frame)
		{
			RaiseFrame(frame);
		}
	}
}
