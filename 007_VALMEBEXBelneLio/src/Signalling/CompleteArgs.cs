/*
 * Abstract base for output arguments reporting that an operation completed.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal abstract class CompleteArgs : OutputArgs {
	}
}
