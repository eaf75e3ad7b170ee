/*
 * Queue that accepts items of type T, reports its length as a long and can be destroyed.
 */
namespace VALMEBEX.BelneLio {

	public interface IDispatchQueue<T> {

		long QueueCount { get; }

		void Enqueue(T item);

		void Destroy();
	}
}
