namespace VALMEBEX.BelneLio {

	/// <summary>
	/// The state of a gateway client.
	/// </summary>
	public enum ClientState {
		/// <summary>
		/// Numbering starts at 1, so a default (zero) value names no state.
		/// </summary>
		New = 1,
		Registering = 2,
		Registered = 3,
		Unregistering = 4,
		Unregistered = 5
	}

}
