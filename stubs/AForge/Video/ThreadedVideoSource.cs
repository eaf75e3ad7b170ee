// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;

namespace AForge.Video
{
	/// <summary>
	/// A video source that produces frames on its own background thread.
	/// </summary>
	public abstract class ThreadedVideoSource
	{
		private readonly object _Lock = new object();
		private Thread _Thread;
		private ManualResetEvent _StopEvent;

		/// <summary>
		/// Raised on the source's thread for each new frame.
		/// </summary>
		public event NewFrameEventHandler NewFrame;

		/// <summary>
		/// Starts producing frames. Does nothing if the source is already running.
		/// </summary>
		public void Start()
		{
			lock (_Lock)
			{
				if (_Thread != null && _Thread.IsAlive)
				{
					return;
				}
				if (_StopEvent != null)
				{
					_StopEvent.Close();
				}
				var stopEvent = new ManualResetEvent(false);
				_StopEvent = stopEvent;
				_Thread = new Thread(() => Loop(stopEvent));
				_Thread.IsBackground = true;
				_Thread.Name = GetType().Name;
				_Thread.Start();
			}
		}

		/// <summary>
		/// Asks the source to stop without waiting for it.
		/// </summary>
		public void SignalToStop()
		{
			lock (_Lock)
			{
				if (_Thread == null)
				{
					return;
				}
				_StopEvent.Set();
			}
			OnSignalToStop();
		}

		/// <summary>
		/// Waits until the source's thread has ended.
		/// </summary>
		public void WaitForStop()
		{
			Thread thread;
			lock (_Lock)
			{
				thread = _Thread;
			}
			if (thread == null || thread == Thread.CurrentThread)
			{
				return;
			}
			thread.Join();
			lock (_Lock)
			{
				if (_Thread == thread)
				{
					_Thread = null;
					_StopEvent.Close();
					_StopEvent = null;
				}
			}
		}

		/// <summary>
		/// Produces frames with <see cref="RaiseFrame"/> until <paramref name="stopEvent"/> is set.
		/// </summary>
		protected abstract void Run(WaitHandle stopEvent);

		/// <summary>
		/// Called after a stop was signalled, to unblock a thread waiting on I/O.
		/// </summary>
		protected virtual void OnSignalToStop()
		{
		}

		/// <summary>
		/// Raises <see cref="NewFrame"/> with the frame, then disposes it.
		/// </summary>
		protected void RaiseFrame(Bitmap frame)
		{
			try
			{
				var newFrame = NewFrame;
				if (newFrame != null)
				{
					newFrame(this, new NewFrameEventArgs(frame));
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(string.Format("{0}: a frame handler failed: {1}", GetType().Name, ex));
			}
			finally
			{
				frame.Dispose();
			}
		}

		/// <summary>
		/// Waits for the rest of a frame interval that began at <paramref name="frameStart"/>.
		/// Returns false if the source was stopped meanwhile.
		/// </summary>
		protected static bool WaitForNextFrame(WaitHandle stopEvent, DateTime frameStart, int frameInterval)
		{
			var remaining = frameInterval - (int)(DateTime.UtcNow - frameStart).TotalMilliseconds;
			return !stopEvent.WaitOne(Math.Max(remaining, 0));
		}

		private void Loop(WaitHandle stopEvent)
		{
			try
			{
				Run(stopEvent);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(string.Format("{0} stopped: {1}", GetType().Name, ex));
			}
		}
	}
}
