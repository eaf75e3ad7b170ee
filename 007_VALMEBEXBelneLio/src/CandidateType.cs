namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// ICE candidate types.
	/// </summary>
	public enum CandidateType
	{
		/// <summary>
		/// Zero, so an unset field reads as Unknown rather than a real candidate type.
		/// </summary>
		Unknown = 0,
		Host = 1,
		ServerReflexive = 2,
		PeerReflexive = 3,
		Relayed = 4
	}
}
