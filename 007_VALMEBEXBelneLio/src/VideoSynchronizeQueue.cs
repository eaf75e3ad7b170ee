using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A synchronization queue to be used with video streams.
	/// </summary>
	internal class VideoSynchronizeQueue : SynchronizeQueue<VideoBuffer, VideoBufferCollection, VideoFormat, VideoFrame>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="VideoSynchronizeQueue"/> class.
		/// </summary>
		/// <param name="raiseFrame">The action invoked when a frame is raised.</param>
		public VideoSynchronizeQueue(Action1<VideoFrame> raiseFrame) : base(StreamType.Video, raiseFrame)
		{
		}
	}
}
