using System;
using System.Threading;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A dedicated background thread that runs a loop, plus static helpers to dispatch work to the thread pool.
	/// </summary>
	public class ManagedThread {

		private static ILog _Log = Log.GetLogger(typeof(ManagedThread));

		private readonly object _Lock = new object();
		private readonly Action1<ManagedThread> _Loop;
		private readonly ManagedAutoReleasePool _AutoReleasePool = new ManagedAutoReleasePool();
		private Thread _Thread;

		/// <summary>
		/// Creates a thread that runs <paramref name="loop"/> (given this thread) once started.
		/// </summary>
		public ManagedThread(Action1<ManagedThread> loop) {
			if (loop == null) {
				throw new ArgumentNullException("loop");
			}
			_Loop = loop;
		}

		/// <summary>
		/// Starts the thread.
		/// </summary>
		public void Start() {
			lock (_Lock) {
				// A ManagedThread can be started only once. A second Start throws, even after the
				// loop has returned.
				if (_Thread != null) {
					throw new InvalidOperationException("The thread is already started.");
				}
				_Thread = new Thread(Run);
				// As a background thread, it never keeps the process alive at exit.
				_Thread.IsBackground = true;
				_Thread.Start();
			}
		}

		private void Run() {
			try {
				// An exception thrown on a thread would otherwise end the process. Catching it
				// here only logs it and ends this thread.
				_Loop(this);
			} catch (Exception ex) {
				_Log.Error("Uncaught exception in managed thread loop.", ex);
			}
		}

		/// <summary>
		/// Marks the start of one pass of the thread's loop.
		/// </summary>
		public void LoopBegin() {
			_AutoReleasePool.LoopBegin();
		}

		/// <summary>
		/// Marks the end of one pass of the thread's loop.
		/// </summary>
		public void LoopEnd() {
			_AutoReleasePool.LoopEnd();
		}

		/// <summary>
		/// Runs <paramref name="action"/> on a thread-pool thread.
		/// </summary>
		public static void Dispatch(Action0 action) {
			ThreadPool.QueueUserWorkItem((state) => {
				try {
					// This is caught for the same reason as in Run. Otherwise a failing action
					// would end the process.
					action();
				} catch (Exception ex) {
					_Log.Error("Uncaught exception in dispatched action.", ex);
				}
			});
		}

		/// <summary>
		/// Blocks the calling thread for <paramref name="millisecondsTimeout"/>.
		/// </summary>
		public static void Sleep(int millisecondsTimeout) {
			// Thread.Sleep throws for negative values other than -1, and -1 waits forever. So any
			// negative value becomes 0.
			Thread.Sleep(millisecondsTimeout < 0 ? 0 : millisecondsTimeout);
		}

		/// <summary>
		/// Gets the id of the calling thread.
		/// </summary>
		public static long CurrentThreadId {
			get { return Thread.CurrentThread.ManagedThreadId; }
		}

	}
}
