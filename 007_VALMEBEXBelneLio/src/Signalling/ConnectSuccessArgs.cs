/*
 * Success result of a connect, reporting the connection type; it is set only internally.
 */
namespace VALMEBEX.BelneLio.Signalling {
	internal class ConnectSuccessArgs : SuccessArgs {
		public ConnectionType ConnectionType {
			get;
			internal set;
		}
	}
}
