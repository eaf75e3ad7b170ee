/*
 * Disconnect input with one callback run when disconnection completes.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal class DisconnectArgs : InputArgs {

		public Action1<DisconnectCompleteArgs> OnComplete {
			get;
			set;
		}
	}
}
