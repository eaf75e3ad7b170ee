using System.Threading;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// A condition variable with Monitor semantics: lock the condition, then Halt to wait or Pulse to wake.
	/// </summary>
	public class ManagedCondition {

		/// <summary>
		/// Releases the lock on this condition and waits until pulsed. The caller must hold the lock.
		/// </summary>
		public void Halt() {
			Monitor.Wait(this);
		}

		/// <summary>
		/// Releases the lock on this condition and waits until pulsed or <paramref name="millisecondsTimeout"/> passes.
		/// Returns true if pulsed. The caller must hold the lock.
		/// </summary>
		public bool Halt(int millisecondsTimeout) {
			return Monitor.Wait(this, millisecondsTimeout < 0 ? Timeout.Infinite : millisecondsTimeout);
		}

		/// <summary>
		/// Wakes one waiting thread. The caller must hold the lock.
		/// </summary>
		public void Pulse() {
			Monitor.Pulse(this);
		}

		/// <summary>
		/// Wakes all waiting threads. The caller must hold the lock.
		/// </summary>
		public void PulseAll() {
			Monitor.PulseAll(this);
		}

	}
}
