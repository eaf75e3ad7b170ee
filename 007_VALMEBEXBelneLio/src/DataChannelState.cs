namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The states of a data channel, in the order DataChannelStateMachine walks them.
	/// </summary>
	public enum DataChannelState
	{
		/// <summary>
		/// Values start at 1, so a default zero is no named state.
		/// </summary>
		New = 1,
		Connecting = 2,
		Connected = 3,
		Closing = 4,
		Closed = 5,
		Failed = 6
	}
}
