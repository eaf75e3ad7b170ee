namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Remote candidate promise.
	/// </summary>
	internal class RemoteCandidatePromise : Promise<Candidate>
	{
		/// <summary>
		/// The remote candidate.
		/// </summary>
		public Candidate RemoteCandidate { get; private set; }

		/// <summary>
		/// Initialize the remote candidate promise.
		/// </summary>
		/// <param name="remoteCandidate">The remote candidate.</param>
		public RemoteCandidatePromise(Candidate remoteCandidate)
		{
			// The candidate is fixed here; the private setter keeps it unchanged for the life of
			// the promise.
			RemoteCandidate = remoteCandidate;
		}
	}
}
