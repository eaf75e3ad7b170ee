using System;
using System.Collections.Generic;
using System.Threading;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Runs <see cref="ScheduledItem"/>s on one background thread: first after the item's delay, then every
	/// interval (multiplied by its backoff multiplier after each invocation), until the invocation count or
	/// lifetime limit is reached, when the item's timeout callback is called and the item is dropped.
	/// Callbacks run while holding the lock object given to the constructor. Times are in milliseconds.
	/// </summary>
	internal class Scheduler : IScheduler {

		private static ILog _Log = Log.GetLogger(typeof(Scheduler));

		/// <summary>
		/// Marks an item whose callback is running. As a due time it is never reached, so Loop
		/// skips the item, and Process can tell whether the callback rescheduled it.
		/// </summary>
		private const long InProgress = long.MaxValue;

		private readonly object _CallbackLock;
		private readonly object _Lock = new object();
		private readonly List<ScheduledItem> _Items = new List<ScheduledItem>();
		private Thread _Thread;
		private bool _Running;
		private Promise<object> _StopPromise;

		/// <summary>
		/// Creates a scheduler whose callbacks run while holding <paramref name="lockObject"/>.
		/// </summary>
		public Scheduler(object lockObject) {
			_CallbackLock = lockObject ?? new object();
		}

		/// <summary>
		/// Gets the current time in milliseconds from a monotonic clock.
		/// </summary>
		public static long GetCurrentTime() {
			return ManagedStopwatch.GetTimestampMillis();
		}

		/// <summary>
		/// Gets whether the scheduler is running.
		/// </summary>
		public bool IsStarted {
			get { lock (_Lock) { return _Running; } }
		}

		public bool Start() {
			lock (_Lock) {
				if (_Running) {
					return false;
				}
				_Running = true;
				_StopPromise = new Promise<object>();
				_Thread = new Thread(Loop);
				_Thread.IsBackground = true;
				_Thread.Start(_StopPromise);
				return true;
			}
		}

		/// <summary>
		/// Stops the scheduler and drops its items. The future resolves once the scheduler thread is done.
		/// </summary>
		public Future<object> Stop() {
			lock (_Lock) {
				// Items are dropped even when the scheduler is not running. If an earlier stop
				// left a promise, that promise is returned.
				_Items.Clear();
				if (!_Running) {
					return _StopPromise ?? PromiseBase<object>.ResolveNow();
				}
				_Running = false;
				// Wakes the loop so it sees _Running is false and exits.
				Monitor.PulseAll(_Lock);
				return _StopPromise;
			}
		}

		public void Add(ScheduledItem item) {
			if (item == null) {
				throw new ArgumentNullException("item");
			}
			var now = GetCurrentTime();
			lock (_Lock) {
				item.OriginalInvocationTime = now;
				// A negative delay is treated as zero. Re-adding an item that is already scheduled
				// resets its timing without adding it twice.
				item.NextInvocationTime = now + Math.Max(0, item.Delay);
				item.LastDefaultInvocationOccurred = false;
				item.OnSuspendStatusChanged = SuspendStatusChanged;
				if (item.Suspended) {
					item.LastSuspendedTime = now;
				}
				if (!_Items.Contains(item)) {
					_Items.Add(item);
				}
				Monitor.PulseAll(_Lock);
			}
		}

		public bool Remove(ScheduledItem item) {
			lock (_Lock) {
				return _Items.Remove(item);
			}
		}

		/// <summary>
		/// Removes the items added through the <see cref="SchedulerMulti"/> with id <paramref name="schedulerId"/>.
		/// </summary>
		public void RemoveAll(string schedulerId) {
			lock (_Lock) {
				_Items.RemoveAll((item) => item.SchedulerId == schedulerId);
			}
		}

		public bool ItemIsScheduled(ScheduledItem item) {
			lock (_Lock) {
				return _Items.Contains(item);
			}
		}

		/// <summary>
		/// Invokes the item now (on the scheduler thread), adding it if it is not scheduled.
		/// </summary>
		public void Trigger(ScheduledItem item) {
			if (item == null) {
				throw new ArgumentNullException("item");
			}
			var now = GetCurrentTime();
			lock (_Lock) {
				if (!_Items.Contains(item)) {
					item.OriginalInvocationTime = now;
					item.LastDefaultInvocationOccurred = false;
					item.OnSuspendStatusChanged = SuspendStatusChanged;
					_Items.Add(item);
				}
				// Makes the item due at once. A suspended item still waits until it is resumed.
				item.NextInvocationTime = now;
				Monitor.PulseAll(_Lock);
			}
		}

		private void SuspendStatusChanged(ScheduledItem item) {
			var now = GetCurrentTime();
			lock (_Lock) {
				if (item.Suspended) {
					item.LastSuspendedTime = now;
				} else {
					if (item.LastSuspendedTime != ScheduledItem.Unset) {
						// Time spent suspended is excluded from the item's lifetime.
						item.TotalSuspendedDuration += now - item.LastSuspendedTime;
					}
					item.LastResumedTime = now;
					// resume at once
					item.NextInvocationTime = now;
					Monitor.PulseAll(_Lock);
				}
			}
		}

		private void Loop(object state) {
			var stopPromise = (Promise<object>)state;
			var due = new List<ScheduledItem>();
			try {
				while (true) {
					lock (_Lock) {
						while (true) {
							// A Stop followed by a Start creates a new promise, so an older thread
							// exits even though _Running is true again.
							if (!_Running || _StopPromise != stopPromise) {
								return;
							}
							var now = GetCurrentTime();
							var wait = long.MaxValue;
							foreach (var item in _Items) {
								if (item.Suspended) {
									continue;
								}
								var delta = item.NextInvocationTime - now;
								if (delta <= 0) {
									due.Add(item);
								} else if (delta < wait) {
									wait = delta;
								}
							}
							if (due.Count > 0) {
								break;
							}
							if (wait == long.MaxValue) {
								Monitor.Wait(_Lock);
							} else {
								// Monitor.Wait takes an int timeout, so long waits are capped and
								// recomputed after each wake.
								Monitor.Wait(_Lock, (int)Math.Min(wait, int.MaxValue));
							}
						}
					}
					// Callbacks run after _Lock is released, so they can add, remove or trigger
					// items.
					foreach (var item in due) {
						Process(item);
					}
					due.Clear();
				}
			} finally {
				// The promise is resolved however the thread ends, including on an exception.
				stopPromise.Resolve(null);
			}
		}

		private void Process(ScheduledItem item) {
			var now = GetCurrentTime();
			bool timedOut;
			// The item may have changed since Loop released the lock, so its state is checked
			// again here.
			lock (_Lock) {
				// removed, suspended or rescheduled meanwhile
				if (!_Items.Contains(item) || item.Suspended || item.NextInvocationTime > now) {
					return;
				}
				var lifetime = now - item.OriginalInvocationTime - item.TotalSuspendedDuration;
				// After the last counted invocation, the timeout callback runs at the next due
				// time rather than at once.
				timedOut = item.LastDefaultInvocationOccurred
					|| (item.InvocationLifetimeLimit != ScheduledItem.Unset && lifetime >= item.InvocationLifetimeLimit);
				if (timedOut) {
					_Items.Remove(item);
				} else {
					// in progress: not due again until rescheduled below (or triggered by the callback)
					item.NextInvocationTime = InProgress;
				}
			}

			if (timedOut) {
				Invoke(item.TimeoutCallback, item);
				return;
			}

			Invoke(item.DefaultCallback, item);

			now = GetCurrentTime();
			lock (_Lock) {
				item.InvocationCount++;
				item.LastInvocationTime = now;
				if (item.RecordDetailedInvocationTimes) {
					item.SetInvocationTime(item.InvocationCount, now);
				}
				if (!_Items.Contains(item) || item.NextInvocationTime != InProgress) {
					// removed, re-added or triggered by the callback
					return;
				}
				if (item.InvocationCountLimit != ScheduledItem.Unset && item.InvocationCount >= item.InvocationCountLimit) {
					item.LastDefaultInvocationOccurred = true;
				}

				// The next due time is capped to the end of the lifetime, so the timeout runs on
				// time.
				long next;
				if (item.Interval > 0) {
					next = now + item.Interval;
					if (item.IntervalBackoffMultiplier > 0 && item.IntervalBackoffMultiplier != 1) {
						// The grown interval takes effect from the following reschedule. An
						// interval of 100 with a multiplier of 2 gives gaps of 100, 200, 400.
						item.Interval = (int)Math.Min(int.MaxValue, item.Interval * (double)item.IntervalBackoffMultiplier);
					}
				} else if (item.InvocationLifetimeLimit != ScheduledItem.Unset) {
					// no interval: wait out the lifetime (capped below)
					next = long.MaxValue - 1;
				} else {
					// one-shot with no lifetime: done
					_Items.Remove(item);
					return;
				}
				if (item.InvocationLifetimeLimit != ScheduledItem.Unset) {
					// The end of the lifetime moves later by the total time spent suspended.
					var end = item.OriginalInvocationTime + item.TotalSuspendedDuration + item.InvocationLifetimeLimit;
					if (end < next) {
						next = end;
					}
				}
				item.NextInvocationTime = next;
			}
		}

		private void Invoke(Action1<ScheduledItem> callback, ScheduledItem item) {
			if (callback == null) {
				return;
			}
			// Exceptions are logged and swallowed, so one failing callback does not stop the
			// scheduler thread.
			try {
				lock (_CallbackLock) {
					callback(item);
				}
			} catch (Exception ex) {
				_Log.Error("Uncaught exception in scheduled item callback.", ex);
			}
		}

	}
}
