using System.Collections.Concurrent;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A thread-safe dictionary.
	/// </summary>
	public class ManagedConcurrentDictionary<K, V> : ConcurrentDictionary<K, V> {

		/// <summary>
		/// Sets the value for a key, adding the key if it is missing. Returns the value stored.
		/// </summary>
		public V AddOrUpdate(K key, V value) {
			this[key] = value;
			return value;
		}

		/// <summary>
		/// Removes a key. Returns false if it was missing.
		/// </summary>
		public bool TryRemove(K key) {
			V value;
			return TryRemove(key, out value);
		}

	}
}
