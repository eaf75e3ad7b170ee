/*
 * Stream that takes part in synchronization through a shared SynchronizeContext, its synchronizers
 * and an event raised when the master context is ready.
 */
namespace VALMEBEX.BelneLio {

	public interface ISynchronizableStream {

		string Id { get; }

		StreamType Type { get; }

		string RemoteDescriptionMediaId { get; }

		SynchronizeContext SynchronizeContext { get; set; }

		ISynchronizer[] Synchronizers { get; }

		event Action1<SynchronizeContext> OnMasterSynchronizeContextReady;

		/// <summary>
		/// The flag passed to Synchronize says whether this stream acts as master.
		/// </summary>
		void Synchronize(bool master);

		bool OutputSynchronizationDisabled { get; set; }

	}
}
