using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents a video composition layout that provides information about the output dimensions as well as the frames that represent sections of the output video.
	/// </summary>
	public class Layout
	{
		/// <summary>
		/// Gets or sets the output width.
		/// </summary>

		public int Width { get; set; }

		/// <summary>
		/// Gets or sets the output height.
		/// </summary>

		public int Height { get; set; }

		/// <summary>
		/// Gets or sets the origin of all frames.
		/// </summary>

		public LayoutOrigin Origin { get; set; }

		// local frame slot
		private LayoutFrame _LocalFrame = new LayoutFrame(0, 0, 0, 0);

		/// <summary>
		/// Gets or sets the local partition.
		/// </summary>

		public LayoutFrame LocalFrame
		{
			get
			{
				return _LocalFrame;
			}
			set
			{
				if (value == null)
				{
					// Null is replaced by a zero-sized frame, so LocalFrame and the first
					// AllFrames entry are never null.
					_LocalFrame = new LayoutFrame(0, 0, 0, 0);
				}
				else
				{
					_LocalFrame = value;
				}
			}
		}

		// remote frame slots
		private LayoutFrame[] _RemoteFrames = new LayoutFrame[0];

		/// <summary>
		/// Gets or sets a collection of remote partitions.
		/// </summary>

		public LayoutFrame[] RemoteFrames
		{
			get
			{
				return _RemoteFrames;
			}
			set
			{
				if (value == null)
				{
					// Null becomes an empty array, so Length and AddRange never see null.
					_RemoteFrames = new LayoutFrame[0];
				}
				else
				{
					_RemoteFrames = value;
				}
			}
		}

		/// <summary>
		/// Gets a collection of all partitions.
		/// </summary>

		public LayoutFrame[] AllFrames
		{
			get
			{
				// The local frame is always first: AllFrames[0] is local and remote frame i is at
				// i + 1. Each call builds a new array.
				var allFrames = new List<LayoutFrame>() { LocalFrame };
				allFrames.AddRange(RemoteFrames);
				return allFrames.ToArray();
			}
		}

		/// <summary>
		/// Swaps the local frame with one of the remote frames.
		/// </summary>
		public void SwapLocalFrame(int remoteFrameIndex)
		{
			var localFrame = LocalFrame;
			var remoteFrames = RemoteFrames;
			// An index at or past the end is ignored instead of throwing.
			if (localFrame != null && remoteFrameIndex < remoteFrames.Length)
			{
				SwapFrames(localFrame, remoteFrames[remoteFrameIndex]);
			}
		}

		/// <summary>
		/// Swaps two remote frames.
		/// </summary>
		public void SwapRemoteFrames(int remoteFrameIndex1, int remoteFrameIndex2)
		{
			var remoteFrames = RemoteFrames;
			if (remoteFrameIndex1 < remoteFrames.Length && remoteFrameIndex2 < remoteFrames.Length)
			{
				SwapFrames(remoteFrames[remoteFrameIndex1], remoteFrames[remoteFrameIndex2]);
			}
		}

		/// <summary>
		/// Swaps two frames.
		/// </summary>
		public void SwapFrames(LayoutFrame frame1, LayoutFrame frame2)
		{
			// Only X, Y, Width and Height are exchanged; both objects stay in their slots, so
			// existing references keep pointing at the same slots.
			var false1x = frame1.X;
			var false1y = frame1.Y;
			var false1w = frame1.Width;
			var false1h = frame1.Height;

			frame1.X = frame2.X;
			frame1.Y = frame2.Y;
			frame1.Width = frame2.Width;
			frame1.Height = frame2.Height;

			frame2.X = false1x;
			frame2.Y = false1y;
			frame2.Width = false1w;
			frame2.Height = false1h;
		}
	}
}
