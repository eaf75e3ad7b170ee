/*
 * Three states for a Future, Pending, Resolved and Rejected, numbered from one.
 */
namespace VALMEBEX.BelneLio {

	public enum FutureState {
		Pending = 1,
		Resolved = 2,
		Rejected = 3
	}

}
