using System.Collections.Concurrent;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A thread-safe last-in, first-out stack.
	/// </summary>
	public class ManagedConcurrentStack<T> : ConcurrentStack<T> {
	}
}
