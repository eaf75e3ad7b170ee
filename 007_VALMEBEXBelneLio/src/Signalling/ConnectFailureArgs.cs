/*
 * Failure arguments passed to a connect attempt's failure callback.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal class ConnectFailureArgs : FailureArgs {
	}
}
