namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A future that its maker settles with Resolve or Reject.
	/// </summary>
	public class Promise<T> : PromiseBase<T>, IPromise where T : class {

		/// <summary>
		/// Settle the promise with the inherited Resolve or Reject. Only the first call has any
		/// effect.
		/// </summary>
		public Promise() {
		}

	}
}
