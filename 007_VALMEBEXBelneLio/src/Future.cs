using System;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// The read side of an asynchronous result: callbacks are attached with Then/Fail.
	/// Callbacks attached after settlement run at once, on the calling thread.
	/// </summary>
	public abstract class Future<T> where T : class {

		/// <summary>Gets the state (pending, resolved or rejected).</summary>
		public abstract FutureState State { get; }

		/// <summary>
		/// Runs <paramref name="resolveAction"/> on success. The returned future settles like this one,
		/// or is rejected with the exception the callback throws.
		/// </summary>
		public abstract Future<T> Then(Action1<T> resolveAction);

		/// <summary>
		/// Runs <paramref name="resolveAction"/> on success or <paramref name="rejectAction"/> on failure. The returned
		/// future settles like this one, or is rejected with the exception a callback throws.
		/// </summary>
		public abstract Future<T> Then(Action1<T> resolveAction, Action1<Exception> rejectAction);

		/// <summary>
		/// On success, runs <paramref name="resolveFunction"/> and settles the returned future like the future it returns;
		/// on failure, runs <paramref name="rejectAction"/> and rejects the returned future with the same exception.
		/// </summary>
		public abstract Future<R> Then<R>(Function1<T, Future<R>> resolveFunction, Action1<Exception> rejectAction) where R : class;

		/// <summary>
		/// Runs <paramref name="rejectAction"/> on failure. The returned future settles like this one.
		/// </summary>
		public abstract Future<T> Fail(Action1<Exception> rejectAction);

		/// <summary>
		/// Blocks until settled; returns the result or throws the exception.
		/// </summary>
		public abstract T WaitForResult();

		/// <summary>
		/// Blocks until settled; returns true if resolved, false if rejected.
		/// </summary>
		public abstract bool WaitForPromise();

	}
}
