using System;
using System.Threading;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A one-shot timer: once started, calls its callback (with its state) after the timeout,
	/// on a thread-pool thread, unless stopped first.
	/// </summary>
	public class TimeoutTimer : ITimeoutTimer {

		private static ILog _Log = Log.GetLogger(typeof(TimeoutTimer));

		private readonly object _Lock = new object();
		private readonly Action1<object> _Callback;
		private readonly object _State;
		private Timer _Timer;

		public TimeoutTimer(Action1<object> callback)
			: this(callback, null) {
		}

		public TimeoutTimer(Action1<object> callback, object state) {
			if (callback == null) {
				throw new ArgumentNullException("callback");
			}
			_Callback = callback;
			_State = state;
		}

		/// <summary>
		/// Starts the timer: the callback runs after <paramref name="timeout"/> milliseconds.
		/// Throws if the timer is already running.
		/// </summary>
		public void Start(int timeout) {
			if (timeout < 0) {
				// Zero is allowed, and the callback then runs as soon as a thread-pool thread
				// picks it up.
				throw new ArgumentOutOfRangeException("timeout", "The timeout cannot be negative.");
			}
			lock (_Lock) {
				if (_Timer != null) {
					throw new InvalidOperationException("The timer is already running.");
				}
				Timer timer = null;
				// The timer is created unstarted and started only after it is stored in _Timer.
				// Elapsed can then compare against the instance that fired.
				timer = new Timer((s) => Elapsed(timer));
				_Timer = timer;
				timer.Change(timeout, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Stops the timer. Returns true if it was running and its callback had not yet been called.
		/// </summary>
		public bool Stop() {
			lock (_Lock) {
				var timer = _Timer;
				if (timer == null) {
					return false;
				}
				_Timer = null;
				timer.Dispose();
				return true;
			}
		}

		private void Elapsed(Timer timer) {
			lock (_Lock) {
				// stopped, or restarted with another timer
				if (_Timer != timer || timer == null) {
					return;
				}
				// Cleared before the callback runs, so the callback may call Start again without
				// throwing.
				_Timer = null;
				timer.Dispose();
			}
			try {
				// Runs outside the lock, so the callback can call Start or Stop without
				// deadlocking. Its exceptions are logged, not rethrown.
				_Callback(_State);
			} catch (Exception ex) {
				_Log.Error("Uncaught exception in timeout timer callback.", ex);
			}
		}

	}
}
