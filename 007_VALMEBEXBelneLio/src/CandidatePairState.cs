namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// ICE candidate pair states (RFC 8445 section 6.1.2.6, plus closed and connectivity lost).
	/// </summary>
	public enum CandidatePairState
	{
		/// <summary>
		/// Starts at 1, so a zero (default) value is none of the named states.
		/// </summary>
		New = 1,
		Waiting = 2,
		InProgress = 3,
		Succeeded = 4,
		Failed = 5,
		Closed = 6,
		ConnectivityLost = 7
	}
}
