namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The states of a connection, in the order ConnectionStateMachine walks them.
	/// </summary>
	public enum ConnectionState
	{
		/// <summary>
		/// Numbering starts at 1, so an unset value (0) matches no state and ConnectionStateRecord
		/// shows it as "Unknown".
		/// </summary>
		New = 1,
		Initializing = 2,
		Connecting = 3,
		Connected = 4,
		Failing = 5,
		Failed = 6,
		Closing = 7,
		Closed = 8
	}
}
