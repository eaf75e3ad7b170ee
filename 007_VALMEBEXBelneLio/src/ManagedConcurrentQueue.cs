using System.Collections.Concurrent;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A thread-safe first-in, first-out queue.
	/// </summary>
	public class ManagedConcurrentQueue<T> : ConcurrentQueue<T> {
	}
}
