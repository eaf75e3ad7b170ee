/*
 * Single-method clock abstraction that returns a timestamp as a long.
 */
namespace VALMEBEX.BelneLio {

	public interface ISystemClock {

		long GetTimestamp();
	}
}
