namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Base of the objects that send HTTP requests through an <see cref="HttpTransfer"/>;
	/// an instance is passed as the sender of the requests it creates.
	/// </summary>
	public abstract class HttpWebRequestSender {

		/// <summary>
		/// Protected, so only subclasses construct it. It holds no state.
		/// </summary>
		protected HttpWebRequestSender() {
		}
	}
}
