using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A thread-safe future that can be settled once: the common part of <see cref="Promise{T}"/>.
	/// </summary>
	public abstract class PromiseBase<T> : Future<T> where T : class {

		private static ILog _Log = Log.GetLogger(typeof(PromiseBase<T>));

		private readonly object _Lock = new object();
		private FutureState _State = FutureState.Pending;
		private T _Result;
		private Exception _Exception;
		/// <summary>
		/// Both lists are set to null once the promise is settled. AddCallbacks only adds while
		/// Pending, so it never touches null.
		/// </summary>
		private List<Action1<T>> _ResolveActions = new List<Action1<T>>();
		private List<Action1<Exception>> _RejectActions = new List<Action1<Exception>>();

		public override FutureState State {
			get { lock (_Lock) { return _State; } }
		}

		/// <summary>
		/// Resolves the promise. Returns false if it was already settled.
		/// </summary>
		public bool Resolve(T result) {
			List<Action1<T>> actions;
			lock (_Lock) {
				if (_State != FutureState.Pending) {
					return false;
				}
				_Result = result;
				_State = FutureState.Resolved;
				actions = _ResolveActions;
				_ResolveActions = null;
				_RejectActions = null;
				// Wakes every thread blocked in WaitForPromise.
				Monitor.PulseAll(_Lock);
			}
			// Callbacks run outside the lock, on the settling thread and in registration order. A
			// callback can therefore call back into this promise without deadlocking.
			foreach (var action in actions) {
				action(result);
			}
			return true;
		}

		/// <summary>
		/// Rejects the promise. Returns false if it was already settled.
		/// </summary>
		public bool Reject(Exception exception) {
			if (exception == null) {
				// Ensures reject callbacks and WaitForResult always receive a non-null exception.
				exception = new Exception("Promise rejected.");
			}
			List<Action1<Exception>> actions;
			lock (_Lock) {
				if (_State != FutureState.Pending) {
					return false;
				}
				_Exception = exception;
				_State = FutureState.Rejected;
				actions = _RejectActions;
				_ResolveActions = null;
				_RejectActions = null;
				Monitor.PulseAll(_Lock);
			}
			foreach (var action in actions) {
				action(exception);
			}
			return true;
		}

		/// <summary>
		/// Resolves the promise on another thread. Returns false if it is already settled.
		/// </summary>
		public bool ResolveAsync(T result) {
			// True only means a settle was scheduled. If another settle wins before the dispatch
			// runs, the dispatched Resolve does nothing.
			if (State != FutureState.Pending) {
				return false;
			}
			ManagedThread.Dispatch(() => Resolve(result));
			return true;
		}

		/// <summary>
		/// Rejects the promise on another thread. Returns false if it is already settled.
		/// </summary>
		public bool RejectAsync(Exception exception) {
			if (State != FutureState.Pending) {
				return false;
			}
			ManagedThread.Dispatch(() => Reject(exception));
			return true;
		}

		/// <summary>
		/// Resolves the promise with a result that is cast to the promise's type.
		/// Rejects it if the result has another type.
		/// </summary>
		public bool CastAndResolve(object result) {
			// null passes this check and resolves with null.
			if (result != null && !(result is T)) {
				return Reject(new InvalidCastException(string.Format("Cannot resolve a promise of {0} with a {1}.", typeof(T).Name, result.GetType().Name)));
			}
			return Resolve((T)result);
		}

		// registers both callbacks, or runs one at once if settled
		private void AddCallbacks(Action1<T> resolveAction, Action1<Exception> rejectAction) {
			FutureState state;
			T result;
			Exception exception;
			lock (_Lock) {
				state = _State;
				result = _Result;
				exception = _Exception;
				// Registration must happen under the lock, so a settle cannot slip between the
				// state check and the add.
				if (state == FutureState.Pending) {
					_ResolveActions.Add(resolveAction);
					_RejectActions.Add(rejectAction);
					return;
				}
			}
			// Already settled, so the callback runs now on the caller's thread, outside the lock.
			if (state == FutureState.Resolved) {
				resolveAction(result);
			} else {
				rejectAction(exception);
			}
		}

		public override Future<T> Then(Action1<T> resolveAction) {
			return Then(resolveAction, null);
		}

		public override Future<T> Then(Action1<T> resolveAction, Action1<Exception> rejectAction) {
			var next = new Promise<T>();
			// A throwing callback rejects next with the thrown exception. Without a callback, the
			// result or rejection passes through unchanged.
			AddCallbacks((result) => {
				if (resolveAction != null) {
					try {
						resolveAction(result);
					} catch (Exception ex) {
						_Log.Error("Uncaught exception in promise resolve callback.", ex);
						next.Reject(ex);
						return;
					}
				}
				next.Resolve(result);
			}, (exception) => {
				if (rejectAction != null) {
					try {
						rejectAction(exception);
					} catch (Exception ex) {
						_Log.Error("Uncaught exception in promise reject callback.", ex);
						next.Reject(ex);
						return;
					}
				}
				// Even after rejectAction handles it, next is still rejected with the same
				// exception. A handler does not recover the chain.
				next.Reject(exception);
			});
			return next;
		}

		public override Future<R> Then<R>(Function1<T, Future<R>> resolveFunction, Action1<Exception> rejectAction) {
			var next = new Promise<R>();
			AddCallbacks((result) => {
				Future<R> future = null;
				if (resolveFunction != null) {
					try {
						future = resolveFunction(result);
					} catch (Exception ex) {
						_Log.Error("Uncaught exception in promise resolve callback.", ex);
						next.Reject(ex);
						return;
					}
				}
				// A null resolveFunction, or one that returns null, resolves next with null.
				if (future == null) {
					next.Resolve(null);
				} else {
					future.Then((r) => { next.Resolve(r); }, (ex) => { next.Reject(ex); });
				}
			}, (exception) => {
				if (rejectAction != null) {
					try {
						rejectAction(exception);
					} catch (Exception ex) {
						_Log.Error("Uncaught exception in promise reject callback.", ex);
						next.Reject(ex);
						return;
					}
				}
				next.Reject(exception);
			});
			return next;
		}

		public override Future<T> Fail(Action1<Exception> rejectAction) {
			// The cast selects the Action1 overload, since a bare null would be ambiguous.
			return Then((Action1<T>)null, rejectAction);
		}

		public override T WaitForResult() {
			WaitForPromise();
			lock (_Lock) {
				if (_State == FutureState.Rejected) {
					// Rethrows the rejection with its original stack trace.
					ExceptionDispatchInfo.Capture(_Exception).Throw();
				}
				return _Result;
			}
		}

		public override bool WaitForPromise() {
			lock (_Lock) {
				while (_State == FutureState.Pending) {
					// Blocks until Resolve or Reject pulses. This waits forever if nothing settles
					// the promise.
					Monitor.Wait(_Lock);
				}
				return _State == FutureState.Resolved;
			}
		}

		/// <summary>
		/// Gets a future already resolved with null.
		/// </summary>
		public static Future<T> ResolveNow() {
			return ResolveNow<T>(null);
		}

		/// <summary>
		/// Gets a future already resolved with <paramref name="result"/>.
		/// </summary>
		public static Future<R> ResolveNow<R>(R result) where R : class {
			var promise = new Promise<R>();
			promise.Resolve(result);
			return promise;
		}

		/// <summary>
		/// Gets a future already rejected with <paramref name="exception"/>.
		/// </summary>
		public static Future<T> RejectNow(Exception exception) {
			return RejectNow<T>(exception);
		}

		/// <summary>
		/// Gets a future already rejected with <paramref name="exception"/>.
		/// </summary>
		public static Future<R> RejectNow<R>(Exception exception) where R : class {
			var promise = new Promise<R>();
			promise.Reject(exception);
			return promise;
		}

		/// <summary>
		/// Gets a future that resolves (with null) when every future resolves, or rejects with the first rejection.
		/// </summary>
		public static Future<R> All<R>(params Future<R>[] futures) where R : class {
			var promise = new Promise<R>();
			if (futures == null || futures.Length == 0) {
				promise.Resolve(null);
				return promise;
			}
			// Decremented once per resolved future. The first rejection settles the promise, and
			// later Reject calls return false.
			var remaining = futures.Length;
			foreach (var future in futures) {
				future.Then((r) => {
					if (Interlocked.Decrement(ref remaining) == 0) {
						promise.Resolve(null);
					}
				}, (ex) => {
					promise.Reject(ex);
				});
			}
			return promise;
		}

		/// <summary>
		/// Gets a future that resolves with the first future to resolve, or rejects (with the last rejection)
		/// when every future rejects.
		/// </summary>
		public static Future<R> Any<R>(params Future<R>[] futures) where R : class {
			var promise = new Promise<R>();
			if (futures == null || futures.Length == 0) {
				promise.Reject(new Exception("No futures to wait for."));
				return promise;
			}
			var remaining = futures.Length;
			foreach (var future in futures) {
				future.Then((r) => {
					promise.Resolve(r);
				}, (ex) => {
					// The first future to resolve wins. Rejection happens only after every future
					// has rejected, using the exception of the last one to reject.
					if (Interlocked.Decrement(ref remaining) == 0) {
						promise.Reject(ex);
					}
				});
			}
			return promise;
		}

		/// <summary>
		/// Gets a future that resolves (with null) after <paramref name="milliseconds"/>.
		/// </summary>
		public static Future<R> Delay<R>(int milliseconds) where R : class {
			var promise = new Promise<R>();
			// Zero or a negative delay still resolves on another thread, never inside Delay.
			if (milliseconds <= 0) {
				ManagedThread.Dispatch(() => promise.Resolve(null));
				return promise;
			}
			Timer timer = null;
			// The timer is created stopped and started by Change only after it is assigned, so the
			// callback never sees null.
			timer = new Timer((state) => {
				timer.Dispose();
				promise.Resolve(null);
			});
			timer.Change(milliseconds, Timeout.Infinite);
			return promise;
		}

		/// <summary>
		/// Runs <paramref name="action"/> on another thread; the future resolves (with null) when it returns
		/// or rejects with what it throws.
		/// </summary>
		public static Future<T> WrapAsync(Action0 action) {
			var promise = new Promise<T>();
			ManagedThread.Dispatch(() => {
				try {
					action();
				} catch (Exception ex) {
					promise.Reject(ex);
					return;
				}
				// Resolves with null. It is never settled with a result.
				promise.Resolve(null);
			});
			return promise;
		}

	}
}
