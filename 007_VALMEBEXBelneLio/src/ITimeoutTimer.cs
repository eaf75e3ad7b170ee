/*
 * Timer started with an int timeout; Stop returns a bool result.
 */
namespace VALMEBEX.BelneLio {

	public interface ITimeoutTimer {

		void Start(int timeout);

		bool Stop();

	}
}
