using System;
using System.Threading;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Calls a callback at a fixed interval on its own thread. Calls never overlap; missed
	/// ticks are not replayed, the cadence is kept against a monotonic clock.
	/// </summary>
	public class ManagedTimer {

		private static ILog _Log = Log.GetLogger(typeof(ManagedTimer));

		private readonly object _Lock = new object();
		private readonly int _Interval;
		private readonly Action0 _Callback;
		private Thread _Thread;
		private bool _Running;
		private Promise<object> _StopPromise;

		/// <summary>
		/// Creates a timer that calls <paramref name="callback"/> every <paramref name="interval"/> milliseconds once started.
		/// </summary>
		public ManagedTimer(int interval, Action0 callback) {
			if (interval <= 0) {
				throw new ArgumentOutOfRangeException("interval", "The interval must be positive.");
			}
			if (callback == null) {
				throw new ArgumentNullException("callback");
			}
			_Interval = interval;
			_Callback = callback;
		}

		/// <summary>
		/// Gets the interval in milliseconds between calls for a rate of <paramref name="perSecond"/> calls a second.
		/// </summary>
		public static int PerSecondInterval(double perSecond) {
			if (perSecond <= 0) {
				throw new ArgumentOutOfRangeException("perSecond", "The rate must be positive.");
			}
			// The rate is rounded to whole milliseconds and kept at least 1, which the constructor
			// requires. For example, 3 per second gives 333 and 5000 per second gives 1.
			return Math.Max(1, (int)Math.Round(1000.0 / perSecond));
		}

		/// <summary>
		/// Starts the timer. Returns false if it is already running.
		/// </summary>
		public bool Start() {
			lock (_Lock) {
				if (_Running) {
					return false;
				}
				_Running = true;
				// Each run gets its own promise. After a Stop and a new Start, the old loop sees
				// that the promise is not its own and exits.
				_StopPromise = new Promise<object>();
				_Thread = new Thread(Loop);
				_Thread.IsBackground = true;
				_Thread.Start(_StopPromise);
			}
			return true;
		}

		/// <summary>
		/// Stops the timer and waits for a running call to return (unless called from the callback itself).
		/// Returns false if it was not running.
		/// </summary>
		public bool Stop() {
			Thread thread;
			lock (_Lock) {
				if (!_Running) {
					return false;
				}
				_Running = false;
				thread = _Thread;
				// This wakes a waiting loop so it exits now instead of after its remaining wait.
				Monitor.PulseAll(_Lock);
			}
			// Joining from the callback would wait on this very thread forever.
			if (thread != Thread.CurrentThread) {
				thread.Join();
			}
			return true;
		}

		/// <summary>
		/// Stops the timer; the future resolves once a running call has returned.
		/// </summary>
		public Future<object> StopAsync() {
			Promise<object> stopPromise;
			lock (_Lock) {
				stopPromise = _StopPromise;
				if (!_Running) {
					// If the timer was stopped earlier, this returns that run's promise. If it was
					// never started, it returns an already resolved future.
					return stopPromise ?? PromiseBase<object>.ResolveNow();
				}
				_Running = false;
				Monitor.PulseAll(_Lock);
			}
			return stopPromise;
		}

		private void Loop(object state) {
			var stopPromise = (Promise<object>)state;
			// The first call comes one interval after Start, not at once.
			var next = ManagedStopwatch.GetTimestampMillis() + _Interval;
			try {
				while (true) {
					lock (_Lock) {
						// The conditions are rechecked after every wake, because Wait returns on a
						// pulse or on a timeout.
						while (_Running && _StopPromise == stopPromise) {
							var wait = next - ManagedStopwatch.GetTimestampMillis();
							if (wait <= 0) {
								break;
							}
							Monitor.Wait(_Lock, (int)wait);
						}
						if (!_Running || _StopPromise != stopPromise) {
							break;
						}
					}
					// The callback runs outside the lock, so Stop and Start are not blocked while
					// it runs.
					try {
						_Callback();
					} catch (Exception ex) {
						_Log.Error("Uncaught exception in timer callback.", ex);
					}
					next += _Interval;
					var now = ManagedStopwatch.GetTimestampMillis();
					// For example, with interval 100, next 1000 and now 1250, next becomes 1250 +
					// 100 - 50 = 1300. This keeps the original phase.
					if (next <= now) {
						// fell behind: skip the missed ticks
						next = now + _Interval - ((now - next) % _Interval);
					}
				}
			} finally {
				// The promise is resolved in finally, so StopAsync futures complete however the
				// loop ends.
				stopPromise.Resolve(null);
			}
		}

	}
}
