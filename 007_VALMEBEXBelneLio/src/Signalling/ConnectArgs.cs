/*
 * Connect input with separate callbacks for failure and success.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal class ConnectArgs : InputArgs {

		public Action1<ConnectFailureArgs> OnFailure {
			get;
			set;
		}

		public Action1<ConnectSuccessArgs> OnSuccess {
			get;
			set;
		}
	}
}
