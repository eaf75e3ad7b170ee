/*
 * Lets a type judge whether another instance of T is equivalent to itself.
 */
namespace VALMEBEX.BelneLio {

	public interface IEquivalent<T> {
		bool IsEquivalent(T instance);
	}
}
